/*
 * Shows a migration summary and lets the user pick how imported parameters are applied, exposing
 * the pick through Choice. Each of the three buttons sets Choice and then DialogResult, which is
 * true for UseImported or KeepCurrent and false for Cancel, so the caller can check either one.
 * Closing the window without pressing a button leaves Choice at its default value.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvreNix.Wpf.Views;

public sealed class ParameterMigrationPreviewWindow : Window
{
    public Wpf.Services.ParameterMigrationChoice Choice { get; private set; }

    public ParameterMigrationPreviewWindow(string summary)
    {
        Services.DialogAppearance.Apply(this);
        Title = Localization.LanguageService.Current.Translate("旧参数迁移预览"); Width = 900; Height = 650; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // SourceInitialized runs before the first frame; this prevents first showing at
        // 900*650 and resizing afterwards on high-DPI or smaller displays.
        SourceInitialized += (_, _) => Services.WindowPlacement.FitCurrentDisplay(this);
        // Three rows: an auto-sized title, a star row that gives the scrolling summary the
        // remaining height, and auto-sized buttons.
        var grid = new Grid { Margin = new Thickness(20) }; grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Content = grid;
        grid.Children.Add(new TextBlock { Text = Localization.LanguageService.Current.Translate("核对字段后选择迁移方式"), FontSize = 21, Margin = new Thickness(0, 0, 0, 12) });
        var body = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new TextBlock { Text = Localization.LanguageService.Current.Translate(summary), TextWrapping = TextWrapping.Wrap, FontSize = 13 } };
        Grid.SetRow(body, 1); grid.Children.Add(body);
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) }; Grid.SetRow(actions, 2); grid.Children.Add(actions);
        void Button(string name, Wpf.Services.ParameterMigrationChoice choice)
        {
            var b = new Button { Content = name, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 4, 10, 4) }; Services.DialogAppearance.Apply(b);
            // Choice is set before DialogResult, because setting DialogResult closes the dialog;
            // this way Choice already holds the pick when ShowDialog returns.
            b.Click += (_, _) => { Choice = choice; DialogResult = choice != Wpf.Services.ParameterMigrationChoice.Cancel; }; actions.Children.Add(b);
        }
        Button(Localization.LanguageService.Current.Translate("采用来源提供的字段"), Wpf.Services.ParameterMigrationChoice.UseImported);
        Button(Localization.LanguageService.Current.Translate("保留冲突的当前值"), Wpf.Services.ParameterMigrationChoice.KeepCurrent);
        Button(Localization.LanguageService.Current.Translate("取消导入"), Wpf.Services.ParameterMigrationChoice.Cancel);
    }
}
