/*
 * Defines the desktop dialogs a view model uses. PickLegacyFolder falls back to PickFolder,
 * migration review defaults to UseImported, and Confirm defaults to true.
 */
using System;

namespace EvreNix.Wpf.Services;

public interface IDesktopDialogs
{
    IntPtr Owner { get; }
    string? PickExecutable();
    string? PickConfiguration();
    string? PickZip();
    string? PickFolder();
    string? PickLegacyFolder() => PickFolder();
    ParameterMigrationChoice ReviewParameterMigration(string summary) => ParameterMigrationChoice.UseImported;
    void EditJson(string title, string json, Action<string> save);
    void OpenFolder(string path);
    bool Confirm(string message) => true;
}
