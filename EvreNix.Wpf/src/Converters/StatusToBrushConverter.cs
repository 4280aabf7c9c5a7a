using System.Globalization;
using System.Windows;
using System.Windows.Data;
using EvreNix.Core.Models;

namespace EvreNix.Wpf.Converters;

public sealed class StatusToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only Running and Error get their own brushes; every other status and any non-status value
        // shows the warning brush.
        var key = value is ModuleStatus status ? status switch
        {
            ModuleStatus.Running => "SuccessBrush",
            ModuleStatus.Error => "ErrorBrush",
            _ => "WarningBrush"
        } : "WarningBrush";
        // Throws if the brush resource is not defined in the application resources.
        return Application.Current.FindResource(key);
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
