/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace EvreNix.Wpf.Controls;

public partial class ModuleStatusCard : UserControl
{
    public ModuleStatusCard() => InitializeComponent();
}
