/*
 * Runs a localization self-test against the live main window. For each language pack, in the
 * expected order, it checks key completeness, preference persistence and sample translations. It
 * then visits every page, saves a screenshot, and renders two dialogs off screen to check their
 * dark theme. Each check goes through Require, which throws on the first failure, so result.json
 * is written only when all checks passed.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using EvreNix.Core.Models;
using EvreNix.Core.Workspace;
using EvreNix.Wpf.Localization;
using EvreNix.Wpf.ViewModels;
using EvreNix.Wpf.Views;

namespace EvreNix.Wpf.Services;

internal static class LanguageValidation
{
    internal static async Task RunAsync(Window window, MainViewModel model, string output)
    {
        var service = LanguageService.Current;
        var previous = service.SelectedLanguage;
        var pageBefore = model.SelectedPage;
        var channelBefore = model.SelectedChannel;
        var stateBefore = model.State.Settings;
        var cultureBefore = System.Globalization.CultureInfo.CurrentCulture.Name;
        // The first pack's key set is the reference that every other pack must match exactly.
        var keys = service.Languages.First().Strings.Keys.ToHashSet();
        var codes = new[] { "zh-CN", "zh-TW", "en", "fr", "ja", "es" };
        Require(service.Languages.Select(p => p.Code).SequenceEqual(codes), "Language list/order mismatch.");
        var preference = Path.Combine(output, "preference-test.json");
        Directory.CreateDirectory(output);
        try
        {
            foreach (var pack in service.Languages)
            {
                // A pack may have no missing or extra keys and no blank translations.
                Require(pack.Strings.Keys.ToHashSet().SetEquals(keys) && pack.Strings.Values.All(v => !string.IsNullOrWhiteSpace(v)), $"Incomplete pack: {pack.Code}");
                service.SelectedLanguage = pack;
                // Persistence is tested through separate service instances on a test file in
                // output: one instance writes the choice, and a fresh one must read it back.
                var persisted = new LanguageService(preference);
                persisted.SelectedLanguage = persisted.Languages.Single(p => p.Code == pack.Code);
                Require(new LanguageService(preference).SelectedLanguage.Code == pack.Code, $"Preference did not persist: {pack.Code}");
                Require(service.Translate("未安装") == pack.Strings["未安装"], "Status localization failed.");
                // The source text holds a concrete version, so Translate must match it to the
                // template key and put 9.2 in place of {0} in the pack's wording.
                Require(service.Translate("需要 EvreNix 9.2 或更高版本") == pack.Strings["需要 EvreNix {0} 或更高版本"].Replace("{0}", "9.2"), "Template localization failed.");
                Require(service.Translate(@"D:\客户资料\配置.json") == @"D:\客户资料\配置.json", "Path changed.");
                foreach (var page in new[] { "Overview", "Modules", "Hardware", "Updates", "Logs", "Settings" })
                {
                    model.NavigateCommand.Execute(page);
                    // Frame navigation completes asynchronously. The short delay lets the new page
                    // load before layout and the text search.
                    await Task.Delay(60);
                    window.UpdateLayout();
                    Require(Descendants<TextBlock>(window).Any(t => t.Text == service.Translate(page)), $"Page label did not update: {pack.Code}/{page}");
                    if (page == "Hardware")
                    {
                        Require(Descendants<TextBlock>(window).Any(t => t.Text == service.Translate("Unity 状态：" + model.State.UnityState)), $"Formatted status label did not update: {pack.Code}");
                    }
                    if (page == "Settings")
                    {
                        // Single also demands that exactly one combo box on the page is bound to
                        // the language list.
                        var picker = Descendants<ComboBox>(window).Single(c => c.ItemsSource == service.Languages);
                        Require(picker.SelectedItem == pack, "Language picker selection mismatch.");
                    }
                    var visual = (FrameworkElement)window.Content;
                    // Captures the window content at its laid-out size and 96 DPI. Six languages
                    // times six pages gives the 36 screenshots reported in result.json.
                    var bitmap = new RenderTargetBitmap((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(visual);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    var image = Path.Combine(output, pack.Code);
                    Directory.CreateDirectory(image);
                    using (var file = File.Create(Path.Combine(image, page + ".png"))) encoder.Save(file);
                }
                // A header line plus 100 generated parameter lines gives the migration preview
                // long content to lay out.
                CheckDialog(new ParameterMigrationPreviewWindow("CyviVel · D:\\客户资料\\StreamingAssets\n/port = 5005\n/camera/y = 1.7\n" + string.Join("\n", Enumerable.Range(1, 100).Select(i => $"/parameter/{i} = {i}"))), Path.Combine(output, pack.Code, "MigrationPreview.png"));
                CheckDialog(new ConfigurationRecoveryWindow(new TalrafenWorkspace(Path.Combine(App.FindProjectRoot(), "runtime", "fixtures", "dialog-preview", "Talrafen Ai")), "配置尚未创建。"), Path.Combine(output, pack.Code, "ConfigurationRecovery.png"));
            }
            // Language switching must leave the channel, the settings and the data culture as they
            // were captured before the loop.
            Require(model.SelectedChannel == channelBefore && model.State.Settings == stateBefore, "Language switching changed application settings.");
            Require(System.Globalization.CultureInfo.CurrentCulture.Name == cultureBefore, "Language switching changed data culture.");
            // A code that no pack has, and then unparsable JSON, must both make a fresh service
            // fall back to zh-CN.
            File.WriteAllText(preference, "\"removed-language\"");
            Require(new LanguageService(preference).SelectedLanguage.Code == "zh-CN", "Removed language fallback failed.");
            File.WriteAllText(preference, "invalid json");
            Require(new LanguageService(preference).SelectedLanguage.Code == "zh-CN", "Corrupt preference fallback failed.");
            await File.WriteAllTextAsync(Path.Combine(output, "result.json"), JsonSerializer.Serialize(new { success = true, codes, screenshots = 36, keys = keys.Count, pageLabels = true, preferencePersisted = true, pathsPreserved = true, LanguageSwitchingPreservedSettings = true, dataCulturePreserved = true, dialogs = true, rejectionCases = true }));
        }
        finally
        {
            // Restores the shared service's language and the previous page even when a check
            // threw.
            service.SelectedLanguage = previous;
            model.NavigateCommand.Execute(pageBefore);
        }
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private static void CheckDialog(Window dialog, string output)
    {
        // The dialog opens without taking focus and far off screen, so the check does not disturb
        // the visible window.
        dialog.ShowActivated = false;
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        dialog.Left = -10000;
        try
        {
            // Show, unlike ShowDialog, returns at once so this method keeps running. UpdateLayout
            // then gives the content real sizes to test and render.
            dialog.Show();
            dialog.UpdateLayout();
            // Dark theme means a solid background whose red, green and blue are each below 80.
            // Text needs a solid brush with red above 120.
            Require(dialog.Background is System.Windows.Media.SolidColorBrush background && background.Color.R < 80 && background.Color.G < 80 && background.Color.B < 80, "Dialog background must match the dark theme.");
            Require(Descendants<TextBlock>(dialog).All(text => text.Foreground is System.Windows.Media.SolidColorBrush foreground && foreground.Color.R > 120), "Dialog text contrast is too low.");
            // Compares each button's style with the same ActionButtonStyle resource key that
            // DialogAppearance assigns.
            Require(Descendants<Button>(dialog).All(button => button.Style == dialog.FindResource("ActionButtonStyle")), "Dialog buttons must use the visible action style.");
            var visual = (FrameworkElement)dialog.Content;
            var bitmap = new RenderTargetBitmap((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            var drawing = new System.Windows.Media.DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                var bounds = new Rect(0, 0, visual.ActualWidth, visual.ActualHeight);
                // The window's Background is not part of its content, so it is painted first and
                // the content is drawn over it through a VisualBrush.
                context.DrawRectangle(dialog.Background, null, bounds);
                context.DrawRectangle(new System.Windows.Media.VisualBrush(visual) { Stretch = System.Windows.Media.Stretch.Fill }, null, bounds);
            }
            bitmap.Render(drawing);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(output);
            encoder.Save(file);
        }
        finally
        {
            // Closing in finally keeps a failed check from leaving a hidden window open.
            dialog.Close();
        }
    }

    /// <summary>
    /// Walks the visual tree depth first and lazily, yielding matches below the parent but not the
    /// parent itself. Elements not yet in the visual tree are not found.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typed) yield return typed;
            foreach (var nested in Descendants<T>(child)) yield return nested;
        }
    }
}
