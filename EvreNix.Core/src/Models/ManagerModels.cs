/*
 * Immutable records for the manager: a state snapshot with start, stop, restart and edit flags,
 * settings and per-module states, plus labelled configuration file paths and the request and
 * result of installing a module from a local zip.
 */
namespace EvreNix.Core.Models;

public sealed record ManagerState(
    RuntimeMode Mode,
    bool Running,
    bool CanStart,
    bool CanStop,
    bool CanRestart,
    bool CanEdit,
    string Runtime,
    string Maintenance,
    string UnityState,
    string SleepStep,
    bool HardwareBusy,
    string DataDirectory,
    ManagerSettings Settings,
    IReadOnlyList<ModuleState> Modules);

public sealed record ConfigurationFile(string Label, string Path);

public sealed record LocalInstallRequest(string ModuleId, string ZipPath, string EntryPoint);

public sealed record LocalInstallResult(
    string InstallDirectory,
    IReadOnlyList<string> Executables);
