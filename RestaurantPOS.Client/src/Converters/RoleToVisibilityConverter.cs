/*
 * Shows an element only when the bound UserRole is named in a comma-separated converter parameter
 * such as "Admin,Cashier", and collapses it otherwise.
 */
using System;
using System.Windows;
using System.Windows.Data;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Converters;

public class RoleToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Si el valor es el rol y el parámetro es una cadena con roles permitidos (separados por comas)
        // Ej: "Admin,Cashier"
        if (value is UserRole currentRole && parameter is string allowedRolesString)
        {
            var allowedRoles = allowedRolesString.Split(',');
            foreach (var roleStr in allowedRoles)
            {
                // Each name is trimmed first, so "Admin, Cashier" also matches; names that do not
                // parse are skipped without throwing.
                if (Enum.TryParse<UserRole>(roleStr.Trim(), out var role))
                {
                    if (currentRole == role) return Visibility.Visible;
                }
            }
        }
        
        // A null or non-role value, a missing parameter or no match all collapse the element, so
        // it takes no layout space.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
