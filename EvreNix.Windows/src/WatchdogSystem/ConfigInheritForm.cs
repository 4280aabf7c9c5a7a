/*
 * Lets the user compare an older config JSON against the currently loaded one and copy chosen old
 * values into the editor controls, without saving anything. The constructor builds the UI and then
 * preloads the newest backup from ConfigBackupManager, so the dialog may open already showing a
 * comparison. RunCompare flattens both documents into dotted-key string maps and lists only keys
 * that exist in both and have different values, skipping keys whose registered control cannot be
 * edited. BtnApply_Click reads the checked rows, and ApplyToControl writes each old value into its
 * control; writing to disk is left to the editor's own save.
 */
using System.Text.Json.Nodes;
using System.IO;
using EvreNix.Windows;

namespace WatchdogSystem;

/// <summary>
/// Dialog for cross-version config inheritance.
/// Lets the user pick an old config.json, compares each key against the
/// already-loaded new config, and applies selected old values to the
/// registered editor controls.
/// </summary>
public class ConfigInheritForm : ThemedForm
{
    private readonly JsonObject _newJson;
    /// <summary>
    /// Editor controls keyed by the same dotted paths that FlattenJson produces; only TextBox and
    /// CheckBox entries are ever read or written here.
    /// </summary>
    private readonly Dictionary<string, (Control ctrl, System.Text.Json.JsonValueKind kind)> _controls;
    private readonly string _defaultDir;
    private readonly string _configFileName;
    private readonly string _appName;

    private TextBox _txtOldPath = null!;
    private DataGridView _grid = null!;

    public ConfigInheritForm(
        JsonObject newJson,
        Dictionary<string, (Control, System.Text.Json.JsonValueKind)> controls,
        string defaultDir,
        string title,
        string configFileName,
        string appName)
    {
        _newJson = newJson;
        _controls = controls;
        _defaultDir = defaultDir;
        _configFileName = configFileName;
        _appName = appName;
        InitUI(title);
        // Must come after InitUI, because autoload fills _txtOldPath and the grid, which InitUI
        // creates.
        TryAutoLoadBackup();
    }

    private void TryAutoLoadBackup()
    {
        var backup = ConfigBackupManager.GetLatestBackup(_configFileName, _appName);
        // When no backup exists nothing happens, and the path box stays empty until the user
        // browses.
        if (!string.IsNullOrEmpty(backup) && File.Exists(backup))
        {
            _txtOldPath.Text = backup;
            RunCompare();
        }
    }

    private void InitUI(string title)
    {
        Text = UiText.Get("Inherit Config Settings — " + title);
        Size = new System.Drawing.Size(720, 560);
        MinimumSize = new System.Drawing.Size(600, 400);
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;

        // ── Top bar ──────────────────────────────────────────────────────────
        var top = new Panel { Dock = DockStyle.Top, Height = 46 };

        var lbl = new Label
        {
            Text = UiText.Get("Old config file:"),
            Location = new System.Drawing.Point(8, 14),
            AutoSize = true
        };

        _txtOldPath = new TextBox
        {
            Location = new System.Drawing.Point(105, 11),
            Size = new System.Drawing.Size(470, 23)
        };

        var btnBrowse = new Button
        {
            Text = UiText.Get("Browse..."),
            Location = new System.Drawing.Point(582, 10),
            Size = new System.Drawing.Size(90, 25)
        };

        var btnCompare = new Button
        {
            Text = UiText.Get("Compare"),
            Location = new System.Drawing.Point(678, 10),
            Size = new System.Drawing.Size(0, 0)  // hide; Compare auto-runs on browse/autoload
        };

        btnBrowse.Click += (s, e) =>
        {
            using var dlg = new OpenFileDialog
            {
                Title = UiText.Get("Select old config.json"),
                Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                InitialDirectory = _defaultDir
            };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                _txtOldPath.Text = dlg.FileName;
                // Choosing a file recompares at once, replacing any rows from an earlier file.
                RunCompare();
            }
        };

        top.Controls.AddRange(new Control[] { lbl, _txtOldPath, btnBrowse });
        Controls.Add(top);

