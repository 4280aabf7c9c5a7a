/*
 * Main shell window: binds the view model, attaches the navigation service to the content frame
 * and opens the Overview page. Once the native handle exists it sets the title-bar attribute and
 * fits the window to its display, refits after DPI changes, and asks before closing whenever the
 * state reports running.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using EvreNix.Wpf.Localization;
using EvreNix.Wpf.Services;
using EvreNix.Wpf.ViewModels;

namespace EvreNix.Wpf.Views;

public partial class MainWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int valueSize);

    public MainWindow(MainViewModel viewModel, INavigationService navigation)
    {
        InitializeComponent();
        DataContext = viewModel;
        navigation.Attach(ContentFrame);
        navigation.Navigate("Overview");
        SourceInitialized += (_, _) =>
        {
            ApplyDarkTitleBar();
            if (WindowStartupLocation != WindowStartupLocation.Manual)
                WindowPlacement.FitCurrentDisplay(this);
        };
        // Never scale by the DPI ratio. Re-measuring the rectangle on its new
        // display prevents feedback and exponential window growth.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // Refitting is skipped while Left is at or below -5000.
            if (Left > -5000)
                WindowPlacement.FitCurrentDisplay(this);
        });
        Closing += (_, e) =>
        {
            string message = viewModel.IsLive
                ? "退出后将停止守护，受管应用会继续运行。是否退出？"
                : "退出后将结束本项目的隔离测试进程。是否退出？";
            // Closing goes ahead silently when nothing is running; otherwise any answer but Yes
            // cancels it, and the prompt text depends on IsLive.
            if (viewModel.State.Running && MessageBox.Show(LanguageService.Current.Translate(message), "EvreNix_OTA", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
    }

    private void ApplyDarkTitleBar()
    {
        int enabled = 1;
        var handle = new WindowInteropHelper(this).Handle;
        // Attribute 20 is tried first; attribute 19 is tried with the same value only if that call
        // returns a nonzero HRESULT.
        if (DwmSetWindowAttribute(handle, 20, ref enabled, sizeof(int)) != 0)
            DwmSetWindowAttribute(handle, 19, ref enabled, sizeof(int));
    }
}
