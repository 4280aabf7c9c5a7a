/*
 * Tests for bringing an older installation into a workspace. The detector scans the three program
 * folders and the manager config. LegacyMigrationCoordinator checks the targets and refuses before
 * its Windows-only staging step, and Recover completes a journaled import. The preview reports
 * planned values and conflicts without writing anything. The per-module readers and the cyvivel
 * preparation turn old config files into content for a release.
 */
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;
using EvreNix.Tests.Core;
using EvreNix.Windows;
using Xunit;

namespace EvreNix.Tests.Windows;

public sealed class MigrationTests : WindowsKit
{
    /// <summary>An old installation: the three program folders and the manager config that lists them.</summary>
    private LegacyInstallation OldInstallation()
    {
        // Lays out the three program folders under "old" with values that differ from the release
        // defaults: port 6000 and screen width 1920. The game config sits under
        // CyviVelPro_Data/StreamingAssets, and the manager file lists each exe by a path relative
        // to "old".
        var old = Path.Combine(Root, "old");
        Write(Path.Combine(old, "BallTracker", "BallTracker.exe"), "");
        Write(Path.Combine(old, "BallTracker", "config.json"), """{"camera":{"fps":30}}""");
        Write(Path.Combine(old, "BallMachine", "BallMachine.WinForms.exe"), "");
        Write(Path.Combine(old, "BallMachine", "config.json"), """{"port":6000}""");
        Write(Path.Combine(old, "Game", "CyviVelPro.exe"), "");
        Write(Path.Combine(old, "Game", "CyviVelPro_Data", "StreamingAssets", "config.json"), """{"screen":{"w":1920}}""");
        Write(Path.Combine(old, "watchdog_config.json"), """
            {"Apps":[{"AppId":"App_1","ExePath":"BallTracker/BallTracker.exe"},{"AppId":"App_2","ExePath":"BallMachine/BallMachine.WinForms.exe"},
            {"AppId":"App_3","ExePath":"Game/CyviVelPro.exe"}],"Projector":{"PortName":"COM3"}}
            """);
        return LegacyInstallDetector.Scan(old);
    }

    /// <summary>
    /// Target releases keyed by module id. Ballmachine gets defaults of Port 5000 and cyvivel gets
    /// a width of 1280, which conflict with the old values; cyvivel is the "pro" variant at the
    /// default version.
    /// </summary>
    private static Dictionary<string, ManagedRelease> Releases(TalrafenWorkspace workspace) => new()
    {
        ["balltracker"] = Release(workspace, "balltracker"),
        ["ballmachine"] = Release(workspace, "ballmachine", "ballmachine-config-v1", new JsonObject { ["Port"] = 5000 }),
        ["cyvivel"] = Release(workspace, "cyvivel", "cyvivel-config-v1", new JsonObject { ["screen"] = new JsonObject { ["w"] = 1280 } }, variant: "pro")
    };

