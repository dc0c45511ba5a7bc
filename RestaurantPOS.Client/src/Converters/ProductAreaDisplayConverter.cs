/*
 * Chooses the area text for a product. A non-blank description wins. Otherwise a KitchenArea value
 * is shown through its Description attribute, and anything else gives an empty string.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Converters;

public class ProductAreaDisplayConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // values[0] = AreaDescription (string?)
        // values[1] = Legacy Area enum (object?) -> KitchenArea
        
        var description = values.Length > 0 ? values[0] as string : null;
        
        // If description exists, use it.
        if (!string.IsNullOrWhiteSpace(description))
        {
            return description;
        }

        // Fallback to legacy enum
        if (values.Length > 1 && values[1] is KitchenArea legacyArea)
        {
            return GetEnumDescription(legacyArea);
        }

        return string.Empty;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        return Array.Empty<object>();
    }

    /// <summary>
    /// Finds the enum member's field by name and returns the text of its first Description
    /// attribute. If the field or the attribute is absent, it returns the member name.
    /// </summary>
    private static string GetEnumDescription(Enum value)
    {
        var fi = value.GetType().GetField(value.ToString());
        // Combined flag values and undefined numeric values have no field with that name, so their
        // ToString text is returned.
        if (fi == null) return value.ToString();

        var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
        return (attributes != null && attributes.Length > 0) ? attributes[0].Description : value.ToString();
    }
}
