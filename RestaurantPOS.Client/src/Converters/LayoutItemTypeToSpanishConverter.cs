/*
 * Translates layout item types into Spanish display labels in one direction only.
 */
using System;
using System.Windows;
using System.Windows.Data;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Converters
{
    public class LayoutItemTypeToSpanishConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only chairs, benches and walls are translated; other layout types show their enum
            // name.
            if (value is LayoutItemType type)
            {
                return type switch
                {
                    LayoutItemType.Chair => "Silla",
                    LayoutItemType.Bench => "Banco",
                    LayoutItemType.Wall => "Pared",
                    _ => type.ToString()
                };
            }
            // Null gives an empty string. Any other non-LayoutItemType value shows its ToString
            // text, or an empty string if that returns null.
            if (value == null) return string.Empty;
            return value.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // There is no reverse mapping, so a two-way binding throws here.
            throw new NotSupportedException();
        }
    }
}