    [Fact]
    public void ImportRefusesBeforeItsWindowsOnlyStep()
    {
        var workspace = Workspace();
        var installation = OldInstallation();
        // The scan yields one module per program folder, three in all.
        Assert.Equal(3, installation.Modules.Count);
        var releases = Releases(workspace);
        var import = new LegacyMigrationCoordinator(workspace);
        // Each refusal must be an InvalidOperationException whose message contains the given text.
        void Refused(LegacyInstallation source, IReadOnlyDictionary<string, ManagedRelease> targets, string message) =>
            Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => import.Import(source, targets)).Message);

        // The same installation, but with its directory placed inside the workspace, is refused.
        Refused(installation with { Directory = workspace.PathFor("old") }, releases, "互相嵌套");
        // Without a ballmachine target, one detected module has no release.
        Refused(installation, new Dictionary<string, ManagedRelease>(releases.Where(p => p.Key != "ballmachine")), "缺少已适配的目标版本");
        // A balltracker release installed in a different workspace does not count for this one.
        Refused(installation, new Dictionary<string, ManagedRelease>(releases) { ["balltracker"] = Release(Workspace("Other"), "balltracker") }, "尚未安装到本次");
        // A cyvivel release at version 1.0.0 with no adapter is refused, even though it is
        // installed in this workspace.
        Refused(installation, new Dictionary<string, ManagedRelease>(releases) { ["cyvivel"] = Release(workspace, "cyvivel", variant: "pro", version: "1.0.0") }, "尚未声明旧目录迁移");
        // A leftover journal blocks a new import until recovery runs, even when it holds only an
        // empty JSON object; it is deleted again before the final step.
        var journal = Write(new MigrationTransaction(workspace).JournalPath, "{}");
        Refused(installation, releases, "请先恢复");
        File.Delete(journal);
        // Everything checks out: on Linux the import then stops where it makes its private
        // staging folders with a Windows ACL (WindowsIdentity), before anything is staged.
        if (!OperatingSystem.IsWindows())
        {
            // Every check passes here, so the exception comes from the ACL step, and the empty
            // staging tree shows the checks ran before anything was copied.
            Assert.Throws<PlatformNotSupportedException>(() => import.Import(installation, releases));
            Assert.Empty(Directory.GetFiles(workspace.PathFor("staging"), "*", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public void RecoverFinishesAnInterruptedImport()
    {
        var workspace = Workspace();
        var id = Guid.NewGuid().ToString("N");
        const string relative = "config/BallMachine/config.json";
        // Simulates an import that stopped after staging: a candidate file under
        // staging/<id>/candidate, plus a journal that names its relative target.
        var candidate = Write(Path.Combine(workspace.PathFor("staging", id, "candidate"), relative), """{"Port":6000}""");
        var journal = Journal.Write(workspace, id, relative, candidate);
        var import = new LegacyMigrationCoordinator(workspace);
        // Not while an import holds the lock.
        using (new FileStream(workspace.PathFor("transactions", "legacy-import.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(import.Recover);
        // The refused attempt must leave the journal in place.
        Assert.True(File.Exists(journal));

        import.Recover();
        // Recovery writes the candidate to its relative path in the workspace, deletes the journal
        // and records the import by id under the data folder.
        Assert.Equal("""{"Port":6000}""", File.ReadAllText(workspace.PathFor(relative)));
        Assert.False(File.Exists(journal));
        Assert.True(File.Exists(workspace.PathFor("data", "EvreNix", "migrations", id + ".json")));
    }

    [Fact]
    public void PreviewListsTheSameMigrationsAsADryRun()
    {
        var workspace = Workspace();
        var store = new ConfigurationStore(workspace);
        // The site already holds Port 5000 and Speed 2, at revision 0 with schema version 1.
        store.Save("ballmachine", new JsonObject { ["Port"] = 5000, ["Speed"] = 2 }, 0, 1);
        // The release defaults are Port 5000, Speed 1 and Mode "a".
        var release = Release(workspace, "ballmachine", "ballmachine-config-v1", new JsonObject { ["Port"] = 5000, ["Speed"] = 1, ["Mode"] = "a" });
        var folder = Path.Combine(Root, "bm");
        // The old file spells port in lower case with 6000, has Speed 2 and Mode "b", and has an
        // Extra key that the release does not define.
        Write(Path.Combine(folder, "config.json"), """{"port":6000,"Speed":2,"Mode":"b","Extra":true}""");
        var manager = Write(Path.Combine(Root, "watchdog_config.json"), """{"Apps":[],"Projector":{"PortName":"COM3"},"Site":"x"}""");
        // The with-expression adds the manager config to the scanned folder, so the preview covers
        // both the module and the manager settings.
        var installation = LegacyFolderScanner.Scan(folder, "ballmachine") with { ManagerConfiguration = manager };
        // Lock files are left out because the stores may create them; every other file must be the
        // same after the preview.
        string[] Files() => Directory.GetFiles(workspace.Root, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".lock")).ToArray();
        var before = Files();

        // The lowercase port is matched to Port, so its 6000 is shown against the site's 5000
        // rather than as a new key.
        var text = LegacyParameterPreview.Build(workspace, installation, new Dictionary<string, ManagedRelease> { ["ballmachine"] = release });

        // One block per source, headed by the name and path. Speed and Mode are listed with their
        // values, Port shows site 5000 against source 6000, and Extra and Site are listed as not
        // carried over. Line endings are normalised to \n before the comparison.
        Assert.Equal($"""
            BallMachine · {folder}
            /Speed = 2
            /Mode = "b"
            冲突 /Port：现场 5000 / 来源 6000
            不迁移 /Extra

            EvreNix · {manager}
            /Projector/PortName = "COM3"
            不迁移 /Site
            """.ReplaceLineEndings("\n"), text);
        // Only reads: no file but the stores' lock files appears.
        Assert.Equal(before, Files());
    }

    [Fact]
    public void LegacyParametersAreReadFromTheModulesOwnFiles()
    {
        var tracker = Path.Combine(Root, "BallTracker");
        Write(Path.Combine(tracker, "config.json"), """{"camera":{"fps":30},"plain":1}""");
        // A file in the module's own config subfolder overrides the same key from config.json, so
        // fps is 60 rather than 30. Keys found only in config.json, such as plain, are kept.
        Write(Path.Combine(tracker, "Talrafen Ai", "config", "balltracker_config.json"), """{"camera":{"fps":60}}""");
        var read = LegacyParameterMigration.Read(new LegacyModuleSource("balltracker", "", tracker));
        Assert.Equal(60, read["camera"]!["fps"]!.GetValue<int>());
        Assert.Equal(1, read["plain"]!.GetValue<int>());

        var machine = Path.Combine(Root, "BallMachine");
        // With no config.json present, ballmachine's tcp_config.json is read, and its PORT key is
        // mapped to Port.
        Write(Path.Combine(machine, "tcp_config.json"), """{"PORT":7000}""");
        Assert.Equal(7000, LegacyParameterMigration.Read(new LegacyModuleSource("ballmachine", "", machine))["Port"]!.GetValue<int>());
        // A config.json whose keys differ only in case is refused as invalid data.
        Write(Path.Combine(machine, "config.json"), """{"port":1,"Port":2}""");
        Assert.Throws<InvalidDataException>(() => LegacyParameterMigration.Read(new LegacyModuleSource("ballmachine", "", machine)));

        var game = Path.Combine(Root, "StreamingAssets");
        Write(Path.Combine(game, "config.json"), """{"externalPrograms":{"enableCamera":true}}""");
        // Reading the cyvivel config turns enableCamera off, even though the old file has it on.
        Assert.False(LegacyParameterMigration.Read(new LegacyModuleSource("cyvivel", "", game))["externalPrograms"]!["enableCamera"]!.GetValue<bool>());
    }

    [Fact]
    public void CyviVelConfigurationIsImportedFromAnOldFolder()
    {
        var workspace = Workspace();
        var release = Release(workspace, "cyvivel", "cyvivel-config-v1", new JsonObject
        {
            ["screen"] = new JsonObject { ["w"] = 1280 },
            ["externalPrograms"] = new JsonObject { ["enableCamera"] = false, ["autoStartCamera"] = false }
        }, variant: "pro");
        var folder = Path.Combine(Root, "StreamingAssets");
        // The old config has a wider screen, the camera enabled and set to start, and a key the
        // release does not define.
        Write(Path.Combine(folder, "config.json"), """{"screen":{"w":1920},"externalPrograms":{"enableCamera":true,"autoStartCamera":true},"legacyOnly":1}""");
        // The fruit entry carries a known tuning field and an unknown one named junk.
        Write(Path.Combine(folder, "fruit_pack_config.json"), """{"fruits":[{"fruitId":"apple","scaleMultiplier":2,"junk":1}]}""");
        Write(Path.Combine(folder, "Logoboard", "a.png"), "a");
        // Of the two images in Logoboard, only Logo.png is expected to end up in the branding
        // path.
        Write(Path.Combine(folder, "Logoboard", "Logo.png"), "logo");
        var user = Path.Combine(Root, "user");
        // A machine identity in the user folder, with both a machineId and a webhookSecret.
        Write(Path.Combine(user, "machine_identity.json"), """{"machineId":"m1","webhookSecret":"s"}""");

        var content = CyviVelConfiguration.PrepareFromDirectory(workspace, release, folder, user).Content;

        Assert.Equal(1920, content["screen"]!["w"]!.GetValue<int>());
        // An imported config never starts the camera on its own.
        Assert.False(content["externalPrograms"]!["enableCamera"]!.GetValue<bool>());
        // The fruit list becomes fruitTuning.byId, keyed by fruitId; it keeps scaleMultiplier and
        // drops junk.
        Assert.Equal("""{"scaleMultiplier":2}""", content["fruitTuning"]!["byId"]!["apple"]!.ToJsonString());
        // The logo is copied into the workspace under a name ending in -Logo.png, and the content
        // stores that workspace-relative path.
        Assert.EndsWith("-Logo.png", content["branding"]!["logoboardLogo"]!.GetValue<string>());
        Assert.True(File.Exists(workspace.PathFor(content["branding"]!["logoboardLogo"]!.GetValue<string>())));
        // The identity file is copied into the cyvivel secure data folder.
        Assert.True(File.Exists(workspace.PathFor("data", "CyviVel", "secure", "machine_identity.json")));
        // Keys that are not migrated, such as legacyOnly, are named in a parameter-migration file.
        Assert.Contains("/legacyOnly", File.ReadAllText(workspace.PathFor("data", "CyviVel", "parameter-migration.json")));
    }

    [Fact]
    public void CyviVelImportRefusals()
    {
        var workspace = Workspace();
        var release = Release(workspace, "cyvivel", "cyvivel-config-v1", new JsonObject { ["screen"] = new JsonObject { ["w"] = 1280 } }, variant: "pro");
        var folder = Path.Combine(Root, "StreamingAssets");
        var config = Write(Path.Combine(folder, "config.json"), """{"screen":{"w":1920}}""");
        // No old program: the release defaults, nothing imported.
        Assert.Equal(1280, CyviVelConfiguration.Prepare(workspace, release, Path.Combine(Root, "gone.exe")).Content["screen"]!["w"]!.GetValue<int>());
        // A value already on site that differs needs a choice.
        Assert.Contains("/screen/w", Assert.Throws<InvalidOperationException>(() => CyviVelConfiguration.PrepareFromDirectory(workspace, release, folder)).Message);
        // keepExistingConflicts keeps 1280, and replaceExisting takes the source's 1920.
        Assert.Equal(1280, CyviVelConfiguration.PrepareFromDirectory(workspace, release, folder, keepExistingConflicts: true).Content["screen"]!["w"]!.GetValue<int>());
        Assert.Equal(1920, CyviVelConfiguration.PrepareFromDirectory(workspace, release, folder, replaceExisting: true).Content["screen"]!["w"]!.GetValue<int>());
        var user = Path.Combine(Root, "user");
        Write(Path.Combine(user, "machine_identity.json"), """{"machineId":"m1"}""");
        // An identity without the webhookSecret of the valid case is refused, with conflicts kept
        // so that only the identity can fail.
        Assert.Throws<InvalidDataException>(() => CyviVelConfiguration.PrepareFromDirectory(workspace, release, folder, user, true));
        Write(Path.Combine(folder, "fruit_pack_config.json"), """{"fruits":[{"fruitId":"a"},{"fruitId":"A"}]}""");
        // Fruit ids "a" and "A" differ only in case and are refused.
        Assert.Throws<InvalidDataException>(() => CyviVelConfiguration.PrepareFromDirectory(workspace, release, folder, null, true));
        // A staged copy never silently replaces different content.
        var target = Write(Path.Combine(Root, "target.json"), "{}");
        Assert.Throws<IOException>(() => CyviVelConfiguration.CopyFile(config, target));
    }
}
