/*
 * Maps ItemStatus values to Spanish labels for display, one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Converters
{
    public class ItemStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ItemStatus status)
            {
                // Values not listed in the switch fall back to their enum name.
                return status switch
                {
                    ItemStatus.Pending => "Pendiente",
                    ItemStatus.InPreparation => "En Preparación",
                    ItemStatus.Ready => "Listo",
                    ItemStatus.Served => "Servido",
                    ItemStatus.Cancelled => "Cancelado",
                    _ => status.ToString()
                };
            }
            // Any other value shows its own text, and null becomes an empty string instead of
            // null.
            return value?.ToString() ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A two-way binding on this converter throws here.
            throw new NotSupportedException();
        }
    }
}
