/*
 * Builds a code-only recovery dialog in which the user picks a managed module, sees the state of
 * its configuration files, and runs one explicit recovery action on them. Refresh hashes the
 * selected configuration and metadata files into two captured locals, and every action hands those
 * hashes to ConfigurationStore.RecoverExplicit or ModeConfigurationRecovery.Recover. Choosing
 * BallMachine shows a checkbox that switches both the status and the actions to its modes.json
 * file. Any module other than evrenix needs an active ManagedRelease, whose defaults and schema
 * drive the rebuild. Success sets DialogResult to true; any failure only shows the exception
 * message in the status text.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using EvreNix.Core.Workspace;

namespace EvreNix.Wpf.Views;

public sealed class ConfigurationRecoveryWindow : Window
{
    /// <summary>
    /// A null moduleId preselects evrenix; the modes checkbox starts ticked only when moduleId is
    /// ballmachine and reason contains "modes" in any letter case.
    /// </summary>
    public ConfigurationRecoveryWindow(TalrafenWorkspace workspace, string reason, string? moduleId = null)
    {
        Services.DialogAppearance.Apply(this);
        Title = Localization.LanguageService.Current.Translate("EvreNix · 配置检查与恢复");
        // Caps the size at 900 by 650 while staying 40 and 48 pixels inside the work area; a 1366
        // by 728 work area gives 900 by 650, an 800 by 600 one gives 760 by 552.
        Width = Math.Min(900, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(650, SystemParameters.WorkArea.Height - 48);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(new TextBlock { Text = Localization.LanguageService.Current.Translate("配置需要检查，现场资料保持不变"), FontSize = 22, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = Localization.LanguageService.Current.Translate(reason), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        // Falls back to "evrenix" when no module id is given, which is also the only id that
        // needs no active release.
        var modules = new ComboBox { ItemsSource = TalrafenWorkspace.Modules, DisplayMemberPath = "DirectoryName", SelectedValuePath = "Id", SelectedValue = moduleId ?? "evrenix", MinHeight = 34 };
        modules.SetResourceReference(Control.BackgroundProperty, "CardRaisedBrush");
        modules.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        root.Children.Add(modules);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
        root.Children.Add(status);
        // Visibility follows the preselected module here and later follows the SelectionChanged
        // handler.
        var modes = new CheckBox
        {
            Content = Localization.LanguageService.Current.Translate("恢复 BallMachine 训练模式（不重置主参数）"),
            IsChecked = moduleId == "ballmachine" && reason.Contains("modes", StringComparison.OrdinalIgnoreCase),
            Visibility = modules.SelectedValue?.ToString() == "ballmachine" ? Visibility.Visible : Visibility.Collapsed,
            Margin = new Thickness(0, 8, 0, 8)
        };
        root.Children.Add(modes);
        // Written by Refresh and read by every action handler, so an action sends the hashes from
        // the most recent refresh; Refresh runs once before any button exists.
        string? configurationHash = null;
        string? metadataHash = null;
        void Refresh()
        {
            // A null or non-string selection falls back to evrenix, the same rule the button
            // handlers use.
            string id = modules.SelectedValue as string ?? "evrenix";
            try
            {
                if (id == "ballmachine" && modes.IsChecked == true)
                {
                    string modesPath = workspace.PathFor("config", "BallMachine", "modes.json");
                    string modesMeta = workspace.PathFor("config", "BallMachine", "modes.meta.json");
                    // An absent file is recorded as the text "missing" instead of a hash.
                    configurationHash = File.Exists(modesPath) ? MigrationTransaction.Hash(modesPath) : "missing";
                    metadataHash = File.Exists(modesMeta) ? MigrationTransaction.Hash(modesMeta) : "missing";
                    status.Text = Localization.LanguageService.Current.Translate(modesPath + "\n模式恢复通过应用专用接口执行，原文件先保留备份。");
                    // Returns early, so in modes recovery the ordinary configuration is neither
                    // hashed nor read and no revision is shown.
                    return;
                }
                string path = workspace.ConfigPath(id);
                string metaPath = workspace.MetaPath(id);
                configurationHash = File.Exists(path) ? MigrationTransaction.Hash(path) : "missing";
                metadataHash = File.Exists(metaPath) ? MigrationTransaction.Hash(metaPath) : "missing";
                // A null snapshot is shown as not yet created, otherwise its Revision is shown;
                // any exception from hashing or reading replaces the status text with its message.
                var snapshot = new ConfigurationStore(workspace).Read(id);
                status.Text = Localization.LanguageService.Current.Translate(path + "\n" + (snapshot == null ? "配置尚未创建。" : "校验通过，revision " + snapshot.Revision) + "\n所有恢复操作均先保留当前文件备份。");
            }
            catch (Exception ex) { status.Text = Localization.LanguageService.Current.Translate(ex.Message); }
        }
        // Hides and unticks the checkbox for any other module, so a hidden tick cannot route
        // actions into modes recovery; unticking raises Unchecked, which refreshes as well, so
        // Refresh may run twice.
        modules.SelectionChanged += (_, _) =>
        {
            modes.Visibility = modules.SelectedValue?.ToString() == "ballmachine" ? Visibility.Visible : Visibility.Collapsed;
            if (modes.Visibility != Visibility.Visible) modes.IsChecked = false;
            Refresh();
        };
        modes.Checked += (_, _) => Refresh();
        modes.Unchecked += (_, _) => Refresh();
        Refresh();
        var actions = new WrapPanel();
        root.Children.Add(actions);
        // Adds one action button; the three buttons share this click flow and differ only in the
        // ConfigurationRecovery value.
        void Button(string label, ConfigurationRecovery action)
        {
            var b = new Button { Content = label, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 4, 10, 4) };
            Services.DialogAppearance.Apply(b);
            actions.Children.Add(b);
            b.Click += (_, _) =>
            {
                try
                {
                    string id = modules.SelectedValue as string ?? "evrenix";
                    // evrenix needs no release; every other id must have an active release,
                    // otherwise the handler throws and nothing is recovered.
                    var release = id == "evrenix" ? null : ManagedRelease.Active(workspace, id);
                    if (id != "evrenix" && release == null) throw new InvalidOperationException("此应用没有可用的已激活版本，请先在 VM 安装目标版本，不能猜测其默认参数。");
                    if (id == "ballmachine" && modes.IsChecked == true)
                    {
                        // Defaults is refused for modes, so only KeepCurrent and RestoreBackup
                        // reach Recover, with the flag true for RestoreBackup alone.
                        if (action == ConfigurationRecovery.Defaults) throw new InvalidOperationException("训练模式不会通过普通参数重建而清空。请恢复备份或选择旧模式 JSON。");
                        EvreNix.Windows.ModeConfigurationRecovery.Recover(workspace, release!, action == ConfigurationRecovery.RestoreBackup, configurationHash, metadataHash);
                        DialogResult = true;
                        return;
                    }
                    // For evrenix the release is null, so defaults come from
                    // InstallationBootstrap.ManagerDefaults, the schema is the inline one
                    // requiring an Apps array, and the schema version is 1.
                    var defaults = release?.Defaults ?? InstallationBootstrap.ManagerDefaults(workspace);
                    var schema = release?.Schema ?? StrictJson.Object("{\"type\":\"object\",\"required\":[\"Apps\"],\"properties\":{\"Apps\":{\"type\":\"array\"}}}");
                    new ConfigurationStore(workspace).RecoverExplicit(id, action, defaults, schema, release?.SchemaVersion ?? 1, configurationHash, metadataHash);
                    status.Text = Localization.LanguageService.Current.Translate(Localization.LanguageService.Current.Translate("恢复完成。关闭窗口后重新打开 VM；本次不会自动启动设备。"));
                    // Setting DialogResult closes a window opened with ShowDialog.
                    DialogResult = true;
                }
                catch (Exception ex) { status.Text = Localization.LanguageService.Current.Translate(ex.Message); }
            };
        }
        Button(Localization.LanguageService.Current.Translate("采用当前配置并同步元数据"), ConfigurationRecovery.KeepCurrent);
        Button(Localization.LanguageService.Current.Translate("恢复已校验的最新备份"), ConfigurationRecovery.RestoreBackup);
        Button(Localization.LanguageService.Current.Translate("重建普通默认参数（保留 data）"), ConfigurationRecovery.Defaults);
        // Sits outside the action panel and works only in BallMachine modes recovery, passing
        // false for the backup flag plus the picked file path.
        var legacy = new Button { Content = Localization.LanguageService.Current.Translate("选择旧模式 JSON 恢复"), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 8, 0, 8) };
        root.Children.Add(legacy); Services.DialogAppearance.Apply(legacy); legacy.Click += (_, _) =>
        {
            try
            {
                if ((modules.SelectedValue as string) != "ballmachine" || modes.IsChecked != true) throw new InvalidOperationException("请先选择 BallMachine 训练模式恢复。");
                var dialog = new OpenFileDialog { Filter = "JSON|*.json", CheckFileExists = true };
                // Cancelling the file picker returns with nothing changed and the window left
                // open.
                if (dialog.ShowDialog(this) != true) return;
                // The active release is looked up only after a file has been picked.
                var release = ManagedRelease.Active(workspace, "ballmachine") ?? throw new InvalidOperationException("请先安装新版 BallMachine。");
                EvreNix.Windows.ModeConfigurationRecovery.Recover(workspace, release, false, configurationHash, metadataHash, dialog.FileName);
                DialogResult = true;
            }
            catch (Exception x) { status.Text = Localization.LanguageService.Current.Translate(x.Message); }
        };
        var close = new Button { Content = Localization.LanguageService.Current.Translate("退出并保留现状"), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // Closes without setting DialogResult, so ShowDialog returns false.
        Services.DialogAppearance.Apply(close); close.Click += (_, _) => Close(); root.Children.Add(close);
        root.Children.Add(new TextBlock { Text = Localization.LanguageService.Current.Translate("不修改许可证、加密数据库、机器身份、训练记录或客户媒体。存在未完成事务时不会越过事务强行覆盖。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) });
    }
}
