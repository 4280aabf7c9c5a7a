/*
 * Locates the repository root by walking up from this source file to the solution file. It builds
 * WindowsManagerService instances in isolated mode over the fixtures folder, each with its own new
 * data directory under a scratch folder for this fixture instance. Every manager it creates is
 * recorded, ended in Dispose, and then the scratch folder is deleted. Static helpers read one
 * module's state or the saved configuration JSON, tell whether a process has exited, and poll a
 * condition until a timeout.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using EvreNix.Core.Models;
using EvreNix.Windows;

namespace EvreNix.Tests.Manager;

/// <summary>
/// Finds the stand-in module where its build placed it for the program's own checks,
/// runtime/fixtures/{tracker,machine,unity}/EvreNix.TestApp.exe and runtime/fixtures/packages/TestApp-Contract.zip,
/// and creates isolated managers that are disposed, with their fixture processes, at the end.
/// </summary>
public sealed class ManagerFixture : IDisposable
{
    public const string ProtectedSource = @"D:\Project\Watchdog\EvreNix";
    private readonly List<IDisposable> _owned = [];

    public ManagerFixture()
    {
        Root = Locate();
        // The GUID makes the scratch folder unique to each fixture instance, so separate fixtures
        // do not share data directories.
        Scratch = Path.Combine(Fixtures, "manager-tests", Guid.NewGuid().ToString("N"));
    }

    public string Root { get; }
    public string Fixtures => Path.Combine(Root, "runtime", "fixtures");
    public string Scratch { get; }
    public string Exe(string module) => Path.Combine(Fixtures, module, "EvreNix.TestApp.exe");

    /// <summary>The stand-in's contract package: its files with a BallTracker manifest, defaults and schema.</summary>
    public static string Package => Path.Combine(Locate(), "runtime", "fixtures", "packages", "TestApp-Contract.zip");

    public string NewDirectory() => Directory.CreateDirectory(Path.Combine(Scratch, Guid.NewGuid().ToString("N"))).FullName;

    public WindowsManagerService Manager(string? data = null, bool autostart = false, string? talrafenRoot = null)
    {
        var manager = new WindowsManagerService(RuntimeMode.Isolated, data ?? NewDirectory(), Fixtures, ProtectedSource, autostart, talrafenRoot, null);
        // Recorded so that Dispose ends the manager and its fixture processes; the lock guards the
        // list against concurrent Add calls.
        lock (_owned) _owned.Add(manager);
        return manager;
    }

    public WindowsManagerService Configured(string? data = null, bool autostart = false)
    {
        var manager = Manager(data, autostart);
        // Assigns App_1, App_2 and App_3 to the tracker, machine and unity fixture builds, in that
        // order.
        foreach (var (id, module) in new[] { ("App_1", "tracker"), ("App_2", "machine"), ("App_3", "unity") }) manager.SetExecutable(id, Exe(module));
        return manager;
    }

    public static ModuleState Module(WindowsManagerService manager, string id) => manager.GetState().Modules.Single(m => m.Id == id);

    public static JsonNode Saved(string data) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, "watchdog_config.json")))!;

    public static bool Exited(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that id, and that case
        // counts as exited.
        try { using var process = Process.GetProcessById(pid); return process.HasExited; }
        catch (ArgumentException) { return true; }
    }

    /// <summary>
    /// Polls every 100 ms; with the default of 10 s it throws TimeoutException after roughly 100
    /// checks.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("Condition not reached in " + seconds + " s.");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time, so the lookup starts from
    /// the source tree whatever the working directory is.
    /// </summary>
    private static string Locate([CallerFilePath] string file = "")
    {
        for (var directory = new DirectoryInfo(Path.GetDirectoryName(file)!); directory != null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "EvreNix.OTA.sln"))) return directory.FullName;
        throw new DirectoryNotFoundException("EvreNix.OTA.sln not found above " + file);
    }

    public void Dispose()
    {
        foreach (var item in _owned) item.Dispose();
        // An IOException during cleanup, such as one caused by a file that is still held open, is
        // ignored.
        try { Directory.Delete(Scratch, true); } catch (IOException) { }
    }
}
