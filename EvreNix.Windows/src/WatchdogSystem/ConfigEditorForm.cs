/*
 * Loads each listed config file as a JSON object, backing it up first, and builds one scrollable
 * panel per file with one control per leaf value, keyed by dotted path. A single file is shown
 * directly and several files are shown in tabs. Saving runs in three steps: control values are
 * written back into the same in-memory JsonObject trees, linked values in other apps' files are
 * compared through a fixed rule table and offered in a grid dialog, and then every edited file
 * plus every touched related file is rewritten as indented JSON. Each entry's control map is
 * shared by the UI build, the write-back and the inherit dialog.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using EvreNix.Windows;

namespace WatchdogSystem;

/// <summary>
/// 設定ファイルを動的にTextBoxで表示・編集するフォーム。
/// タブで複数ファイルに対応。保存時は元のJSON構造を保ったまま上書きする。
/// </summary>
public class ConfigEditorForm : ThemedForm
{
    /// <summary>
    /// When true, keys at or under engineering_mode are shown read-only, and the save step then
    /// leaves them untouched.
    /// </summary>
    private readonly bool _isBallTracker;
    private readonly string _appName;
    /// <summary>
    /// Position of this app in the link rules and in _allConfigSets; the default of -1 turns off
    /// linked-value comparison entirely.
    /// </summary>
    private readonly int _appIndex;
    /// <summary>
    /// Config file sets of all apps; on save, every set whose AppIndex differs from _appIndex is
    /// loaded from disk for comparison.
    /// </summary>
    private readonly List<AppConfigFileSet> _allConfigSets;

    // ファイルごとのデータ
    private readonly List<ConfigFileEntry> _entries = new();

    /// <summary>
    /// Created only when there are two or more entries; tabs are added in _entries order, which
    /// OpenInheritDialog relies on to map SelectedIndex back to an entry.
    /// </summary>
    private TabControl? _tabControl;
    /// <summary>
    /// Pairs a value in app A with a value in app B; each side lists candidate dotted paths that
    /// are tried in order, and the first one found is used.
    /// </summary>
    record LinkedConfigRule(
        string Label,
        int AppIndexA, string[] PathsA,
        int AppIndexB, string[] PathsB);

    /// <summary>
    /// A file path together with its parsed root object.
    /// </summary>
    record LoadedConfigFile(string FilePath, JsonObject JsonData);

    /// <summary>
    /// A leaf value that was found: its path, owning file and root object (so a later write lands
    /// in the tree that gets saved), its string form for display and comparison, and its JSON kind,
    /// which decides how a new value is written.
    /// </summary>
    record LinkedValue(
        string Path,
        string FilePath,
        JsonObject Root,
        string DisplayValue,
        JsonValueKind Kind);

    /// <summary>
    /// One rule where the edited app's value (Source) differs from the other app's value (Target).
    /// </summary>
    record LinkedConfigDiff(
        string Label,
        string SourceAppName,
        LinkedValue Source,
        string TargetAppName,
        LinkedValue Target);

    /// <summary>
    /// Whichever side matches _appIndex becomes the source. Example: when editing app index 0, the
    /// IP rule reads internet.ip from the edited files, then searches app index 2's files for
    /// ballMachine.ip, then network.ip, then ip.
    /// </summary>
    static readonly LinkedConfigRule[] _linkedConfigRules =
    {
        new("IP", 0, new[] { "internet.ip" }, 2, new[] { "ballMachine.ip", "network.ip", "ip" }),
        new("Port", 0, new[] { "internet.port" }, 2, new[] { "port" }),
        new("Screen Width", 0, new[] { "screen.size.width" }, 2, new[] { "screen.width" }),
        new("Screen Height", 0, new[] { "screen.size.height" }, 2, new[] { "screen.height" }),
        new("UDP Port / Send Port", 1, new[] { "network.udp_port" }, 2, new[] { "ballMachine.sendPort", "sendPort" }),
    };

    /// <summary>
    /// Controls maps a dotted full key such as "screen.size.width" to its control and the value's
    /// original kind; nested objects get no entry of their own, only their leaves and arrays do.
    /// </summary>
    class ConfigFileEntry
    {
        public string Label { get; set; }
        public string FilePath { get; set; }
        public JsonObject JsonData { get; set; }
        public Dictionary<string, (Control control, JsonValueKind kind)> Controls { get; } = new();
    }

    /// <summary>
    /// Files that fail to load or are not JSON objects are reported and dropped, so _entries can be
    /// shorter than configFiles; the UI is built only after loading.
    /// </summary>
    public ConfigEditorForm(string appName,
        List<(string label, string filePath)> configFiles,
        bool isBallTracker,
        int appIndex = -1,
        List<AppConfigFileSet>? allConfigSets = null)
    {
        _appName = appName;
        _isBallTracker = isBallTracker;
        _appIndex = appIndex;
        _allConfigSets = allConfigSets ?? new();

        foreach (var (label, filePath) in configFiles)
        {
            try
            {
                // The backup runs inside the try, so if it throws, that file is skipped just like
                // a read failure.
                ConfigBackupManager.Backup(filePath, appName);
                var json = File.ReadAllText(filePath);
                // A root that is an array or a scalar is rejected because the editor and the
                // write-back walk object properties.
                if (JsonNode.Parse(json) is JsonObject obj)
                    _entries.Add(new ConfigFileEntry { Label = label, FilePath = filePath, JsonData = obj });
                else
                    UiText.Show($"Cannot parse '{label}' as a JSON object.", "Parse Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                UiText.Show($"Load failed [{label}]:\n{ex.Message}",
                    "Load Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        InitializeEditorUI(appName);
    }

    void InitializeEditorUI(string appName)
    {
        Text = UiText.Get("Config Editor — " + appName);
        Size = new Size(660, 680);
        MinimumSize = new Size(520, 400);
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;

        var toolPanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = SystemColors.Control };
        var btnSave   = new Button { Text = UiText.Get("Save All"), Size = new Size(90, 30), Location = new Point(12, 9), BackColor = Color.LightGreen };
        var btnCancel = new Button { Text = UiText.Get("Cancel"),   Size = new Size(90, 30), Location = new Point(110, 9) };
        var btnInherit = new Button { Text = UiText.Get("Inherit Settings..."), Size = new Size(140, 30), Location = new Point(212, 9), BackColor = Color.LightYellow };
        btnSave.Click   += BtnSave_Click;
        btnCancel.Click += (s, e) => Close();
        btnInherit.Click += (s, e) => OpenInheritDialog();
        toolPanel.Controls.AddRange(new Control[] { btnSave, btnCancel, btnInherit });
        Controls.Add(toolPanel);

        // With no entries, only this label is shown; Save then writes nothing, finds no linked
        // values, reports success and closes.
        if (_entries.Count == 0)
        {
            Controls.Add(new Label
            {
                Text = UiText.Get("No configuration files found."), Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10)
            });
            return;
        }

        Control mainControl;
        // One file gets its panel directly, with no tabs; _tabControl stays null in that case.
        if (_entries.Count == 1)
        {
            // ファイルが1つならタブなし
            mainControl = BuildScrollPanel(_entries[0]);
            mainControl.Dock = DockStyle.Fill;
        }
        else
        {
            // 複数ファイルはタブ表示
            _tabControl = new TabControl { Dock = DockStyle.Fill };
            foreach (var entry in _entries)
            {
                var tab = new TabPage(entry.Label);
                var panel = BuildScrollPanel(entry);
                panel.Dock = DockStyle.Fill;
                tab.Controls.Add(panel);
                _tabControl.TabPages.Add(tab);
            }
            mainControl = _tabControl;
        }
        Controls.Add(mainControl);
        // Brought to the front so the fill-docked content takes the space left under the
        // top-docked toolbar.
        mainControl.BringToFront();
    }

    // ── スクロールパネル構築 ──────────────────────────────────

    Panel BuildScrollPanel(ConfigFileEntry entry)
    {
        // The outer panel scrolls; the inner panel is sized to the laid-out content height, so the
        // scroll range follows the number of rows.
        var scrollPanel = new Panel { AutoScroll = true };
        var inner = new Panel { Left = 0, Top = 0, Width = 620 };
        // Vertical cursor passed by ref; each row or group advances it.
        int y = 10;
        BuildControlsForObject(entry.JsonData, "", entry.Controls, inner, ref y, parentReadOnly: false);
        // Adds a 20px bottom margin and never goes below 100px, even for an empty root object.
        inner.Height = Math.Max(y + 20, 100);
        scrollPanel.Controls.Add(inner);
        return scrollPanel;
    }

    // ── JSONオブジェクト → コントロール構築 ──────────────────

    void BuildControlsForObject(JsonObject obj, string prefix,
        Dictionary<string, (Control, JsonValueKind)> controls,
        Panel panel, ref int y, bool parentReadOnly)
    {
        // Walks properties in document order and adds one row per value; nested objects recurse
        // into group boxes, and every row is registered in the shared controls map under its
        // dotted key.
        foreach (var kvp in obj)
        {
            // Example: prefix "screen.size" and key "width" give "screen.size.width"; top-level
            // keys have no prefix.
            string fullKey = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}.{kvp.Key}";
            // Read-only status is inherited, so a whole engineering_mode group and everything
            // inside it becomes read-only.
            bool isReadOnly = parentReadOnly || (_isBallTracker && IsEngineeringField(fullKey));
            var node = kvp.Value;

            // ネストオブジェクト → グループボックスの再帰
            if (node is JsonObject nestedObj)
            {
                // A nested object becomes a group box; its rows go into an inner panel that keeps
                // its own cursor.
                var gb = new GroupBox
                {
                    Text = kvp.Key + (isReadOnly ? UiText.Get(" (read-only)") : ""),
                    Location = new Point(8, y), Width = 596,
                    ForeColor = isReadOnly ? Color.Gray : SystemColors.ControlText
                };
                var inner = new Panel { Left = 5, Top = 20, Width = 576 };
                int iy = 5;
                BuildControlsForObject(nestedObj, fullKey, controls, inner, ref iy, isReadOnly);
                // Example: a group with two primitive rows ends with iy = 5 + 30 + 30 = 65, so the
                // inner height is 70, the group height is 102, and the outer y advances by 110.
                inner.Height = iy + 5;
                gb.Height = inner.Height + 32;
                gb.Controls.Add(inner);
                panel.Controls.Add(gb);
                y += gb.Height + 8;
                continue;
            }

            // ネスト配列 → JSON文字列編集
            if (node is JsonArray)
            {
                // An array is edited as raw JSON text in a taller multiline box, and the row takes
                // 65px instead of 30.
                var lbl = new Label { Text = kvp.Key + (isReadOnly ? UiText.Get(" (read-only):") : ":"),
                    Location = new Point(10, y), Size = new Size(200, 20),
                    Font = new Font("Segoe UI", 9, isReadOnly ? FontStyle.Italic : FontStyle.Regular) };
                var tb = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical,
                    Location = new Point(215, y), Size = new Size(385, 55), Text = node.ToJsonString(),
                    ReadOnly = isReadOnly, BackColor = isReadOnly ? SystemColors.Control : SystemColors.Window,
                    Font = new Font("Consolas", 8) };
                controls[fullKey] = (tb, JsonValueKind.Array);
                panel.Controls.Add(lbl); panel.Controls.Add(tb);
                y += 65;
                continue;
            }

            // プリミティブ値
            if (node is JsonValue val)
            {
                // Booleans become checkboxes and every other primitive becomes a textbox; the kind
                // is stored so the save step knows how to parse the text back.
                var kind = val.GetValueKind();
                if (kind == JsonValueKind.True || kind == JsonValueKind.False)
                {
                    // Read-only is shown by disabling the checkbox, and the save step checks
                    // Enabled to decide whether to skip it.
                    var cb = new CheckBox
                    {
                        Text = kvp.Key + (isReadOnly ? UiText.Get(" (read-only)") : ""),
                        Location = new Point(10, y), Checked = val.GetValue<bool>(),
                        Enabled = !isReadOnly, AutoSize = true
                    };
                    controls[fullKey] = (cb, kind);
                    panel.Controls.Add(cb);
                    y += 30;
                }
                else
                {
                    // Strings are shown without quotes; numbers keep their JSON text, so 3.5
                    // appears as "3.5".
                    string strVal = kind == JsonValueKind.String
                        ? val.GetValue<string>() ?? ""
                        : val.ToJsonString();
                    var lbl = new Label { Text = kvp.Key + (isReadOnly ? UiText.Get(" (read-only):") : ":"),
                        Location = new Point(10, y), Size = new Size(200, 20),
                        Font = new Font("Segoe UI", 9, isReadOnly ? FontStyle.Italic : FontStyle.Regular) };
                    var tb = new TextBox { Location = new Point(215, y), Size = new Size(385, 23), Text = strVal,
                        ReadOnly = isReadOnly, BackColor = isReadOnly ? SystemColors.Control : SystemColors.Window };
                    controls[fullKey] = (tb, kind);
                    panel.Controls.Add(lbl); panel.Controls.Add(tb);
                    y += 30;
                }
                continue;
            }

            // null値
            var nullLbl = new Label { Text = kvp.Key + ":", Location = new Point(10, y), Size = new Size(200, 20) };
            // Only a JSON null reaches here, because a null property value matches none of the
            // pattern tests above; its label never gets the read-only suffix, while the textbox
            // still follows isReadOnly.
            var nullTb = new TextBox { Location = new Point(215, y), Size = new Size(385, 23),
                Text = "null", ReadOnly = isReadOnly,
                BackColor = isReadOnly ? SystemColors.Control : SystemColors.Window };
            controls[fullKey] = (nullTb, JsonValueKind.Null);
            panel.Controls.Add(nullLbl); panel.Controls.Add(nullTb);
            y += 30;
        }
    }

    // ── 引用ダイアログ ───────────────────────────────────────

    void OpenInheritDialog()
    {
        // Picks the entry shown on screen: the only entry, or the one at the selected tab index.
        ConfigFileEntry? entry;
        if (_entries.Count == 1)
            entry = _entries[0];
        else if (_tabControl is not null && _tabControl.SelectedIndex >= 0 && _tabControl.SelectedIndex < _entries.Count)
            entry = _entries[_tabControl.SelectedIndex];
        else
        {
            UiText.Show("No active config file.", "Info", MessageBoxButtons.OK, MessageBoxIcon.None);
            return;
        }

        // Passes this entry's own JsonObject and control dictionary, not copies of them, together
        // with the file's directory and name.
        using var dlg = new ConfigInheritForm(
            entry.JsonData, entry.Controls,
            Path.GetDirectoryName(entry.FilePath) ?? "",
            entry.Label, Path.GetFileName(entry.FilePath), _appName);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Matches engineering_mode itself or any key below it, ignoring case; "engineering_modeX" does
    /// not match because the dot is required.
    /// </summary>
    static bool IsEngineeringField(string key) =>
        string.Equals(key, "engineering_mode", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("engineering_mode.", StringComparison.OrdinalIgnoreCase);

    // ── 保存 ─────────────────────────────────────────────────

    void BtnSave_Click(object? sender, EventArgs e)
    {
        // Errors are collected per file; the first error list stops the save before anything
        // touches disk.
        var errors = new List<string>();

        foreach (var entry in _entries)
        {
            try
            {
                // Updates the in-memory trees from the controls; the later comparison reads these
                // updated trees.
                WriteControlsToJson(entry.JsonData, "", entry.Controls);
            }
            catch (Exception ex)
            {
                errors.Add($"{entry.Label}: {ex.Message}");
            }
        }

        if (errors.Count > 0)
        {
            UiText.Show("Save errors:\n" + string.Join("\n", errors),
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        Dictionary<string, JsonObject> relatedWrites;
        try
        {
            // May show the sync dialog. Cancelling it aborts the save with no message and keeps
            // the form open, with the in-memory trees already updated.
            relatedWrites = CollectRelatedSyncWrites();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            UiText.Show("Linked config compare failed:\n" + ex.Message,
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // 保存
        foreach (var entry in _entries)
        {
            try
            {
                // Each file is written independently, so one failing write does not stop the
                // others.
                File.WriteAllText(entry.FilePath,
                    entry.JsonData.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                errors.Add($"{entry.Label}: {ex.Message}");
            }
        }

        foreach (var kvp in relatedWrites)
        {
            try
            {
                // Related files are written after the edited ones, once per path, with every
                // accepted change for that file already applied to its single root.
                File.WriteAllText(kvp.Key,
                    kvp.Value.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                errors.Add($"{Path.GetFileName(kvp.Key)}: {ex.Message}");
            }
        }

        // The form closes only when every write succeeded.
        if (errors.Count > 0)
            UiText.Show("Save errors:\n" + string.Join("\n", errors),
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        else
        {
            UiText.Show("Configuration saved successfully.", "Saved",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
    }

    // ── コントロール値 → JSON ツリーへ書き戻し ──────────────

    void WriteControlsToJson(JsonObject obj, string prefix,
        Dictionary<string, (Control control, JsonValueKind kind)> controls)
    {
        // Keys are copied first because assigning obj[propName] while enumerating obj would change
        // the collection during the loop.
        var keys = new List<string>();
        foreach (var kvp in obj) keys.Add(kvp.Key);

        foreach (string propName in keys)
        {
            string fullKey = string.IsNullOrEmpty(prefix) ? propName : $"{prefix}.{propName}";

            if (obj[propName] is JsonObject nestedObj)
            {
                WriteControlsToJson(nestedObj, fullKey, controls);
                continue;
            }

            // Any key with no registered control is skipped.
            if (!controls.TryGetValue(fullKey, out var info))
                continue;

            var (ctrl, kind) = info;
            if (ctrl is CheckBox cb)
            {
                // A disabled (read-only) checkbox leaves the stored value as it was.
                if (cb.Enabled)
                    obj[propName] = JsonValue.Create(cb.Checked);
            }
            else if (ctrl is TextBox tb && !tb.ReadOnly)
            {
                switch (kind)
                {
                    case JsonValueKind.Number:
                        // Tries an integer first, then an invariant-culture float: "42" becomes
                        // long 42 and "1.5" becomes double 1.5; text that parses as neither, such
                        // as "abc", leaves the old value unchanged.
                        if (long.TryParse(tb.Text, out long lv))
                            obj[propName] = JsonValue.Create(lv);
                        else if (double.TryParse(tb.Text,
                                     System.Globalization.NumberStyles.Float,
                                     System.Globalization.CultureInfo.InvariantCulture,
                                     out double dv))
                            obj[propName] = JsonValue.Create(dv);
                        break;

                    case JsonValueKind.Array:
                        try
                        {
                            // Text that parses to something other than an array also leaves the
                            // old value.
                            if (JsonNode.Parse(tb.Text) is JsonArray arr)
                                obj[propName] = arr;
                        }
                        catch { /* 無効なJSON配列は無視 */ }
                        break;

                    case JsonValueKind.Null:
                        // The value stays null unless the text changed; any other text is stored
                        // as a string, so typing 5 gives "5" and not a number.
                        if (tb.Text != "null")
                            obj[propName] = JsonValue.Create(tb.Text);
                        break;

                    default:
                        // Covers strings and any other kinds, storing the text exactly as typed.
                        obj[propName] = JsonValue.Create(tb.Text);
                        break;
                }
            }
        }
    }

    // ── 他アプリの設定を参照して、差分があれば同期するか選ばせる ──

    Dictionary<string, JsonObject> CollectRelatedSyncWrites()
    {
        // Keyed by path, ignoring case, so the same file reached through differently cased paths
        // is written only once.
        var writes = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        if (_appIndex < 0 || _allConfigSets.Count == 0)
            return writes;

        // Built from the in-memory trees that were just updated, so unsaved edits are what gets
        // compared.
        var editedFiles = _entries.Select(e => new LoadedConfigFile(e.FilePath, e.JsonData)).ToList();
        var otherAppFiles = new Dictionary<int, (string AppName, List<LoadedConfigFile> Files)>();
        foreach (var set in _allConfigSets)
        {
            if (set.AppIndex == _appIndex)
                continue;
            // Other apps are read fresh from disk; if two sets share an AppIndex, the later one
            // replaces the earlier one.
            otherAppFiles[set.AppIndex] = (set.AppName, LoadConfigFiles(set.ConfigFiles));
        }

        var diffs = new List<LinkedConfigDiff>();
        foreach (var rule in _linkedConfigRules)
        {
            // Rules that involve neither side as the current app are skipped; the current app's
            // side is always the source.
            bool aIsCurrent = rule.AppIndexA == _appIndex;
            bool bIsCurrent = rule.AppIndexB == _appIndex;
            if (!aIsCurrent && !bIsCurrent)
                continue;

            int otherAppIndex = aIsCurrent ? rule.AppIndexB : rule.AppIndexA;
            // Skipped when the other app has no set or none of its files could be loaded.
            if (!otherAppFiles.TryGetValue(otherAppIndex, out var other) || other.Files.Count == 0)
                continue;

            var sourcePaths = aIsCurrent ? rule.PathsA : rule.PathsB;
            var targetPaths = aIsCurrent ? rule.PathsB : rule.PathsA;
            // Both sides must resolve to a primitive value, otherwise the rule produces no diff.
            if (!TryFindLinkedValue(editedFiles, sourcePaths, out var source) ||
                !TryFindLinkedValue(other.Files, targetPaths, out var target))
                continue;

            if (!ValuesEquivalent(source.DisplayValue, target.DisplayValue))
                diffs.Add(new LinkedConfigDiff(rule.Label, _appName, source, other.AppName, target));
        }

        if (diffs.Count == 0)
            return writes;

        using var dlg = new LinkedConfigSyncForm(_appName, diffs);
        // Any result other than OK, such as Cancel or closing the window, becomes an exception
        // that BtnSave_Click treats as cancelling the whole save.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            throw new OperationCanceledException();

        foreach (var diff in dlg.SelectedDiffs)
        {
            // The source text is parsed according to the target's existing kind; if that fails
            // (for example "abc" into a number), the row is dropped without notice.
            if (TrySetValue(diff.Target.Root, diff.Target.Path, diff.Source.DisplayValue, diff.Target.Kind))
                writes[diff.Target.FilePath] = diff.Target.Root;
        }

        return writes;
    }

    /// <summary>
    /// Missing files and files that cannot be parsed are skipped; labels are ignored.
    /// </summary>
    static List<LoadedConfigFile> LoadConfigFiles(List<(string label, string filePath)> configFiles)
    {
        var files = new List<LoadedConfigFile>();
        foreach (var (_, filePath) in configFiles)
        {
            try
            {
                if (!File.Exists(filePath))
                    continue;
                if (JsonNode.Parse(File.ReadAllText(filePath)) is JsonObject obj)
                    files.Add(new LoadedConfigFile(filePath, obj));
            }
            catch
            {
                // 補足比較用なので、読み込めない他アプリ設定は通常保存を止めない。
            }
        }
        return files;
    }

    /// <summary>
    /// Paths form the outer loop and files the inner one, so an earlier candidate path found in any
    /// file beats a later path found in the first file.
    /// </summary>
    static bool TryFindLinkedValue(List<LoadedConfigFile> files, IEnumerable<string> candidatePaths, out LinkedValue value)
    {
        foreach (var path in candidatePaths)
        {
            foreach (var file in files)
            {
                if (TryGetLinkedValue(file, path, out value))
                    return true;
            }
        }
        value = null!;
        return false;
    }

    static bool TryGetLinkedValue(LoadedConfigFile file, string dottedPath, out LinkedValue value)
    {
        JsonNode? node = file.JsonData;
        // Each dot segment must name an existing, non-null child of an object; otherwise the
        // lookup fails.
        foreach (var part in dottedPath.Split('.'))
        {
            if (node is JsonObject obj && obj[part] is JsonNode child)
            {
                node = child;
                continue;
            }
            value = null!;
            return false;
        }

        // The final node must be a primitive; objects and arrays are never linked.
        if (node is not JsonValue val)
        {
            value = null!;
            return false;
        }

        var kind = val.GetValueKind();
        // Uses the same display form as the editor, so strings compare without quotes.
        string display = kind == JsonValueKind.String
            ? val.GetValue<string>() ?? ""
            : val.ToJsonString();
        value = new LinkedValue(dottedPath, file.FilePath, file.JsonData, display, kind);
        return true;
    }

    /// <summary>
    /// Numbers compare with a 1e-7 tolerance, so "8080" equals "8080.0"; booleans compare ignoring
    /// case, so "True" equals "true"; anything else must match exactly.
    /// </summary>
    static bool ValuesEquivalent(string left, string right)
    {
        if (double.TryParse(left, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var l) &&
            double.TryParse(right, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r))
            return Math.Abs(l - r) < 0.0000001;

        if (bool.TryParse(left, out var lb) && bool.TryParse(right, out var rb))
            return lb == rb;

        return string.Equals(left, right, StringComparison.Ordinal);
    }

    static bool TrySetValue(JsonObject root, string dottedKey, string value, JsonValueKind kind)
    {
        // Every intermediate segment must already be an object; missing parents are not created
        // and make the call return false.
        var parts = dottedKey.Split('.');
        JsonObject current = root;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (current[parts[i]] is not JsonObject next)
                return false;
            current = next;
        }

        string leaf = parts[^1];
        // The kind is the target's existing kind. Example: "8080" into a Number target becomes
        // long 8080, and into a String target becomes "8080"; Null and any other kind are refused.
        switch (kind)
        {
            case JsonValueKind.Number:
                if (long.TryParse(value, out long lv))
                    current[leaf] = JsonValue.Create(lv);
                else if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dv))
                    current[leaf] = JsonValue.Create(dv);
                else
                    return false;
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
                if (bool.TryParse(value, out bool bv))
                    current[leaf] = JsonValue.Create(bv);
                else
                    return false;
                break;
            case JsonValueKind.String:
                current[leaf] = JsonValue.Create(value);
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Grid dialog with one row per diff; the Sync checkbox starts checked, and each row's Tag
    /// holds its diff so the choice can be mapped back.
    /// </summary>
    class LinkedConfigSyncForm : ThemedForm
    {
        private readonly DataGridView _grid;
        private readonly List<LinkedConfigDiff> _diffs;

        public List<LinkedConfigDiff> SelectedDiffs { get; } = new();

        /// <summary>
        /// Controls are added grid first, then the top note and the bottom toolbar, so under
        /// WinForms docking order the fill-docked grid gets the space left between them.
        /// </summary>
        public LinkedConfigSyncForm(string appName, List<LinkedConfigDiff> diffs)
        {
            _diffs = diffs;
            Text = UiText.Get("Linked Config Differences - " + appName);
            Size = new Size(860, 420);
            MinimumSize = new Size(720, 320);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = SystemColors.Window
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("Item"), ReadOnly = true, FillWeight = 18 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("Edited Value"), ReadOnly = true, FillWeight = 22 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("Related Config"), ReadOnly = true, FillWeight = 32 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("Current Value"), ReadOnly = true, FillWeight = 18 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = UiText.Get("Sync"), FillWeight = 10 });

            foreach (var diff in diffs)
            {
                // Cell order follows the column order, so index 4 is the Sync checkbox that SetAll
                // and BtnContinue_Click read.
                int rowIndex = _grid.Rows.Add(
                    diff.Label,
                    diff.Source.DisplayValue,
                    diff.TargetAppName + ": " + diff.Target.Path,
                    diff.Target.DisplayValue,
                    true);
                _grid.Rows[rowIndex].Tag = diff;
            }

            Controls.Add(_grid);

            var note = new Label
            {
                Dock = DockStyle.Top,
                Height = 42,
                Padding = new Padding(10, 10, 10, 0),
                Text = UiText.Get("The edited values differ from linked app settings. Keep the checked rows selected to sync them, or uncheck rows to keep the difference.")
            };
            Controls.Add(note);

            var toolbar = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = SystemColors.Control };
            var btnAll = new Button { Text = UiText.Get("Select All"), Size = new Size(90, 30), Location = new Point(10, 9) };
            var btnNone = new Button { Text = UiText.Get("Keep All"), Size = new Size(90, 30), Location = new Point(108, 9) };
            var btnContinue = new Button { Text = UiText.Get("Continue Save"), Size = new Size(120, 30), Location = new Point(206, 9), BackColor = Color.LightGreen };
            var btnCancel = new Button { Text = UiText.Get("Cancel"), Size = new Size(90, 30), Location = new Point(334, 9) };
            btnAll.Click += (_, _) => SetAll(true);
            btnNone.Click += (_, _) => SetAll(false);
            btnContinue.Click += BtnContinue_Click;
            // Closing without setting DialogResult to OK makes the caller treat this as a cancel.
            btnCancel.Click += (_, _) => Close();
            toolbar.Controls.AddRange(new Control[] { btnAll, btnNone, btnContinue, btnCancel });
            Controls.Add(toolbar);
        }

        void SetAll(bool value)
        {
            foreach (DataGridViewRow row in _grid.Rows)
                row.Cells[4].Value = value;
        }

        void BtnContinue_Click(object? sender, EventArgs e)
        {
            // Rebuilt from the current check states each time Continue is pressed.
            SelectedDiffs.Clear();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Only rows whose Sync cell holds exactly true are collected; a null or
                // non-boolean value counts as unchecked.
                if ((row.Cells[4].Value as bool?) == true && row.Tag is LinkedConfigDiff diff)
                    SelectedDiffs.Add(diff);
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
