/*
 * Supplies the Visual C++ runtime DLLs shipped in a native-runtime folder next to the manager.
 * EnsureForRelease copies each listed DLL found there into the release's entry-point folder, as
 * long as that folder lies within the release directory, and never overwrites an existing file.
 * Configure puts the manager's own native-runtime folder at the front of this process's PATH.
 */
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

public static class NativeRuntimeBootstrap
{
    private static readonly string[] RuntimeFiles =
    [
        "concrt140.dll", "msvcp140.dll", "msvcp140_1.dll", "msvcp140_2.dll",
        "msvcp140_atomic_wait.dll", "msvcp140_codecvt_ids.dll", "vccorlib140.dll",
        "vcruntime140.dll", "vcruntime140_1.dll", "vcruntime140_threads.dll"
    ];

    public static void EnsureForRelease(ManagedRelease release, string? managerDirectory = null)
    {
        var source = Path.Combine(managerDirectory ?? AppContext.BaseDirectory, "native-runtime");
        // Without a native-runtime folder, nothing is copied.
        if (!Directory.Exists(source)) return;
        var target = Path.GetDirectoryName(release.EntryPoint)!;
        if (!TalrafenWorkspace.Within(target, release.Directory)) throw new InvalidOperationException("运行库目标超出程序版本目录。");
        foreach (var name in RuntimeFiles)
        {
            var from = Path.Combine(source, name);
            var to = Path.Combine(target, name);
            if (!File.Exists(from)) continue;
            LegacyInstallDetector.CheckPath(from);
            LegacyInstallDetector.CheckPath(to);
            // Existing files are kept, so a DLL the release already has is never replaced.
            if (!File.Exists(to)) File.Copy(from, to, false);
        }
    }

    public static void Configure(string baseDirectory)
    {
        var directory = Path.GetFullPath(Path.Combine(baseDirectory, "native-runtime"));
        // msvcp140.dll serves as the marker that the folder holds the runtime.
        if (!File.Exists(Path.Combine(directory, "msvcp140.dll"))) return;
        var current = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Entries are compared ignoring trailing slashes and case, so repeated calls add the
        // folder only once.
        if (current.Split(Path.PathSeparator).Any(p => p.TrimEnd('\\', '/').Equals(directory, StringComparison.OrdinalIgnoreCase))) return;
        Environment.SetEnvironmentVariable("PATH", directory + Path.PathSeparator + current, EnvironmentVariableTarget.Process);
    }
}

/// <summary>
/// The message key is passed through as the exception message.
/// </summary>
public sealed class PcPairingException(string messageKey) : Exception(messageKey);
