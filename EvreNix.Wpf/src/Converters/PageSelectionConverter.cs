/*
 * Converts a bound value to true when it equals the converter parameter; the reverse direction
 * writes nothing back to the source.
 */
using System.Globalization;
using System.Windows.Data;

namespace EvreNix.Wpf.Converters;

public sealed class PageSelectionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Equals(value, parameter);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
