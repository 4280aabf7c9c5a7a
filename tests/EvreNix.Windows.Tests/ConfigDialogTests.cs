/*
 * These tests open the WinForms config dialogs on temporary JSON files and answer their modal
 * windows through Ui.Run. The config editor must back a file up before saving, keep fields it does
 * not show, and skip locked fields. It must also ask before copying a linked value into other
 * modules, and report a file that is not a JSON object. The inherit and sync dialogs are tested on
 * their own, along with how ConfigBackupManager prunes and finds backups. All tests share one
 * backup root, so tests that look inside it use a unique app name.
 */
using WatchdogSystem;

namespace EvreNix.Windows.Tests;

public class ConfigDialogTests
{
    const string Tracker = """{ "internet": { "ip": "192.168.1.50", "port": 5005 }, "network": { "udp_port": 8888 }, "roi": [1, 2], "engineering_mode": { "threshold": 0.42 } }""";
    const string Machine = """{ "network": { "udp_port": 9999, "timeout_ms": 500 } }""";
    const string CyviVel = """{ "network": { "ip": "192.168.1.50", "udp_port": 7777 }, "port": 5005, "volume": 0.8 }""";

    /// <summary>
    /// Builds one set per path, with AppIndex equal to its position and a single config file, so
    /// index 0 is BallTracker when the tracker comes first.
    /// </summary>
    static List<AppConfigFileSet> Sets(string[] paths) => paths.Select((p, i) => new AppConfigFileSet
    {
        AppIndex = i, AppName = "App" + i, ConfigFiles = [(Path.GetFileName(p), p)]
    }).ToList();

    /// <summary>
    /// Show lays the controls out so positions and lookups work. Passing null sets gives the editor
    /// no other modules to link to.
    /// </summary>
    static ConfigEditorForm Editor(string[] paths, int index, string app, bool sets = true)
    {
        var form = new ConfigEditorForm(app, [("config", paths[index])], index == 0, index, sets ? Sets(paths) : null);
        form.Show();
        return form;
    }

