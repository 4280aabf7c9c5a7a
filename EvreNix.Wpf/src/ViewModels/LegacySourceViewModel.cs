/*
 * Holds one module's old-folder selection: the directory the user enters or browses to, a summary
 * text, and the importable files a search found. Changing Directory drops any earlier result, and
 * SetResult or SetError then fill or clear the state from a LegacyInstallation or an error
 * message.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using EvreNix.Core.Workspace;

namespace EvreNix.Wpf.ViewModels;

public partial class LegacySourceViewModel : ObservableObject
{
    public LegacySourceViewModel(string moduleId, string name)
    {
        ModuleId = moduleId;
        Name = name;
        Directory = "";
        Summary = "未选择旧资料夹";
    }

    public string ModuleId { get; }
    public string Name { get; }

    [ObservableProperty]
    private string _directory;

    [ObservableProperty]
    private string _summary;

    public ObservableCollection<string> Files { get; } = [];
    internal LegacyInstallation? Installation { get; private set; }

    /// <summary>
    /// This runs on every Directory change, including the constructor's first assignment, so a
    /// stale Installation never outlives a path edit.
    /// </summary>
    partial void OnDirectoryChanged(string value)
    {
        Installation = null;
        Files.Clear();
        Summary = string.IsNullOrWhiteSpace(value) ? "未选择旧资料夹" : "路径已变更，请点击搜索；浏览选取后会自动搜索。";
    }

    internal void SetResult(LegacyInstallation result)
    {
        Installation = result;
        Files.Clear();
        // Single() throws unless the result holds exactly one module. A null DiscoveredFiles gives
        // an empty list, and each file is shown relative to the chosen directory.
        foreach (var file in result.Modules.Single().DiscoveredFiles ?? [])
        {
            Files.Add(Path.GetRelativePath(result.Directory, file));
        }

        // GetRelativePath returns "." when the configuration sits in the chosen folder itself, and
        // the summary swaps that for a fixed label. Warnings follow, one per line.
        var config = Path.GetRelativePath(result.Directory,
            result.Modules.Single().ConfigurationDirectory);
        Summary = $"已找到 {Files.Count} 个可导入文件 · " +
            (config == "." ? "当前资料夹" : config) +
            (result.Warnings.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, result.Warnings));
    }

    internal void SetError(string error)
    {
        Installation = null;
        Files.Clear();
        Summary = error;
    }
}
