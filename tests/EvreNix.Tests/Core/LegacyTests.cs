using Xunit;
using EvreNix.Core.Services;
using EvreNix.Core.Workspace;

namespace EvreNix.Tests.Core;

public class LegacyTests : TempTest
{
    private void WriteAll(string files)
    {
        // Entries are "path=content" separated by "|". Content defaults to "{}" and paths use "/".
        foreach (var f in files.Split('|')) { var p = f.Split('='); Tmp.Write(p.Length > 1 ? p[1] : "{}", p[0].Split('/')); }
    }

    [Fact]
    public void Legacy_installation_is_detected()
    {
        // Court.exe is detected through its Court_Data config. The exe under bin must not be
        // found.
        WriteAll("BallTracker.exe|Game/Court.exe|Game/Court_Data/StreamingAssets/config.json|bin/BallMachine.WinForms.exe");   // bin is not scanned
        var found = LegacyInstallDetector.Scan(Tmp.Root);
        Assert.Null(found.ManagerConfiguration);
        Assert.Equal(new[] { ("balltracker", Tmp.Root), ("cyvivel", Tmp.Sub("Game", "Court_Data", "StreamingAssets")) },
            found.Modules.Select(m => (m.ModuleId, m.ConfigurationDirectory)).OrderBy(m => m.ModuleId));
        Assert.Single(found.Warnings);
    }

    [Fact]
    public void Legacy_manager_entries_take_precedence()
    {
        // Only App_2 points at an existing file; its relative path is resolved from the manager's
        // folder. The BallTracker.exe at the root is not added alongside it.
        WriteAll("""BallTracker.exe|EvreNix/machine/BallMachine.WinForms.exe|EvreNix/watchdog_config.json=[{"AppId":"App_2","ExePath":"machine/BallMachine.WinForms.exe"},{"AppId":"App_9","ExePath":"x.exe"},{"AppId":"App_1","ExePath":""}]""");
        var found = LegacyInstallDetector.Scan(Tmp.Root);
        Assert.Equal(Tmp.Sub("EvreNix", "watchdog_config.json"), found.ManagerConfiguration);
        Assert.Equal(Tmp.Sub("EvreNix", "machine", "BallMachine.WinForms.exe"), Assert.Single(found.Modules).Executable);
    }

    [Theory]
    [InlineData("Assets/a.txt|ProjectSettings/b.txt")]                          // a Unity source project
    [InlineData("watchdog_config.json|EvreNix/watchdog_config.json")]           // two managers
    [InlineData("BallTracker.exe|v2/BallTracker.exe")]                           // one module twice
    [InlineData("Court.exe|readme.txt")]                                         // nothing supported
    [InlineData("watchdog_config.json=[{\"AppId\":\"App_1\",\"ExePath\":\"gone.exe\"}]")]
    public void Unclear_legacy_installation_is_refused(string files)
    {
        WriteAll(files);
        // ThrowsAny also accepts any exception derived from SystemException.
        Assert.ThrowsAny<SystemException>(() => LegacyInstallDetector.Scan(Tmp.Root));
    }

    [Fact]
    public void Legacy_folder_is_scanned()
    {
        // Only the recognised .json names directly in v1 count. notes.txt and sub/other.json do
        // not. The exe sits one level up, so the result is configuration only.
        WriteAll("""old/v1/tcp_config.json|old/v1/config.json={"Port":"COM3"}|old/v1/modes.json|old/v1/notes.txt|old/v1/sub/other.json={"screen":1}|old/BallMachine.WinForms.exe""");
        // The link to v1 must not give a second module, only a warning naming it.
        Directory.CreateSymbolicLink(Tmp.Sub("old", "linked"), Tmp.Sub("old", "v1"));
        var scan = LegacyFolderScanner.Scan(Tmp.Root, "ballmachine");
        var module = Assert.Single(scan.Modules);
        Assert.Equal((Tmp.Sub("old", "v1"), Tmp.Sub("old", "BallMachine.WinForms.exe"), true), (module.ConfigurationDirectory, module.Executable, module.ConfigurationOnly));
        // The discovered files come back sorted by name.
        Assert.Equal(new[] { "config.json", "modes.json", "tcp_config.json" }, module.DiscoveredFiles.Select(Path.GetFileName));
        Assert.Contains(scan.Warnings, w => w.Contains("linked"));
    }

