/*
 * Multi-value converter that widens an area column to the bound width when the second value is
 * true, and otherwise keeps it at a fixed 520.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RestaurantPOS.Client.Converters;

public class AreaColumnWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var availableWidth = values.Length > 0 && values[0] is double width && !double.IsNaN(width)
            ? width
            : 520;
        var expanded = values.Length > 1 && values[1] is bool value && value;
        // An expanded width of 400 still yields 520 and an expanded width of 900 yields 900.
        // Collapsed, or with a missing or NaN width, the result is 520.
        return expanded ? Math.Max(520, availableWidth) : 520;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
