/*
 * Holds one row of the product update list, with display text derived from the optional package.
 * Status is the only value that changes after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvreNix.Updates;

namespace EvreNix.Wpf.ViewModels;
public sealed partial class ProductModuleViewModel(string id, string name, ProductPackage? package, string current, string status, bool canInstall) : ObservableObject
{
    public string ModuleId { get; } = id;
    public string Name { get; } = name;
    public ProductPackage? Package { get; } = package;
    public string Current { get; } = current;
    public string Target => Package?.Version ?? "暂未发布";
    public string Notes => Package?.ReleaseNotes ?? "此型号暂未提供经过验证的发行包。";
    /// <summary>
    /// Shows the size in mebibytes to one decimal place: 5242880 bytes gives "5.0 MB". With no
    /// package the size is empty.
    /// </summary>
    public string Size => Package is null ? "" : $"{Package.SizeBytes / 1024.0 / 1024.0:F1} MB";
    public bool CanInstall { get; } = canInstall;
    /// <summary>
    /// The toolkit generates an observable Status property from this field.
    /// </summary>
    [ObservableProperty] private string _status = status;
}
