/*
 * Shows the updates page bound to the shared main view model, with no logic of its own.
 */
using EvreNix.Wpf.ViewModels;
using System.Windows.Controls;

namespace EvreNix.Wpf.Views.Pages;

public partial class UpdatesPage : Page
{
    public UpdatesPage(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
