/*
 * Turns an available width into a per-item width for a row of columns. A single binding takes the
 * column count and reserved space from a string parameter. A multi-binding takes them from its
 * second and third values. Both paths fall back to defaults and share Calculate, which removes the
 * reserved space and the gaps and enforces a minimum.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RestaurantPOS.Client.Converters;

public class ColumnItemWidthConverter : IValueConverter, IMultiValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var width = value is double actualWidth ? WidthOf(actualWidth) : 0;
        var columns = 3;
        var subtract = 54d;

        if (parameter is string parameters)
        {
            // "3,54", "3;54" and "3|54" are all accepted. An unparsable or non-positive count
            // keeps 3, and an unparsable reserve keeps 54.
            var values = parameters.Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries);
            if (values.Length > 0 && int.TryParse(values[0], out var parsedColumns) && parsedColumns > 0)
                columns = parsedColumns;
            if (values.Length > 1 &&
                double.TryParse(values[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedSubtract))
                subtract = parsedSubtract;
        }

        return Calculate(width, columns, subtract);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var width = values.Length > 0 && values[0] is double actualWidth ? WidthOf(actualWidth) : 0;
        // A missing, non-int or non-positive count gives one column, unlike the single-value
        // default of three.
        var columns = values.Length > 1 && values[1] is int parsedColumns && parsedColumns > 0
            ? parsedColumns
            : 1;
        var subtract = 58d;
        if (values.Length > 2 && values[2] is double parsedSubtract && !double.IsNaN(parsedSubtract))
            subtract = parsedSubtract;

        return Calculate(width, columns, subtract);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static double WidthOf(double width)
        => double.IsNaN(width) ? 0 : width;

    private static double Calculate(double width, int columns, double subtract)
    {
        columns = Math.Max(1, columns);
        var spacing = 10d * (columns - 1);
        // With width 400, three columns and reserve 54, spacing is 20. That gives (400-54-20)/3 ≈
        // 108.7, which is raised to the 120 minimum.
        var fixedSpace = Math.Max(0, width - subtract - spacing);
        return Math.Max(120, fixedSpace / columns);
    }
}
