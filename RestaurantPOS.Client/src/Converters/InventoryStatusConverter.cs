/*
 * Classifies a stock level against its minimum. The string parameter picks the result: "text"
 * returns a status label, "foreground" a text brush, and any other or missing parameter a
 * background brush.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RestaurantPOS.Client.Converters;

public sealed class InventoryStatusConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-decimal binding counts as zero, so a missing stock value reads as out of stock.
        decimal stock = values.Length > 0 && values[0] is decimal actualStock ? actualStock : decimal.Zero;
        decimal minimum = values.Length > 1 && values[1] is decimal minimumStock ? minimumStock : decimal.Zero;

        bool out_of_stock = stock <= decimal.Zero;
        // A minimum of zero or less disables the low-stock check, leaving only empty stock
        // flagged. Stock 3 with minimum 5 is low, and stock 0 is out of stock.
        bool low_stock = minimum > decimal.Zero && stock <= minimum;
        string mode = parameter?.ToString();

        if (mode == "text")
        {
            if (out_of_stock) return "Sin existencia";
            if (low_stock) return "Stock bajo";
            return "Correcto";
        }

        if (mode == "foreground")
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(out_of_stock || low_stock ? "#C62828" : "#2E7D32"));
        }

        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(out_of_stock || low_stock ? "#FFEBEE" : "#E8F5E9"));
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
