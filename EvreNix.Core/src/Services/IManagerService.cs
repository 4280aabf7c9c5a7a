/*
 * Contract a host uses to drive its modules and a projector: start, stop and restart work, launch
 * and close single modules, handle settings and configuration, and read logs and state.
 */
namespace EvreNix.Core.Services;

using EvreNix.Core.Models;

public interface IManagerService : IDisposable
{
    ManagerState GetState();
    IReadOnlyList<string> GetLogs();
    Task StartAsync();
    Task StopAsync();
    Task RestartAsync();
    Task StartModuleAsync(string moduleId);
    Task CloseModuleAsync(string moduleId);
    void SetExecutable(string moduleId, string path);
    void SaveSettings(ManagerSettings settings);
    void ImportConfiguration(string path);
    IReadOnlyList<ConfigurationFile> GetConfigurationFiles(string moduleId);
    void OpenConfigurationEditor(string moduleId, IntPtr owner);
    void OpenParameterSync(IntPtr owner);
    void BackupModuleConfiguration(string moduleId);
    IReadOnlyList<string> GetPorts();
    Task ProbeProjectorAsync();
    Task SetProjectorPowerAsync(bool on);

    /// <summary>
    /// The default body does nothing, so implementers need not track a calibrator process.
    /// </summary>
    void SetCalibratorProcess(int? processId) { }
}
