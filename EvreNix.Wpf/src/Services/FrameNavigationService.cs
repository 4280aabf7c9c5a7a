using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using EvreNix.Wpf.Views.Pages;

namespace EvreNix.Wpf.Services;

public sealed class FrameNavigationService(IServiceProvider services) : INavigationService
{
    private Frame? _frame;

    public void Attach(Frame frame)
    {
        _frame = frame;
        // Back entries are cleared after every navigation so the frame holds only the current page
        // and pages left earlier are not kept alive by the journal. Navigation completes
        // asynchronously, so this runs once the departed page has been journaled.
        _frame.Navigated += (_, _) =>
        {
            while (_frame.CanGoBack)
            {
                _frame.RemoveBackEntry();
            }
        };
    }

    /// <summary>
    /// Each key resolves a page from the container, so whether the same instance is reused depends
    /// on its registration. Unknown keys throw rather than leaving the frame unchanged.
    /// </summary>
    public void Navigate(string pageKey)
    {
        if (_frame is null)
        {
            throw new InvalidOperationException("Navigation frame has not been attached.");
        }

        Page page = pageKey switch
        {
            "Overview" => services.GetRequiredService<OverviewPage>(),
            "Modules" => services.GetRequiredService<ModulesPage>(),
            "Hardware" => services.GetRequiredService<HardwarePage>(),
            "Updates" => services.GetRequiredService<UpdatesPage>(),
            "Logs" => services.GetRequiredService<LogsPage>(),
            "Settings" => services.GetRequiredService<SettingsPage>(),
            _ => throw new ArgumentOutOfRangeException(nameof(pageKey), pageKey, "Unknown page")
        };
        _frame.Navigate(page);
    }
}