    [Fact]
    public void Editor_saves_an_edited_value_after_backing_the_file_up_and_keeps_the_rest()
    {
        // The GUID keeps this test's backup folder separate from earlier runs in the shared root.
        var app = "Edit " + Guid.NewGuid().ToString("N");
        var paths = Ui.Files(("config.json", Tracker));
        var texts = Ui.Run(() =>
        {
            using var form = Editor(paths, 0, app, sets: false);
            // Ui.Box finds a field by its current text, so the value must appear only once in the
            // form.
            var ip = Ui.Box(form, "192.168.1.50");
            // The toolbar is docked above the fields, so the first row shows below it.
            Assert.True(form.PointToClient(ip.PointToScreen(Point.Empty)).Y >= Ui.Find<Button>(form, b => b.Text == "Save All").Parent.Bottom);
            ip.Text = "10.0.0.9";
            // The ball tracker's engineering fields are locked; a change there is never written.
            Ui.Box(form, "0.42").Text = "9";
            Ui.Click(form, "Save All");
        });

        Assert.Contains("Configuration saved successfully.", texts);
        var saved = Ui.Read(paths[0]);
        Assert.Equal("10.0.0.9", (string?)saved["internet"]!["ip"]);
        // The port, the roi array and the locked threshold were not edited and must come through
        // the save with their original types.
        Assert.Equal(5005, (int)saved["internet"]!["port"]!);
        Assert.Equal("[1,2]", saved["roi"]!.ToJsonString());
        Assert.Equal(0.42, (double)saved["engineering_mode"]!["threshold"]!);
        // Spaces in the app name become underscores in the backup folder name. The single backup
        // holds the file exactly as it was before saving.
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(Ui.BackupRoot, app.Replace(' ', '_'))));
        Assert.Equal(Tracker, File.ReadAllText(backup));
    }

    [Theory]
    [InlineData("Continue Save", 6006)]
    [InlineData("Cancel", 5005)]
    public void Saving_a_linked_value_writes_it_into_the_other_module_only_when_the_sync_dialog_is_accepted(string button, int cyviVelPort)
    {
        var paths = Ui.Files(("tracker.json", Tracker), ("machine.json", Machine), ("cyvivel.json", CyviVel));
        string? dialog = null;
        Ui.Run(() =>
        {
            using var form = Editor(paths, 0, "BallTracker");
            // The tracker's internet port 5005 matches CyviVel's top-level port, so changing it
            // makes the editor open the linked-values dialog before writing.
            Ui.Box(form, "5005").Text = "6006";
            Ui.Click(form, "Save All");
        }, f => { dialog = f.Text; Ui.Click(f, button); });

        Assert.Equal("Linked Config Differences - BallTracker", dialog);
        // With "Continue Save" both files get 6006. With "Cancel" both keep 5005, because
        // cancelling stops the whole save.
        Assert.Equal(cyviVelPort, (int)Ui.Read(paths[2])["port"]!);
        // The tracker file itself is written only with the save that goes ahead.
        Assert.Equal(cyviVelPort, (int)Ui.Read(paths[0])["internet"]!["port"]!);
        // The machine file has no field linked to this port, so it must be byte-for-byte
        // unchanged.
        Assert.Equal(Machine, File.ReadAllText(paths[1]));
    }

    [Fact]
    public void Inherit_dialog_applies_values_of_the_latest_backup_to_editable_fields()
    {
        var app = "Inherit" + Guid.NewGuid().ToString("N");
        var dir = Directory.CreateDirectory(Path.Combine(Ui.BackupRoot, app)).FullName;
        // The backup differs in the ip and the threshold and has a key named gone, which the
        // current config lacks.
        File.WriteAllText(Path.Combine(dir, "config_20250101_120000.json"),
            """{ "internet": { "ip": "10.1.1.1", "port": 5005 }, "engineering_mode": { "threshold": 0.9 }, "gone": 1 }""");
        var current = (JsonObject)JsonNode.Parse(Tracker)!;
        var ip = new TextBox { Text = "192.168.1.50" };
        // The threshold box is read-only, so its backup value 0.9 must not be applied.
        var threshold = new TextBox { Text = "0.42", ReadOnly = true };
        var controls = new Dictionary<string, (Control, System.Text.Json.JsonValueKind)>
        {
            ["internet.ip"] = (ip, System.Text.Json.JsonValueKind.String),
            ["engineering_mode.threshold"] = (threshold, System.Text.Json.JsonValueKind.Number)
        };

        var texts = Ui.Run(() =>
        {
            using var dlg = new ConfigInheritForm(current, controls, dir, "config", "config.json", app);
            dlg.Show();
            var grid = Ui.Find<DataGridView>(dlg, _ => true);
            // Only one row is expected. The port is equal, the threshold's box is read-only and
            // gone has no control, which leaves only the ip.
            Assert.Equal(1, grid.Rows.Count);
            Assert.True(grid.Top >= Ui.Find<Label>(dlg, l => l.Text == "Old config file:").Parent.Bottom);
            Ui.Click(dlg, "Apply Inherited");
        });

        Assert.Contains("1 value(s) applied. Click \"Save All\" in the config editor to write to disk.", texts);
        // Applying changes only the text boxes. The ip gets the backup value, the locked threshold
        // keeps 0.42, and the JsonObject on disk stays untouched until Save All.
        Assert.Equal("10.1.1.1", ip.Text);
        Assert.Equal("0.42", threshold.Text);
        Assert.Equal("192.168.1.50", (string?)current["internet"]!["ip"]);
    }

    [Fact]
    public void Sync_dialog_copies_checked_BallTracker_values_into_both_other_modules()
    {
        // Giving the tracker its own timeout_ms of 900 shows that timeout_ms is not synced even
        // though both sides have it.
        var paths = Ui.Files(("tracker.json", Tracker.Replace("\"udp_port\": 8888", "\"udp_port\": 8888, \"timeout_ms\": 900")),
            ("machine.json", Machine), ("cyvivel.json", CyviVel));
        var sets = Sets(paths);
        var texts = Ui.Run(() =>
        {
            using var form = new SyncParamsForm(sets[0].ConfigFiles, "BallTracker", sets[1].ConfigFiles, "BallMachine",
                sets[2].ConfigFiles, "CyviVel");
            form.Show();
            Ui.Click(form, "Apply Sync");
        });

        // The two synced values are the tracker's udp_port 8888, written once into the machine
        // file and once into the CyviVel file.
        Assert.Contains("2 value(s) synced and saved successfully.", texts);
        Assert.Equal(8888, (int)Ui.Read(paths[1])["network"]!["udp_port"]!);
        Assert.Equal(8888, (int)Ui.Read(paths[2])["network"]!["udp_port"]!);
        // Keys matching no pre-check pattern, and keys only one side has, stay as they were.
        Assert.Equal(500, (int)Ui.Read(paths[1])["network"]!["timeout_ms"]!);
        Assert.Equal(0.8, (double)Ui.Read(paths[2])["volume"]!);
    }

    [Fact]
    public void Editor_reports_a_file_that_is_not_a_json_object_and_shows_no_fields()
    {
        // A JSON array parses but is not an object, so the editor reports it and builds no fields.
        var paths = Ui.Files(("config.json", "[1, 2]"));
        var texts = Ui.Run(() =>
        {
            using var form = Editor(paths, 0, "Broken", sets: false);
            Assert.Empty(Ui.All(form).OfType<TextBox>());
        });
        Assert.Contains("Cannot parse 'config' as a JSON object.", texts);
        Assert.Contains("No configuration files found.", texts);
    }

    [Fact]
    public void Backups_keep_the_newest_ten_and_the_latest_is_found()
    {
        var app = "Keep" + Guid.NewGuid().ToString("N");
        var dir = Directory.CreateDirectory(Path.Combine(Ui.BackupRoot, app)).FullName;
        // Twelve seed files: i % 9 + 1 repeats the day digit from i = 9 on, and the two-digit i in
        // the time part keeps every name unique.
        for (var i = 0; i < 12; i++)
            File.WriteAllText(Path.Combine(dir, $"config_2025010{i % 9 + 1}_0000{i:00}.json"), "{}");
        var file = Ui.Files(("config.json", "{\"a\":1}"))[0];

        var made = ConfigBackupManager.Backup(file, app);

        // The 12 seeds plus the new backup make 13 files, and ten must remain. The file seeded
        // with i = 0 must be among those removed.
        Assert.Equal(10, Directory.GetFiles(dir).Length);
        Assert.Equal(made, ConfigBackupManager.GetLatestBackup("config.json", app));
        Assert.Equal("{\"a\":1}", File.ReadAllText(made!));
        Assert.DoesNotContain(Path.Combine(dir, "config_20250101_000000.json"), Directory.GetFiles(dir));
    }

    [Fact]
    public void Backup_of_a_missing_file_is_null_and_a_failed_copy_throws_IOException()
    {
        // A missing source returns null instead of throwing, and an app with no backup folder has
        // no latest backup.
        Assert.Null(ConfigBackupManager.Backup("/nonexistent/config.json", "x"));
        Assert.Null(ConfigBackupManager.GetLatestBackup("config.json", "never" + Guid.NewGuid().ToString("N")));
        var app = "Blocked" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Ui.BackupRoot);
        // A plain file sits where the app's backup folder would go, so creating the folder fails.
        // The test expects that failure as an IOException with an inner exception.
        File.WriteAllText(Path.Combine(Ui.BackupRoot, app), "a file where the folder should be");
        var ex = Assert.Throws<IOException>(() => ConfigBackupManager.Backup(Ui.Files(("c.json", "{}"))[0], app));
        Assert.NotNull(ex.InnerException);
    }
}
