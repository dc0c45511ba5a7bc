using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Turns a colour string such as "#DCEDE8", as the POS list items expose them, into a brush.
/// A null or empty string leaves the bound property at its default.
/// </summary>
public sealed class StringColorToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string { Length: > 0 } color
            ? new BrushConverter().ConvertFromString(color) ?? DependencyProperty.UnsetValue
            : DependencyProperty.UnsetValue;

    /// <summary>
    /// The bindings are one-way; nothing is written back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
