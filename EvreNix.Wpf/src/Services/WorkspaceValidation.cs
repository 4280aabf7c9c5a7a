/*
 * Seeds a fixture workspace, then drives the main view model through setup, package install,
 * config merge, activation, start, stop, editing in the configuration window and restart. Seed
 * must come first, since later checks expect its balltracker camera index 2 to survive the merge.
 * Require throws on any failed check, so result.json is written only when all pass; captured WPF
 * binding errors also fail the run, and each page is saved as a PNG.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using EvreNix.Core.Workspace;
using EvreNix.Wpf.ViewModels;
using EvreNix.Wpf.Views;

namespace EvreNix.Wpf.Services;

internal static class WorkspaceValidation
{
    internal static void Seed(TalrafenWorkspace workspace, string fixtures)
    {
        var configStore = new ConfigurationStore(workspace);
        var apps = new JsonArray();
        string[] modules = ["tracker", "machine", "unity"];
        // Uses the first three TalrafenWorkspace.Modules entries, pairing each with a fixture
        // executable folder by index.
        for (var i = 0; i < modules.Length; i++)
            apps.Add(new JsonObject { ["AppId"] = $"App_{i + 1}", ["FriendlyName"] = TalrafenWorkspace.Modules[i].DirectoryName,
                ["ExePath"] = Path.Combine(fixtures, modules[i], "EvreNix.TestApp.exe") });
        // Configs are written only when absent, so reseeding leaves existing content alone.
        if (configStore.Read("evrenix") is null)
            configStore.Save("evrenix", new JsonObject { ["Apps"] = apps, ["Projector"] = new JsonObject { ["Enabled"] = false } }, 0, 1);
        if (configStore.Read("balltracker") is null)
            configStore.Save("balltracker", StrictJson.Object("{\"camera\":{\"index\":2},\"siteOnly\":\"keep\"}"), 0, 1);
    }

    internal static async Task RunAsync(Window window, MainViewModel vm, TalrafenWorkspace workspace, string fixtures, string output)
    {
        Directory.CreateDirectory(output);
        using var messages = new StringWriter();
        using var listener = new System.Diagnostics.TextWriterTraceListener(messages);
        // Only binding errors are traced, so any text reaching the listener fails the final check.
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level = System.Diagnostics.SourceLevels.Error;
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Add(listener);
        var store = new ConfigurationStore(workspace);
        var checks = new List<string>();
        try
        {
            var managerBefore = File.ReadAllText(workspace.ConfigPath("evrenix"));
            vm.InstallParentDirectory = Path.GetDirectoryName(workspace.Root)!;
            await vm.InitializeWorkspaceCommand.ExecuteAsync(null);
            Require(!vm.IsError, vm.StatusMessage);
            // Seed already wrote the manager config, so setup must leave its text identical.
            Require(managerBefore == File.ReadAllText(workspace.ConfigPath("evrenix")), "Repeated setup overwrote manager config");
            checks.Add("WPF setup creates all directories and preserves existing manager config");

            vm.SelectedUpgradeModule = vm.Modules.First();
            vm.ZipPath = Path.Combine(fixtures, "packages", "TestApp-Contract.zip");
            var configBefore = File.ReadAllText(workspace.ConfigPath("balltracker"));
            await vm.ExtractPackageCommand.ExecuteAsync(null);
            Require(!vm.IsError, vm.StatusMessage);
            Require(configBefore == File.ReadAllText(workspace.ConfigPath("balltracker")), "Installation modified site config");
            // Activation has to stay disabled until the package configuration is merged.
            Require(!vm.ActivatePackageCommand.CanExecute(null), "Activation allowed before config preparation");
            await vm.MergePackageConfigurationCommand.ExecuteAsync(null);
            Require(!vm.IsError, vm.StatusMessage);
            Require(store.Read("balltracker")!.Content["camera"]!["index"]!.GetValue<int>() == 2, "Site value lost");
            // fps was absent from the seeded config, so 60 must come from the merge.
            Require(store.Read("balltracker")!.Content["camera"]!["fps"]!.GetValue<int>() == 60, "New field missing");
            await vm.ActivatePackageCommand.ExecuteAsync(null);
            Require(!vm.IsError, vm.StatusMessage);
            checks.Add("Contract package installs inertly, merges missing settings and explicitly activates");

            await vm.StartCommand.ExecuteAsync(null);
            Require(!vm.IsError, vm.StatusMessage);
            // Polls for up to 25 s until every module reports a PID and a Running status.
            await Until(() => vm.State.Modules.All(m => m.Pid is not null && m.Status.Contains("Running")), TimeSpan.FromSeconds(25));
            var probePath = workspace.PathFor("data", "BallTracker", "fixture-context.json");
            {
                var probe = StrictJson.Object(File.ReadAllText(probePath));
                // The fixture writes the camera index and config mode it loaded into this probe
                // file.
                Require(probe["CameraIndex"]!.GetValue<int>() == 2 && probe["ConfigMode"]!.GetValue<string>() == "managed", "Fixture did not load central config");
            }
            checks.Add("Actual fixture process received root/module context and read retained central settings");

            await vm.StopCommand.ExecuteAsync(null);
            Require(!vm.IsError, vm.StatusMessage);
            // Waits up to 10 s for all PIDs to clear.
            await Until(() => vm.State.Modules.All(m => m.Pid is null), TimeSpan.FromSeconds(10));
            var snapshot = store.Read("balltracker")!;
            var release = ManagedRelease.Active(workspace, "balltracker");
            var editedContent = (JsonObject)snapshot.Content.DeepClone();
            editedContent["camera"]!["index"] = 3;
            // The save callback passes the snapshot's revision and schema version, so it saves
            // against the revision read before editing.
            var editor = new ConfigurationWindow("Validation", editedContent.ToJsonString(), json => store.Save("balltracker", StrictJson.Object(json), snapshot.Revision, snapshot.SchemaVersion, release.Schema))
            { Owner = window, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -10000 };
            // After loading, SaveButton's Click is raised through the dispatcher, so the dialog's
            // own save handler runs without user input.
            editor.Loaded += (_, _) => editor.Dispatcher.BeginInvoke(() =>
                ((System.Windows.Controls.Button)editor.FindName("SaveButton")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)));
            // ShowDialog blocks until the editor closes.
            editor.ShowDialog();
            Require(store.Read("balltracker")!.Content["camera"]!["index"]!.GetValue<int>() == 3, "WPF editor failed to save");
            // The first run's probe is removed, so only a probe the restarted fixture writes is read.
            File.Delete(probePath);
            await vm.StartCommand.ExecuteAsync(null);
            Require(!vm.IsError, vm.StatusMessage);
            // The extra File.Exists wait ensures the probe comes from the restarted process.
            await Until(() => vm.State.Modules.All(m => m.Pid is not null && m.Status.Contains("Running")) && File.Exists(probePath), TimeSpan.FromSeconds(25));
            {
                var probe = StrictJson.Object(File.ReadAllText(probePath));
                Require(probe["CameraIndex"]!.GetValue<int>() == 3, "Restart did not apply changed setting");
            }
            checks.Add("Actual WPF config editor saves with revision checks; restart applies new value");

            foreach (var page in new[] { "Overview", "Modules", "Hardware", "Updates", "Logs", "Settings" })
            {
                vm.NavigateCommand.Execute(page);
                // A short delay and UpdateLayout let the page render before capture.
                await Task.Delay(150);
                window.UpdateLayout();
                var root = (FrameworkElement)window.Content!;
                // Renders the window content at its actual size and 96 DPI into a PNG named after
                // the page.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(root);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using var stream = File.Create(Path.Combine(output, page + ".png"));
                encoder.Save(stream);
            }
            await vm.StopCommand.ExecuteAsync(null);
            Require(!vm.IsError, vm.StatusMessage);
            listener.Flush();
            // The error log is written before the check, so it is kept when the run fails.
            File.WriteAllText(Path.Combine(output, "binding-errors.txt"), messages.ToString());
            Require(messages.ToString().Length == 0, "WPF binding errors");
            File.WriteAllText(Path.Combine(output, "result.json"), System.Text.Json.JsonSerializer.Serialize(new { ok = true, workspace = workspace.Root, checks, exitCode = 0 }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // Stops running modules even after a failed check, then detaches the listener before
            // the using declaration disposes it.
            if (vm.State.CanStop)
                await vm.StopCommand.ExecuteAsync(null);
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Remove(listener);
        }
    }

    private static void Require(bool success, string message)
    {
        // Failures surface as InvalidOperationException carrying the check's message.
        if (!success) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Polls every 200 ms; the condition is checked before the timeout, so one that is already true
    /// returns at once.
    /// </summary>
    private static async Task Until(Func<bool> condition, TimeSpan timeout)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > timeout) throw new TimeoutException("Workspace fixture verification timed out");
            await Task.Delay(200);
        }
    }
}
