/*
 * Loads the overview page's XAML and binds it to the given MainViewModel.
 */
using System.Windows.Controls;
using EvreNix.Wpf.ViewModels;

namespace EvreNix.Wpf.Views.Pages;

public partial class OverviewPage : Page
{
    public OverviewPage(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
