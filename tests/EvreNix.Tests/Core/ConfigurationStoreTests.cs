using Xunit;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Tests.Core;

public class ConfigurationStoreTests : TempTest
{
    private const string Id = "ballmachine";
    /// <summary>
    /// Both require Port as a string; the defaults also supply speed.max and an empty modes array.
    /// </summary>
    private static readonly JsonObject Schema = TestJson.Obj(Release.Schema);
    private static JsonObject Defaults => TestJson.Obj(Release.Defaults);
    private readonly TalrafenWorkspace _ws;
    private readonly ConfigurationStore _store;
    public ConfigurationStoreTests() { _ws = Tmp.Workspace(); _store = new ConfigurationStore(_ws); }
    /// <summary>
    /// Saves without a schema. The revision argument is the revision the caller expects to replace.
    /// </summary>
    private ConfigSnapshot Save(string json, long revision, int version = 1) => _store.Save(Id, TestJson.Obj(json), revision, version);

    [Fact]
    public void Configuration_is_saved_and_read_with_revision_and_metadata()
    {
        // A module never saved reads as null, not as an error.
        Assert.Null(_store.Read(Id));
        // The first save expects revision 0; each save returns the expected revision plus one.
        Assert.Equal(1, _store.Save(Id, TestJson.Obj("""{"Port":"COM3"}"""), 0, 1, Schema).Revision);
        Assert.Equal(2, _store.Save(Id, TestJson.Obj("""{"Port":"COM4"}"""), 1, 1, Schema).Revision);
        var read = _store.Read(Id)!;
        Assert.Equal(("COM4", 2L, 1), (read.Content["Port"]!.ToString(), read.Revision, read.SchemaVersion));
        var meta = StrictJson.Object(File.ReadAllText(_ws.MetaPath(Id)));
        Assert.Equal((Id, 2L), (meta["moduleId"]!.ToString(), meta["revision"]!.GetValue<long>()));
        // Changing the content by hand no longer matches the metadata. The read must name the
        // module in the error.
        File.WriteAllText(_ws.ConfigPath(Id), """{"Port":"COM9"}""");
        Assert.Equal(Id, Assert.Throws<ConfigurationIssueException>(() => _store.Read(Id)).ModuleId);
    }

    [Fact]
    public void Reformatting_by_hand_is_accepted_and_rewritten()
    {
        Save("""{"Port":"COM3","speed":{"max":1}}""", 0);
        // Same content with a byte-order mark, reordered keys and extra spaces. It is accepted,
        // keeps revision 1 and is rewritten in canonical form.
        File.WriteAllText(_ws.ConfigPath(Id), "\uFEFF{\"speed\":{\"max\":1},  \"Port\":\"COM3\"}");
        Assert.Equal(1, _store.Read(Id)!.Revision);
        Assert.StartsWith("{\n", File.ReadAllText(_ws.ConfigPath(Id)).ReplaceLineEndings("\n"));
        Assert.Equal(1, _store.Read(Id)!.Revision);
        // A byte-order mark alone before the canonical text is dropped once; later reads back up nothing.
        File.WriteAllText(_ws.ConfigPath(Id), "\uFEFF" + File.ReadAllText(_ws.ConfigPath(Id)));
        _store.Read(Id);
        // Counts backups after the first read, so the second read must add none.
        var backups = Directory.GetDirectories(_ws.PathFor("backups", "config")).Length;
        _store.Read(Id);
        Assert.Equal(backups, Directory.GetDirectories(_ws.PathFor("backups", "config")).Length);
        Assert.NotEqual(0xEF, File.ReadAllBytes(_ws.ConfigPath(Id))[0]);
    }

    [Fact]
    public void Save_refuses_stale_revision_downgrade_schema_violation_and_orphan_metadata()
    {
        // Saved at schema version 2, which the following lines must not go below.
        Save("""{"Port":"COM3"}""", 0, 2);
        // Revision 0 is stale once revision 1 exists.
        Assert.Throws<InvalidOperationException>(() => Save("""{"Port":"COM4"}""", 0, 2));
        // A lower schema version is refused even with the right revision.
        Assert.Throws<InvalidDataException>(() => Save("""{"Port":"COM4"}""", 1, 1));
        Assert.Throws<InvalidDataException>(() => _store.Merge(Id, Defaults, Schema, 1));
        // Port must be a string under the schema.
        Assert.Throws<InvalidDataException>(() => _store.Save(Id, TestJson.Obj("""{"Port":4}"""), 1, 2, Schema));
        // A schema that refers to another document through $ref is refused.
        Assert.Throws<InvalidDataException>(() => _store.Save(Id, TestJson.Obj("{}"), 1, 2, TestJson.Obj("""{"$ref":"https://127.0.0.1/s.json"}""")));
        // Metadata left without its configuration file is an issue, not an empty module.
        File.Delete(_ws.ConfigPath(Id));
        Assert.Throws<ConfigurationIssueException>(() => _store.Read(Id));
    }