    [Theory]
    [InlineData("ballmachine", "a/tcp_config.json|b/tcp_config.json")]                                   // two configurations
    [InlineData("balltracker", "a/balltracker_config.json|a/balltracker.db")]                            // database without licence
    [InlineData("cyvivel", "Game_Data/config.json={\"screen\":1}|a/activation.dat|b/machine_identity.json")]
    [InlineData("evrenix", "config.json")]
    public void Unclear_legacy_folder_is_refused(string id, string files)
    {
        WriteAll(files);
        Assert.ThrowsAny<SystemException>(() => LegacyFolderScanner.Scan(Tmp.Root, id));
    }

    [Fact]
    public async Task Legacy_watchdog_configuration_is_read()
    {
        IConfigurationService service = new LegacyWatchdogConfigurationService();
        // Keys in any case are read. An entry with a null ExePath gives empty ids and a null path.
        var path = Tmp.Write("""{"apps":[{"appid":"App_1","FRIENDLYNAME":"Tracker","ExePath":"C:\\T\\BallTracker.exe"},{"ExePath":null}],"autoStartWithWindows":true}""", "watchdog_config.json");
        var config = (await service.ReadLegacyConfigAsync(path))!;
        // A flag absent from the file reads as false.
        Assert.Equal((true, false), (config.AutoStartWithWindows, config.DelayedStartAfterBoot));
        Assert.Equal(new[] { ("App_1", "Tracker", (string?)"C:\\T\\BallTracker.exe"), ("", "", null) }, config.Apps.Select(a => (a.AppId, a.FriendlyName, (string?)a.ExePath)));
        // A missing file gives null, not an exception.
        Assert.Null(await service.ReadLegacyConfigAsync(Tmp.Sub("missing.json")));
    }

    [Fact]
    public void CyviVel_edition_is_detected()
    {
        var exe = Tmp.Write("", "Game", "CyviVelSmart.exe");
        Tmp.Write("""{"moduleId":"cyvivel","variant":"smart"}""", "Game", "module.manifest.json");
        var source = new LegacyModuleSource("cyvivel", exe, Tmp.Sub("Game"));
        Assert.Equal("smart", CyviVelEditions.Detect(source));
        // Without an executable, the manifest beside it is not used.
        Assert.Null(CyviVelEditions.Detect(source with { Executable = "" }));
    }

    [Theory]
    [InlineData("""{"moduleId":"ballmachine","variant":"smart"}""", null, "smart")]   // not a CyviVel release
    [InlineData("""{"moduleId":"cyvivel","variant":"smart"}""", null, "pro")]         // cross-edition
    [InlineData(null, null, "smart")]                                                  // unidentified, not confirmed
    [InlineData(null, null, "pro")]                                                    // accepted for pro
    [InlineData(null, "smart", "smart")]                                               // accepted once confirmed
    public void CyviVel_source_must_match_target_edition(string? manifest, string? confirmed, string target)
    {
        var exe = Tmp.Write("", "Game", "Court.exe");
        if (manifest != null) Tmp.Write(manifest, "Game", "module.manifest.json");
        var release = new ManagedRelease("cyvivel", "1.0.0", Tmp.Root, exe, 1, 1, 1, new(), new()) { Variant = target };
        var check = () => CyviVelEditions.ValidateSource(new LegacyModuleSource("cyvivel", exe, Tmp.Sub("Game")) { ConfirmedVariant = confirmed }, release);
        // Only a confirmed variant equal to the target passes, or no manifest when the target is
        // pro.
        if (confirmed == target || (manifest, target) == (null, "pro")) check();
        else Assert.Throws<InvalidDataException>(check);
    }
}
