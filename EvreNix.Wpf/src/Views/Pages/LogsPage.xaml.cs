/*
 * Loads the logs page's XAML and binds it to the given MainViewModel.
 */
using System.Windows.Controls;
using EvreNix.Wpf.ViewModels;

namespace EvreNix.Wpf.Views.Pages;

public partial class LogsPage : Page
{
    public LogsPage(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
