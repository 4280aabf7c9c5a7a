/*
 * Implements the app's dialog service with WPF and Win32 dialogs owned by the current main window,
 * so they stay in front of it. File and folder pickers return the chosen path, or null when
 * cancelled. Picker titles and confirmation text pass through the current language before display.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using EvreNix.Wpf.Localization;
using EvreNix.Wpf.Views;

namespace EvreNix.Wpf.Services;

public sealed class DesktopDialogs : IDesktopDialogs
{
    public ParameterMigrationChoice ReviewParameterMigration(string summary)
    {
        var dialog = new ParameterMigrationPreviewWindow(summary)
        {
            Owner = Application.Current.MainWindow
        };
        // ShowDialog blocks until the window closes, so Choice is read only after the user has
        // finished with it.
        dialog.ShowDialog();
        return dialog.Choice;
    }

    /// <summary>
    /// Native handle of the main window for callers that need a raw owner; 0 when no main window
    /// exists.
    /// </summary>
    public nint Owner => Application.Current.MainWindow is { } window ? new WindowInteropHelper(window).Handle : 0;

    public string? PickExecutable() => Pick("选择应用程序", "Application|*.exe");
    public string? PickConfiguration() => Pick("导入配置副本（不会修改原文件）", "JSON|*.json");
    public string? PickZip() => Pick("选择本地升级包", "ZIP package|*.zip");

    public string? PickFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = LanguageService.Current.Translate("选择安装父目录（将在其下建立 Talrafen Ai）")
        };
        // ShowDialog returns a nullable bool, so anything but true, including cancel, yields null.
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FolderName : null;
    }

    public string? PickLegacyFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = LanguageService.Current.Translate("选择该应用的旧配置资料夹（可含子目录，不要求有 EXE）")
        };
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FolderName : null;
    }

    public void EditJson(string title, string json, Action<string> save) =>
        new ConfigurationWindow(title, json, save) { Owner = Application.Current.MainWindow }.ShowDialog();

    public bool Confirm(string message) =>
        MessageBox.Show(Application.Current.MainWindow, LanguageService.Current.Translate(message), "EvreNix_OTA", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private static string? Pick(string title, string filter)
    {
        // CheckFileExists makes the dialog refuse a typed name that does not exist, so a returned
        // path named an existing file.
        var dialog = new OpenFileDialog
        {
            Title = LanguageService.Current.Translate(title),
            Filter = filter,
            CheckFileExists = true
        };
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// UseShellExecute hands the path to the shell, which opens a folder in its default viewer
    /// instead of starting it as a program.
    /// </summary>
    public void OpenFolder(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
