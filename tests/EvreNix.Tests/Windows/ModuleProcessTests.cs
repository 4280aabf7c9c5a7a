/*
 * Tests that run a release's entry point as a module process. Configuration adapters prepare and
 * check a release's central configuration, often from an old folder found next to a legacy exe.
 * The startup verifier matches a launched process to the report it wrote. Mode recovery restores
 * the BallMachine modes file from an import or a backup. Releases come from WindowsKit.Release
 * with per-test manifests and defaults, and results are read back through ConfigurationStore.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;
using EvreNix.Windows;
using Xunit;

namespace EvreNix.Tests.Windows;

/// <summary>Jobs that run a release's entry point: the stand-in module answers.</summary>
public sealed class ModuleProcessTests : WindowsKit
{
    /// <summary>
    /// Reads a module's saved central configuration; the null-forgiving operator means the test
    /// expects a saved configuration to exist.
    /// </summary>
    private static JsonObject Config(TalrafenWorkspace workspace, string id) => new ConfigurationStore(workspace).Read(id)!.Content;

    [Fact]
    public void BallMachineAdapterPreparesFromLegacyFolderAndChecks()
    {
        var workspace = Workspace();
        // The defaults are Port 5000 and Speed 1; the old folder next to the legacy exe holds Port
        // 6000 and an Unknown key.
        var release = Release(workspace, "ballmachine", "ballmachine-config-v1", new JsonObject { ["Port"] = 5000, ["Speed"] = 1 });
        // An existing modes file, which preparation is expected to back up.
        Write(workspace.PathFor("config", "BallMachine", "modes.json"), """{"Modes":[]}""");
        var legacy = Write(Path.Combine(Root, "old", "BallMachine.WinForms.exe"), "");
        Write(Path.Combine(Root, "old", "config.json"), """{"Port":6000,"Unknown":1}""");

        // A release with the ballmachine adapter must be prepared before it runs.
        Assert.True(ModuleConfigurationAdapters.RequiresPreparation(release));
        var snapshot = ModuleConfigurationAdapters.Prepare(workspace, release, legacy);

        // The old Port replaces the default, keys outside the defaults are dropped, and the store
        // holds the same result.
        Assert.Equal(6000, snapshot.Content["Port"]!.GetValue<int>());
        Assert.False(snapshot.Content.ContainsKey("Unknown"));
        Assert.Equal(6000, Config(workspace, "ballmachine")["Port"]!.GetValue<int>());
        // The modes were backed up before the module ran.
        Assert.Single(Directory.GetFiles(workspace.PathFor("backups", "config"), "modes.json", SearchOption.AllDirectories));
        // Check passes once the configuration is prepared; before that it fails, as the next test
        // shows.
        ModuleConfigurationAdapters.Check(workspace, release);
    }

    [Fact]
    public void AdapterRefusesFailedOrForeignModuleReports()
    {
        var workspace = Workspace();
        var machine = Release(workspace, "ballmachine", "ballmachine-config-v1");
        // No central configuration yet: the module's check fails with its exit code.
        Assert.Contains("（1）", Assert.Throws<InvalidDataException>(() => ModuleConfigurationAdapters.Check(workspace, machine)).Message);
        // A report from another build than the release is refused.
        var tracker = Release(workspace, "balltracker", "balltracker-secure-v1");
        // The installed manifest is changed from version 2.0.0 to 9.0.0 after the release was
        // loaded, so the two no longer agree and Prepare refuses.
        var manifest = Path.Combine(tracker.Directory, "module.manifest.json");
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"2.0.0\"", "\"9.0.0\""));
        Assert.Throws<InvalidDataException>(() => ModuleConfigurationAdapters.Prepare(workspace, tracker, null));
    }

    [Fact]
    public void BallTrackerConfigurationRunsTheSecureReleaseAndMergesOthers()
    {
        var workspace = Workspace();
        // mainFile sets the config file name in the manifest, and the store's path follows it, as
        // asserted below.
        var secure = Release(workspace, "balltracker", "balltracker-secure-v1", mainFile: "balltracker_config.json");
        Assert.True(BallTrackerConfiguration.Applies(secure));
        var legacy = Write(Path.Combine(Root, "old", "BallTracker.exe"), "");
        Write(Path.Combine(Root, "old", "config.json"), """{"camera":{"fps":30}}""");
        ModuleConfigurationAdapters.Prepare(workspace, secure, legacy);
        // The old fps of 30 replaces the default 60.
        Assert.Equal(30, Config(workspace, "balltracker")["camera"]!["fps"]!.GetValue<int>());
        Assert.EndsWith("balltracker_config.json", workspace.ConfigPath("balltracker"));

        // A release without the secure adapter (here CyviVel, as Check reaches it) is merged from
        // its defaults and checked against its own contract.
        var game = Release(workspace, "cyvivel", defaults: new JsonObject { ["screen"] = 1 });
        Assert.False(BallTrackerConfiguration.Applies(game));
        // Check fails while nothing is saved; Prepare merges the defaults, with screen set to 1,
        // after which Check passes.
        Assert.Throws<InvalidDataException>(() => BallTrackerConfiguration.Check(workspace, game));
        Assert.Equal(1, BallTrackerConfiguration.Prepare(workspace, game, null).Content["screen"]!.GetValue<int>());
        BallTrackerConfiguration.Check(workspace, game);
    }

    [Fact]
    public async Task StartupReportOfTheLaunchedModuleVerifies()
    {
        var workspace = Workspace();
        // startupReport in the manifest makes the launched module write a report that the verifier
        // can match.
        var release = Release(workspace, "balltracker", startupReport: true);
        new ConfigurationStore(workspace).Save("balltracker", new JsonObject { ["camera"] = new JsonObject() }, 0, 1);
        var info = new ProcessStartInfo(release.EntryPoint) { UseShellExecute = false };
        // The arguments point the module at this workspace and module id in managed config mode.
        foreach (var value in new[] { "--talrafen-root", workspace.Root, "--module-id", "balltracker", "--config-mode", "managed" }) info.ArgumentList.Add(value);
        // Reset clears earlier reports, then Register is given the start info before the process
        // is launched.
        ManagedStartupVerifier.ResetForStart(workspace);
        ManagedStartupVerifier.Register(workspace, release, info);
        using var process = Process.Start(info)!;
        try
        {
            // The callback maps each release to a process id; the verifier waits up to 20 seconds
            // for a report that matches that id.
            await ManagedStartupVerifier.VerifyAsync(workspace, [release], _ => process.Id, CancellationToken.None, TimeSpan.FromSeconds(20));
            // The same report does not fit another process.
            await Assert.ThrowsAsync<InvalidDataException>(() => ManagedStartupVerifier.VerifyAsync(workspace, [release], _ => process.Id + 1, CancellationToken.None));
            // After a reset an earlier report no longer counts.
            ManagedStartupVerifier.ResetForStart(workspace);
            // After the reset, a zero timeout finds no report and fails with a timeout.
            await Assert.ThrowsAsync<TimeoutException>(() => ManagedStartupVerifier.VerifyAsync(workspace, [release], _ => process.Id, CancellationToken.None, TimeSpan.Zero));
        }
        finally { process.Kill(true); }
    }

    [Fact]
    public void ModesAreRecoveredFromAnImportOrTheNewestValidBackup()
    {
        var workspace = Workspace();
        // lifecycleVersion 2; ModeRecoveryRefusals shows that a release at the default lifecycle
        // and an older version is refused.
        var release = Release(workspace, "ballmachine", "ballmachine-config-v1", lifecycle: 2);
        var modes = workspace.PathFor("config", "BallMachine", "modes.json");
        var meta = workspace.PathFor("config", "BallMachine", "modes.meta.json");
        var source = Write(Path.Combine(Root, "modes-old.json"), """{"Modes":[{"Name":"Rally"}]}""");

        // The two expected hashes are compared with the current modes and meta files, and
        // "missing" matches a file that does not exist. The false flag together with source
        // selects an import.
        ModeConfigurationRecovery.Recover(workspace, release, false, "missing", "missing", source);
        Assert.Contains("Rally", File.ReadAllText(modes));
        // The first recovered version is recorded as revision 1 in the meta file.
        Assert.Equal(1, JsonNode.Parse(File.ReadAllText(meta))!["revision"]!.GetValue<int>());

        // Backups: the newest revision whose meta holds the hash of its text wins.
        void Backup(string name, string text, int revision, string? sha = null)
        {
            // Each backup gets its own folder, holding the modes file and a meta with module,
            // schema, revision and the hex SHA-256 of the text; sha overrides that hash.
            var directory = workspace.PathFor("backups", "config", name, "BallMachine");
            Write(Path.Combine(directory, "modes.json"), text);
            Write(Path.Combine(directory, "modes.meta.json"), new JsonObject { ["moduleId"] = "ballmachine", ["schemaVersion"] = 1, ["revision"] = revision,
                ["sha256"] = sha ?? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))) }.ToJsonString());
        }
        Backup("a", """{"Modes":[{"Name":"Old"}]}""", 3);
        // Revision 9 is the highest, but its hash "00" does not match its text, so it is skipped;
        // of the valid backups, 5 beats 3.
        Backup("b", """{"Modes":[{"Name":"Edited"}]}""", 9, "00");
        Backup("c", """{"Modes":[{"Name":"Newest"}]}""", 5);
        // The true flag selects backups, and the current hashes are passed so the unchanged-file
        // check holds.
        ModeConfigurationRecovery.Recover(workspace, release, true, ModeConfigurationRecovery.Hash(modes), ModeConfigurationRecovery.Hash(meta));
        Assert.Contains("Newest", File.ReadAllText(modes));
    }

    [Fact]
    public void ModeRecoveryRefusals()
    {
        var workspace = Workspace();
        var old = Release(workspace, "ballmachine", "ballmachine-config-v1", version: "1.0.0");
        var release = Release(workspace, "ballmachine", "ballmachine-config-v1", lifecycle: 2);
        var modes = Write(workspace.PathFor("config", "BallMachine", "modes.json"), """{"Modes":[]}""");
        var hash = ModeConfigurationRecovery.Hash(modes);
        // A release at version 1.0.0 with the default lifecycle is refused as an invalid
        // operation.
        Assert.Throws<InvalidOperationException>(() => ModeConfigurationRecovery.Recover(workspace, old, false, hash, "missing"));
        // Changed since the preview.
        Assert.Throws<IOException>(() => ModeConfigurationRecovery.Recover(workspace, release, false, "missing", "missing"));
        // No matching backup (config backups exist once any configuration was saved).
        new ConfigurationStore(workspace).Save("ballmachine", new JsonObject(), 0, 1);
        Assert.Throws<FileNotFoundException>(() => ModeConfigurationRecovery.Recover(workspace, release, true, hash, "missing"));
        // The module refuses a source without modes and the current file stays.
        var bad = Write(Path.Combine(Root, "bad.json"), """{"modes":1}""");
        Assert.Throws<InvalidDataException>(() => ModeConfigurationRecovery.Recover(workspace, release, false, hash, "missing", bad));
        // The unchanged hash shows the refused run left modes.json as it was.
        Assert.Equal(hash, ModeConfigurationRecovery.Hash(modes));
    }
}
