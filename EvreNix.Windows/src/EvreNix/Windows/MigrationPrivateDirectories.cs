/*
 * Creates a directory that only the current Windows account can use. Inheritance from the parent
 * is cut off and inherited rules are dropped, leaving one full-control rule for the current user
 * that flows to subfolders and files.
 */
using System.Security.AccessControl;
using System.Security.Principal;
namespace EvreNix.Windows;
internal static class MigrationPrivateDirectories
{
    internal static void Create(string path)
    {
        // An existing directory is returned as is and keeps its current permissions.
        if (Directory.Exists(path)) return;
        Directory.CreateDirectory(path);
        var user = WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("无法识别迁移账户。");
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(path).SetAccessControl(security);
    }
}