    [Fact]
    public void Defaults_are_merged_into_configuration()
    {
        // The lower-case "port" is renamed to the defaults' "Port". speed.min is kept, speed.max
        // is added, and the existing modes array is kept as is.
        Save("""{"port":"COM3","speed":{"min":1},"modes":[{"Name":"A"}]}""", 0);
        var merged = _store.Merge(Id, Defaults, Schema, 2);
        Assert.True(JsonNode.DeepEquals(TestJson.Obj("""{"speed":{"min":1,"max":10},"modes":[{"Name":"A"}],"Port":"COM3"}"""), merged.Content));
        Assert.Equal((2L, 2), (merged.Revision, merged.SchemaVersion));
        // A second merge with nothing new must not raise the revision.
        _store.Merge(Id, Defaults, Schema, 2);
        Assert.Equal(2, _store.Read(Id)!.Revision);   // merging again changes nothing
    }

    [Theory]
    [InlineData("""{"Port":"COM3","speed":"fast"}""")]       // a default changes kind
    [InlineData("""{"port":"COM3","PORT":"COM4"}""")]        // ambiguous port names
    public void Merge_refuses_to_guess(string current)
    {
        // Each case must throw rather than pick a value.
        Save(current, 0);
        Assert.Throws<InvalidDataException>(() => _store.Merge(Id, Defaults, Schema, 1));
    }

    [Theory]
    [InlineData(ConfigurationRecovery.KeepCurrent, """{"Port":"COM9"}""")]
    [InlineData(ConfigurationRecovery.Defaults, Release.Defaults)]
    [InlineData(ConfigurationRecovery.RestoreBackup, """{"Port":"COM3"}""")]
    public void Configuration_is_recovered(ConfigurationRecovery action, string expected)
    {
        // Two saves leave a backup of revision 1 (COM3). The hand edit to COM9 then puts the file
        // out of step.
        Save("""{"Port":"COM3"}""", 0);
        Save("""{"Port":"COM4"}""", 1);
        File.WriteAllText(_ws.ConfigPath(Id), """{"Port":"COM9"}""");
        var recovered = _store.RecoverExplicit(Id, action, Defaults, Schema, 1);
        var want = TestJson.Obj(expected);
        // Every recovery also fills in missing defaults, so the expectation gets them too.
        ConfigurationStore.AddMissing(want, Defaults);
        Assert.True(JsonNode.DeepEquals(want, recovered.Content));
        // Recovery writes a new revision after the two saves.
        Assert.Equal(3, recovered.Revision);
        Assert.True(JsonNode.DeepEquals(want, _store.Read(Id)!.Content));
    }

    [Fact]
    public void Recovery_refuses_changed_preview_and_missing_backup_and_ensure_restores_backup()
    {
        Save("""{"Port":"COM3"}""", 0);
        // A single save leaves no earlier revision to restore.
        Assert.Throws<FileNotFoundException>(() => _store.RecoverExplicit(Id, ConfigurationRecovery.RestoreBackup, Defaults, Schema, 1));
        // A preview that does not match the file on disk makes recovery fail.
        Assert.Throws<IOException>(() => _store.RecoverExplicit(Id, ConfigurationRecovery.KeepCurrent, Defaults, Schema, 1, "missing"));
        Save("""{"Port":"COM4"}""", 1);
        File.Delete(_ws.ConfigPath(Id));
        // With the file gone, Ensure falls back to the revision 1 backup (COM3) and writes it as
        // revision 3.
        var ensured = _store.Ensure(Id, Defaults, Schema, 1);
        Assert.Equal(("COM3", 3L), (ensured.Content["Port"]!.ToString(), ensured.Revision));
    }

    [Fact]
    public void Valid_backups_are_listed()
    {
        // Revisions 1 to 3 are saved. Only the replaced revisions 1 and 2 are backups, and
        // revision 2's backup holds COM1.
        for (var i = 0; i < 3; i++) Save($$"""{"Port":"COM{{i}}"}""", i);
        // Another module's backups must not be listed for this one.
        _store.Save("cyvivel", TestJson.Obj("""{"Port":"X"}"""), 0, 1);
        _store.Save("cyvivel", TestJson.Obj("""{"Port":"Y"}"""), 1, 1);
        var backups = _store.ValidBackups(Id, Schema, 1, Defaults).ToList();
        Assert.Equal(new long[] { 1, 2 }, backups.Select(b => b.Snapshot.Revision).Order());
        Assert.Equal("COM1", backups.Single(b => b.Snapshot.Revision == 2).Snapshot.Content["Port"]!.ToString());
        // A backup edited by hand no longer counts as valid.
        File.WriteAllText(backups.Single(b => b.Snapshot.Revision == 1).Path, """{"Port":"edited"}""");
        Assert.Equal(new long[] { 2 }, _store.ValidBackups(Id, Schema, 1).Select(b => b.Snapshot.Revision));
        // Backups written at schema version 1 are not listed when only version 0 is readable.
        Assert.Empty(_store.ValidBackups(Id, Schema, 0));
        // Metadata without a schema version is skipped, not fatal to the scan.
        var meta = Path.ChangeExtension(backups.Single(b => b.Snapshot.Revision == 2).Path, ".meta.json");
        File.WriteAllText(meta, TestJson.Set(StrictJson.Object(File.ReadAllText(meta)), "schemaVersion", null).ToJsonString());
        Assert.Empty(_store.ValidBackups(Id, Schema, 1));
    }
}
