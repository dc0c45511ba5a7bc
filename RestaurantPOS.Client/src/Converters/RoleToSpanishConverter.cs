/*
 * Maps UserRole values to Spanish display labels for bindings and parses those labels back,
 * matching them after trimming and lowercasing.
 */
using System;
using System.Windows.Data;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Converters;

public class RoleToSpanishConverter : IValueConverter
{
    /// <summary>
    /// Any value other than the four listed roles shows its own ToString text, and null becomes an
    /// empty string.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value switch
        {
            UserRole.Admin => "Administrador",
            UserRole.Cashier => "Cajero",
            UserRole.Waiter => "Mesero",
            UserRole.Kitchen => "Cocina",
            _ => value?.ToString() ?? ""
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Normalizar: eliminar espacios y convertir a minúsculas
        var normalizedValue = (value?.ToString()?.Trim() ?? string.Empty).ToLower();
        
        // Unrecognised or empty text, such as "Mesera", becomes Cashier instead of failing, so a
        // typo silently picks that role.
        return normalizedValue switch
        {
            "administrador" => UserRole.Admin,
            "cajero" => UserRole.Cashier,
            "mesero" => UserRole.Waiter,
            "cocina" => UserRole.Kitchen,
            _ => UserRole.Cashier // Default fallback
        };
    }
}
