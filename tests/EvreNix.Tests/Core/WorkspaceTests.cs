/*
 * Checks TalrafenWorkspace against a temporary tree. Creating a workspace writes the root marker
 * file and the per-module folders. The constructor, Initialize, Check and PathFor refuse a root
 * inside or around the protected folder, parts that leave the root, symbolic links, and a
 * non-empty unrelated folder. The second test puts links inside a release folder and shows that
 * ManagedRelease.Load, LegacyInstallDetector.CheckPath and the workspace constructor each refuse
 * them.
 */
using Xunit;
using EvreNix.Core.Workspace;

namespace EvreNix.Tests.Core;

public class WorkspaceTests : TempTest
{
    [Fact]
    public void Workspace_is_created_and_checked()
    {
        var ws = Tmp.Workspace();
        Assert.True(File.Exists(Path.Combine(ws.Root, "talrafen-root.json")));
        Assert.True(Directory.Exists(ws.PathFor("BallTracker", "releases")) && Directory.Exists(ws.DataPath("App_3")));
        // ConfigPath takes the lower-case module id and maps it to the module's folder name, so
        // "balltracker" resolves under config/BallTracker.
        Assert.Equal(Path.Combine(ws.Root, "config", "BallTracker", "config.json"), ws.ConfigPath("balltracker"));
        new TalrafenWorkspace(ws.Root, Tmp.Sub("Protected")).Initialize();   // an existing workspace is adopted again
        // A root nested inside the protected folder is refused at construction; the next line
        // refuses a root that contains it.
        Assert.Throws<InvalidOperationException>(() => new TalrafenWorkspace(Tmp.Sub("Protected", "Sub"), Tmp.Sub("Protected")));
        Assert.Throws<InvalidOperationException>(() => new TalrafenWorkspace(Tmp.Root, Tmp.Sub("Protected", "EvreNix")));
        Assert.Throws<InvalidOperationException>(() => TalrafenWorkspace.Check(Tmp.Sub("Protected", "data", "pc-pairing.dat"), Tmp.Sub("Protected")));
        // A ".." part would leave the root, which PathFor reports as bad data rather than as an IO
        // error.
        Assert.Throws<InvalidDataException>(() => ws.PathFor("..", "outside"));
        Directory.CreateDirectory(Tmp.Sub("elsewhere"));
        Directory.CreateSymbolicLink(ws.PathFor("data", "linked"), Tmp.Sub("elsewhere"));
        // The link's target exists, yet PathFor refuses any path that runs through the link.
        Assert.Throws<IOException>(() => ws.PathFor("data", "linked", "file.json"));
        Tmp.Write("x", "Unrelated", "notes.txt");
        // Initialize accepts an empty folder or an existing workspace, but refuses a folder that
        // already holds other files.
        Assert.Throws<IOException>(() => new TalrafenWorkspace(Tmp.Sub("Unrelated")).Initialize());
    }

    [Fact]
    public void Links_are_refused_along_the_paths_the_parts_use()
    {
        var release = Release.WriteDir(Tmp.Sub("release"));
        File.Move(Path.Combine(release, "defaults.json"), Tmp.Sub("defaults.json"));
        // The defaults file is moved out and replaced by a link to it, so the release looks
        // complete but one entry is a link.
        File.CreateSymbolicLink(Path.Combine(release, "defaults.json"), Tmp.Sub("defaults.json"));
        Assert.Throws<InvalidDataException>(() => ManagedRelease.Load(release, "ballmachine"));
        Directory.CreateSymbolicLink(Tmp.Sub("link"), release);
        Assert.Throws<IOException>(() => LegacyInstallDetector.CheckPath(Tmp.Sub("link", "module.manifest.json")));
        Assert.Throws<IOException>(() => new TalrafenWorkspace(Tmp.Sub("link", "Talrafen")));
    }
}
