using Xunit;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Tests.Core;

public class MigrationTests : TempTest
{
    private const string Target = "config/BallMachine/modes.json";
    private readonly TalrafenWorkspace _ws;
    private readonly MigrationTransaction _tx;
    private readonly string _task = Guid.NewGuid().ToString("N"), _candidate;

    public MigrationTests()
    {
        _ws = Tmp.Workspace();
        _tx = new MigrationTransaction(_ws);
        _candidate = _ws.PathFor("staging", _task, "candidate");
        Directory.CreateDirectory(Path.Combine(_candidate, "config", "BallMachine"));
        File.WriteAllText(Path.Combine(_candidate, Target), "new");
        File.WriteAllText(_ws.PathFor(Target), "old");
    }

    private void WriteJournal(string task) => Journal.Write(_ws, task, Target, Path.Combine(_candidate, Target));

    [Fact]
    public void Journaled_migration_is_committed()
    {
        _tx.Commit(_task, _candidate, [Target]);
        Assert.Equal("new", File.ReadAllText(_ws.PathFor(Target)));
        Assert.Equal("old", File.ReadAllText(_ws.PathFor("backups", "legacy-import", _task, "target-before", Target)));
        Assert.True(File.Exists(_ws.PathFor("data", "EvreNix", "migrations", _task + ".json")));
        Assert.False(File.Exists(_tx.JournalPath));
        Assert.Throws<InvalidDataException>(() => _tx.Commit(_task, _candidate, ["../x.json"]));
    }

    [Fact]
    public void Interrupted_migration_blocks_configuration_and_is_recovered()
    {
        WriteJournal(_task);
        Assert.Throws<InvalidOperationException>(() => new ConfigurationStore(_ws).Read("ballmachine"));
        Assert.Throws<InvalidOperationException>(() => _tx.Commit(Guid.NewGuid().ToString("N"), _candidate, [Target]));
        _tx.Recover();
        Assert.Equal("new", File.ReadAllText(_ws.PathFor(Target)));
        Assert.False(File.Exists(_tx.JournalPath));
        Assert.Null(new ConfigurationStore(_ws).Read("ballmachine"));
    }

    [Theory]
    [InlineData("target")]      // edited by someone else meanwhile
    [InlineData("candidate")]   // staged file changed after journaling
    [InlineData("task")]        // journal names no valid task
    public void Recovery_stops_on_a_third_state(string change)
    {
        WriteJournal(change == "task" ? "../x" : _task);
        if (change == "target") File.WriteAllText(_ws.PathFor(Target), "third");
        if (change == "candidate") File.WriteAllText(Path.Combine(_candidate, Target), "forged");
        Assert.ThrowsAny<SystemException>(_tx.Recover);
        Assert.NotEqual("forged", File.ReadAllText(_ws.PathFor(Target)));
        Assert.True(File.Exists(_tx.JournalPath));
    }

    [Theory]
    [InlineData(false, """{"a":1,"b":{"c":5},"d":4}""", "/b/c,/d")]
    [InlineData(true, """{"a":7,"b":{"c":5},"d":4}""", "/a,/b/c,/d")]
    public void Parameter_migration_is_planned(bool replace, string content, string applied)
    {
        var current = TestJson.Obj("""{"a":1,"b":{"c":5}}""");
        var plan = ConfigurationParameters.Migrate(TestJson.Obj("""{"a":1,"b":{"c":2},"d":3}"""), current, TestJson.Obj("""{"a":7,"b":{"c":5},"d":4,"x":{"y":1}}"""), replace);
        Assert.True(JsonNode.DeepEquals(TestJson.Obj(content), plan.Content), plan.Content.ToJsonString());
        Assert.Equal((applied, "/a", "/x"), (string.Join(",", plan.Applied), string.Join(",", plan.Conflicts), string.Join(",", plan.Unmapped)));
        Assert.Equal("""{"a":1,"b":{"c":5}}""", current.ToJsonString());
    }

    [Fact]
    public void Training_modes_are_merged()
    {
        var current = TestJson.Obj("""{"Modes":[{"Name":"Serve","Speed":1}],"Other":true}""");
        var merged = TrainingModeParameters.Merge(current, TestJson.Obj("""{"Modes":[{"Name":"Serve","Speed":1,"Spin":2},{"Name":"Lob"}]}"""), false);
        Assert.Equal("""{"Modes":[{"Name":"Serve","Speed":1,"Spin":2},{"Name":"Lob"}],"Other":true}""", merged.ToJsonString());
        Assert.Equal("""[{"Name":"Serve","Speed":1}]""", current["Modes"]!.ToJsonString());
        Assert.Equal("""{"Modes":[{"Name":"A"}]}""", TrainingModeParameters.Merge(null, TestJson.Obj("""{"Modes":[{"Name":"A"}]}"""), false).ToJsonString());
    }

    [Theory]
    [InlineData(true, false, "9")]
    [InlineData(false, true, "1")]
    [InlineData(false, false, null)]
    public void Training_mode_conflicts(bool replace, bool keep, string? speed)
    {
        var merge = () => TrainingModeParameters.Merge(TestJson.Obj("""{"Modes":[{"Name":"A","Speed":1}]}"""), TestJson.Obj("""{"Modes":[{"Name":"A","Speed":9}]}"""), replace, keep);
        if (speed is null) Assert.Throws<InvalidOperationException>(merge);
        else Assert.Equal(speed, merge()["Modes"]![0]!["Speed"]!.ToJsonString());
    }

    [Theory]
    [InlineData("""{"Modes":[{"Name":"A"},{"Name":"a"}]}""")]
    [InlineData("""{"Modes":[{"Speed":1}]}""")]
    [InlineData("""{"modes":[]}""")]
    public void Ambiguous_training_modes_are_refused(string source) =>
        Assert.Throws<InvalidDataException>(() => TrainingModeParameters.Merge(null, TestJson.Obj(source), true));
}
