/*
 * Builds a dialog that compares leaf values flattened from one set of source JSON config files
 * against two target sets, one tab per target, and writes the checked source values into the
 * target files. The constructor flattens every file into dotted-key maps whose entries keep the
 * parsed JsonObject tree and file path. The grids are built from those maps. Apply then walks the
 * checked rows of both grids, edits the shared trees in place and saves each touched file once.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvreNix.Windows;

namespace WatchdogSystem;

/// <summary>
/// Shows two tabs comparing the source app's config with each target app's config.
/// User selects keys to sync and clicks Apply — the target configs are
/// updated and saved automatically.
/// </summary>
public class SyncParamsForm : ThemedForm
{
    // Key patterns whose rows are pre-checked
    private static readonly string[] _dcPatterns = ["port", "width", "height", "screen", "resolution"];
    /// <summary>
    /// Matching is a case-insensitive substring test, so a key such as "Network.UdpPort" matches
    /// "port" and "udp".
    /// </summary>
    private static readonly string[] _bmPatterns = ["send", "port", "udp"];

    /// <summary>
    /// Each entry keeps its file path and its JsonObject root, so a key can be written back to the
    /// file it came from.
    /// </summary>
    private readonly Dictionary<string, FlatEntry> _src; // source (same for both tabs)
    /// <summary>
    /// Every entry from the same file shares one root, so several synced keys for a file build up
    /// in a single tree.
    /// </summary>
    private readonly Dictionary<string, FlatEntry> _trgDC, _trgBM; // targets

    private DataGridView _gridDC = null!;
    private DataGridView _gridBM = null!;

    public SyncParamsForm(
        List<(string Label, string Value)> configs1, string name1,  // source app
        List<(string Label, string Value)> configs2, string name2,  // BM app
        List<(string Label, string Value)> configs3, string name3)  // DC app
    {
        // The second config list fills the BM map and the third fills the DC map, matching the tab
        // titles built from name2 and name3.
        _src = FlattenAll(configs1);
        _trgDC = FlattenAll(configs3);
        _trgBM = FlattenAll(configs2);

        InitUI(name1, name2, name3);
    }

    private void InitUI(string name1, string name2, string name3)
    {
        Text = UiText.Get("Sync App Parameters");
        Size = new Size(740, 560);
        MinimumSize = new Size(600, 400);
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;

        // ── Tab control ──────────────────────────────────────────
        var tabs = new TabControl { Dock = DockStyle.Fill };

        var dcTab = new TabPage($"{name1}  →  {name3}");
        _gridDC = BuildSyncGrid(_src, _trgDC, _dcPatterns);
        _gridDC.Dock = DockStyle.Fill;
        dcTab.Controls.Add(_gridDC);
        tabs.TabPages.Add(dcTab);

        var bmTab = new TabPage($"{name1}  →  {name2}");
        _gridBM = BuildSyncGrid(_src, _trgBM, _bmPatterns);
        _gridBM.Dock = DockStyle.Fill;
        bmTab.Controls.Add(_gridBM);
        tabs.TabPages.Add(bmTab);

        Controls.Add(tabs);

        // ── Bottom bar ───────────────────────────────────────────
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = SystemColors.Control };

        var btnSelAll = new Button { Text = UiText.Get("Select All"), Size = new Size(90, 30), Location = new Point(10, 9) };
        var btnDesel  = new Button { Text = UiText.Get("Deselect All"), Size = new Size(95, 30), Location = new Point(108, 9) };
        var btnApply  = new Button { Text = UiText.Get("Apply Sync"), Size = new Size(110, 30), Location = new Point(215, 9), BackColor = Color.LightGreen };
        var btnCancel = new Button { Text = UiText.Get("Cancel"), Size = new Size(90, 30), Location = new Point(333, 9) };

        btnSelAll.Click += (_, _) => SetAll(ActiveGrid(tabs), true);
        btnDesel.Click  += (_, _) => SetAll(ActiveGrid(tabs), false);
        btnApply.Click  += (_, _) => ApplySync(tabs);
        btnCancel.Click += (_, _) => Close();

        bar.Controls.AddRange([btnSelAll, btnDesel, btnApply, btnCancel]);
        Controls.Add(bar);
    }

    /// <summary>
    /// Index 0 is the DC grid because its tab is added first in InitUI.
    /// </summary>
    private DataGridView ActiveGrid(TabControl tabs) =>
        tabs.SelectedIndex == 0 ? _gridDC : _gridBM;

    // ── Build grid for one tab ────────────────────────────────────

    private static DataGridView BuildSyncGrid(
        Dictionary<string, FlatEntry> src,
        Dictionary<string, FlatEntry> trg,
        string[] preCheckPatterns)
    {
        var grid = new DataGridView
        {
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = SystemColors.Window
        };

        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("Key"), ReadOnly = true, FillWeight = 32 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("BallTracker Value"), ReadOnly = true, FillWeight = 28 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("Current Value"), ReadOnly = true, FillWeight = 28 });
        grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = UiText.Get("Sync"), FillWeight = 12 });

        // Only show keys that exist in BOTH src and trg with different values
        foreach (var (key, srcEntry) in src)
        {
            // Rows appear only for keys present on both sides whose display strings differ. Values
            // are compared as text, so a string "8080" and a number 8080 count as equal and are
            // hidden.
            if (!trg.TryGetValue(key, out var trgEntry)) continue;
            if (srcEntry.Value == trgEntry.Value) continue;

            bool preCheck = preCheckPatterns.Any(p =>
                key.Contains(p, StringComparison.OrdinalIgnoreCase));

            grid.Rows.Add(key, srcEntry.Value, trgEntry.Value, preCheck);
        }

        // The placeholder row's checkbox starts false and its key matches no source key, so
        // ApplySync never acts on it.
        if (grid.Rows.Count == 0)
            grid.Rows.Add(UiText.Get("(no matching keys with different values)"), "", "", false);

        return grid;
    }

    // ── Select / deselect all in active tab ──────────────────────

    private static void SetAll(DataGridView grid, bool value)
    {
        // Rows whose last cell is not a checkbox cell are skipped, and the last column is always a
        // checkbox column here.
        foreach (DataGridViewRow row in grid.Rows)
            if (row.Cells[3] is DataGridViewCheckBoxCell)
                row.Cells[3].Value = value;
    }

    // ── Apply sync for both tabs ──────────────────────────────────

    private void ApplySync(TabControl tabs)
    {
        // Collect all modifications across both grids before writing
        var modified = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        // This counts the values written into trees, not the files. Files are tracked separately
        // in the modified map.
        int count = 0;

        void Apply(DataGridView grid, Dictionary<string, FlatEntry> trg)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                // A cell the user never touched may hold null, and "is not true" treats that the
                // same as unchecked.
                if (row.Cells[3].Value is not true) continue;

                var key = row.Cells[0].Value?.ToString() ?? "";
                // The row key is looked up again in both maps. Rows whose key cannot be resolved,
                // such as the placeholder, are skipped.
                if (!_src.TryGetValue(key, out var srcEntry)) continue;
                if (!trg.TryGetValue(key, out var trgEntry)) continue;

                // Set the node value directly in the JsonObject tree using the flat key
                if (!TrySetValue(trgEntry.Root, key, srcEntry.Value, srcEntry.Kind)) continue;
                // The map is keyed by path without regard to case, so repeated keys for the same
                // file collapse to one write of its shared root.
                modified[trgEntry.FilePath] = trgEntry.Root;
                count++;
            }
        }

        // Both grids are processed no matter which tab is visible, so Apply Sync saves selections
        // from both tabs.
        Apply(_gridDC, _trgDC);
        Apply(_gridBM, _trgBM);

        // Nothing is written when no value could be set, including when every checked row failed
        // TrySetValue.
        if (count == 0)
        {
            UiText.Show("Nothing selected.", "Sync", MessageBoxButtons.OK, MessageBoxIcon.None);
            return;
        }

        // Write modified files
        var errors = new List<string>();
        // Each file is written separately. A failure on one file is recorded and does not stop the
        // others.
        foreach (var (filePath, root) in modified)
        {
            try
            {
                // The whole tree is written as indented JSON and replaces the file.
                File.WriteAllText(filePath,
                    root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                errors.Add($"{filePath}: {ex.Message}");
            }
        }

        if (errors.Count > 0)
        {
            UiText.Show("Errors:\n" + string.Join("\n", errors), "Sync Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        UiText.Show($"{count} value(s) synced and saved successfully.", "Sync Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);

        Close();
    }

    // ── JSON flattener ────────────────────────────────────────────

    private record FlatEntry(string Value, JsonValueKind Kind, string FilePath, JsonObject Root);

    /// <summary>
    /// A file that is missing, is unreadable, does not parse or has no object at its root is
    /// skipped. Its exception is swallowed.
    /// </summary>
    private static Dictionary<string, FlatEntry> FlattenAll(
        List<(string Label, string Value)> configs)
    {
        var result = new Dictionary<string, FlatEntry>(StringComparer.Ordinal);

        foreach (var (_, filePath) in configs)
        {
            try
            {
                if (!File.Exists(filePath)) continue;
                var text = File.ReadAllText(filePath);
                if (JsonNode.Parse(text) is not JsonObject root) continue;

                // TryAdd keeps the first file's entry when a dotted key appears in several files
                // of one list.
                foreach (var (key, val, kind) in FlatLeaves(root, ""))
                    result.TryAdd(key, new FlatEntry(val, kind, filePath, root));
            }
            catch { }
        }

        return result;
    }

    private static IEnumerable<(string Key, string Val, JsonValueKind Kind)> FlatLeaves(
        JsonObject obj, string prefix)
    {
        foreach (var (k, v) in obj)
        {
            // Nested keys are joined with dots. For example, {"display":{"width":1920}} yields key
            // "display.width" with value "1920" and kind Number.
            var fullKey = string.IsNullOrEmpty(prefix) ? k : $"{prefix}.{k}";

            // Only objects are recursed into. Array and null values are not JsonObject or
            // JsonValue, so they produce no leaf and can never be synced.
            if (v is JsonObject child)
            {
                foreach (var leaf in FlatLeaves(child, fullKey))
                    yield return leaf;
            }
            else if (v is JsonValue jv)
            {
                var kind = jv.GetValueKind();
                // Strings are shown unquoted. Other values use their JSON text, such as 1.5 or
                // true, which TrySetValue later parses back.
                var display = kind == JsonValueKind.String
                    ? jv.GetValue<string>() ?? ""
                    : jv.ToJsonString();
                yield return (fullKey, display, kind);
            }
        }
    }

    // ── Sets a leaf node in the JsonObject tree by dotted key ────

    private static bool TrySetValue(JsonObject root, string dottedKey, string value, JsonValueKind kind)
    {
        // The key is split on every dot, so it only resolves when no property name along the path
        // contains a dot.
        var parts = dottedKey.Split('.');
        var current = root;

        // Every segment but the last must already be an object in the target tree. Missing parents
        // are not created, and the method returns false instead.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (current[parts[i]] is not JsonObject next) return false;
            current = next;
        }

        var lastKey = parts[^1];

        switch (kind)
        {
            // Integers are tried first: "1920" becomes a long, while "1.5" fails that parse and
            // becomes a double using the invariant culture.
            case JsonValueKind.Number:
                if (long.TryParse(value, out var l))
                    current[lastKey] = JsonValue.Create(l);
                else if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out var d))
                    current[lastKey] = JsonValue.Create(d);
                else return false;
                break;

            // Either boolean kind takes the parsed text, so a "false" source value is stored as
            // false.
            case JsonValueKind.True:
            case JsonValueKind.False:
                if (bool.TryParse(value, out var b))
                    current[lastKey] = JsonValue.Create(b);
                else return false;
                break;

            case JsonValueKind.String:
                current[lastKey] = JsonValue.Create(value);
                break;

            // Any other kind, including null, object and array, leaves the tree unchanged and
            // reports failure.
            default:
                return false;
        }

        return true;
    }
}
