using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

public sealed class WindowsManagerService
{
    /// <summary>
    /// Refuses a data path that is, lies inside or contains the protected source, or passes through a link.
    /// </summary>
    public static void ValidateDataDirectory(string path, string protectedDirectory) => TalrafenWorkspace.Check(path, protectedDirectory);
}