        // ── DataGridView ──────────────────────────────────────────────────────
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = System.Drawing.SystemColors.Window
        };

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = UiText.Get("Key"), ReadOnly = true, FillWeight = 30
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = UiText.Get("Old Value"), ReadOnly = true, FillWeight = 28
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = UiText.Get("New Value"), ReadOnly = true, FillWeight = 28
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = UiText.Get("Inherit"), FillWeight = 14
        });

        Controls.Add(_grid);
        // WinForms docks controls from the back of the z-order to the front, so bringing the grid
        // to the front lets its Fill take only the space left by the top and bottom panels.
        _grid.BringToFront();

        // ── Bottom bar ────────────────────────────────────────────────────────
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 48,
            BackColor = System.Drawing.SystemColors.Control };

        var btnSelectAll = new Button
        {
            Text = UiText.Get("Select All"),
            Size = new System.Drawing.Size(90, 30),
            Location = new System.Drawing.Point(10, 9)
        };
        var btnDeselectAll = new Button
        {
            Text = UiText.Get("Deselect All"),
            Size = new System.Drawing.Size(95, 30),
            Location = new System.Drawing.Point(108, 9)
        };
        var btnApply = new Button
        {
            Text = UiText.Get("Apply Inherited"),
            Size = new System.Drawing.Size(120, 30),
            Location = new System.Drawing.Point(215, 9),
            BackColor = System.Drawing.Color.LightGreen
        };
        var btnCancel = new Button
        {
            Text = UiText.Get("Cancel"),
            Size = new System.Drawing.Size(90, 30),
            Location = new System.Drawing.Point(343, 9)
        };

        btnSelectAll.Click += (s, e) => SetAllInherit(true);
        btnDeselectAll.Click += (s, e) => SetAllInherit(false);
        btnApply.Click += BtnApply_Click;
        btnCancel.Click += (s, e) => Close();

        bottom.Controls.AddRange(new Control[] { btnSelectAll, btnDeselectAll, btnApply, btnCancel });
        Controls.Add(bottom);
    }

    // ── Compare and populate grid ─────────────────────────────────────────────

    private void RunCompare()
    {
        // Rows are cleared first, so a read or parse failure leaves an empty grid rather than
        // stale rows.
        _grid.Rows.Clear();
        try
        {
            // An empty or missing path makes ReadAllText throw, and the catch below reports it;
            // valid JSON whose root is an array or a plain value fails the cast and yields null.
            var oldJson = JsonNode.Parse(File.ReadAllText(_txtOldPath.Text)) as JsonObject;
            if (oldJson == null)
            {
                UiText.Show("File is not a JSON object.", "Parse Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var newFlat = FlattenJson(_newJson);
            var oldFlat = FlattenJson(oldJson);

            foreach (var kv in newFlat)
            {
                // Keys found only in the old file, or only in the new one, are never offered.
                if (!oldFlat.TryGetValue(kv.Key, out var oldVal)) continue;
                // Ordinal comparison on the flattened text, so case differences in strings count
                // as changes.
                if (string.Equals(oldVal, kv.Value, StringComparison.Ordinal)) continue;

                // Skip keys whose new-side control is read-only or disabled
                if (_controls.TryGetValue(kv.Key, out var reg))
                {
                    if (reg.ctrl is TextBox tb && tb.ReadOnly) continue;
                    if (reg.ctrl is CheckBox cb && !cb.Enabled) continue;
                }

                // Cell order matches the columns Key, Old Value, New Value and Inherit, and each
                // row starts checked.
                _grid.Rows.Add(kv.Key, oldVal, kv.Value, true);
            }

            // An empty grid after a successful compare gets an information message instead of a
            // blank dialog.
            if (_grid.Rows.Count == 0)
                UiText.Show("No differing keys found (or all diffs are read-only).", "Compare Result", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            UiText.Show($"Compare failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ── Button handlers ───────────────────────────────────────────────────────

    private void SetAllInherit(bool value)
    {
        foreach (DataGridViewRow row in _grid.Rows)
            row.Cells[3].Value = value;
    }

    private void BtnApply_Click(object? sender, EventArgs e)
    {
        int applied = 0;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // The pattern "is not true" skips unchecked rows and any cell whose value is null or
            // not a bool.
            if (row.Cells[3].Value is not true) continue;
            var key = row.Cells[0].Value?.ToString() ?? "";
            // The old value is read back from the grid cell, so it is the flattened string, not
            // the original JSON node.
            var val = row.Cells[1].Value?.ToString() ?? "";
            if (ApplyToControl(key, val)) applied++;
        }
        // The count covers only rows whose key has a registered, editable control; the dialog
        // closes either way.
        UiText.Show($"{applied} value(s) applied. Click \"Save All\" in the config editor to write to disk.",
            "Applied", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
    }

    /// <summary>
    /// Writes <paramref name="value"/> into the control registered for <paramref name="key"/>.
    /// Only non-read-only TextBoxes and enabled CheckBoxes are touched.
    /// </summary>
    private bool ApplyToControl(string key, string value)
    {
        if (!_controls.TryGetValue(key, out var reg)) return false;
        var ctrl = reg.ctrl;

        if (ctrl is CheckBox chk && chk.Enabled)
        {
            // Flattened booleans arrive as "true" or "false"; any text other than a
            // case-insensitive "true" unchecks the box.
            chk.Checked = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            return true;
        }

        if (ctrl is TextBox txt && !txt.ReadOnly)
        {
            // Strings arrive unquoted, while numbers, booleans and arrays arrive as their JSON
            // text.
            txt.Text = value;
            return true;
        }

        return false; // read-only or disabled — skip
    }

    // ── JSON flatten helper ───────────────────────────────────────────────────

    private static Dictionary<string, string> FlattenJson(JsonObject obj, string prefix = "")
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var kv in obj)
        {
            // Nested objects join keys with dots: {"a":{"b":1},"c":"x"} flattens to "a.b" = "1"
            // and "c" = "x".
            var key = string.IsNullOrEmpty(prefix) ? kv.Key : $"{prefix}.{kv.Key}";
            var node = kv.Value;

            switch (node)
            {
                case JsonObject nested:
                    // Only leaf entries are added, so an object's own key never appears, and an
                    // empty nested object adds nothing.
                    foreach (var item in FlattenJson(nested, key))
                        result[item.Key] = item.Value;
                    break;

                case JsonValue val:
                    // String values are unwrapped to their raw text; other values keep their JSON
                    // form, so true stays "true".
                    result[key] = val.GetValueKind() == System.Text.Json.JsonValueKind.String
                        ? val.GetValue<string>() ?? ""
                        : val.ToJsonString();
                    break;

                case JsonArray arr:
                    // Arrays are not descended into; the whole array becomes one entry that is
                    // compared and copied as JSON text.
                    result[key] = arr.ToJsonString();
                    break;

                default:
                    // A JSON null has no node, so it lands here and is stored as the text "null".
                    result[key] = "null";
                    break;
            }
        }

        return result;
    }
}
