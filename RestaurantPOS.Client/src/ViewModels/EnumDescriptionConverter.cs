/*
 * WPF binding converters that turn an enum into the text of its Description attribute, or check
 * whether a collection holds a given int. Both converters work in one direction only: ConvertBack
 * returns Binding.DoNothing.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

namespace RestaurantPOS.Client.ViewModels;

public class EnumDescriptionConverter
{
    public static string GetDescription(Enum value)
    {
        // Values with no matching named field, such as an undefined number like (SomeEnum)99 whose
        // ToString is "99", fall back to ToString.
        var field = value.GetType().GetField(value.ToString());
        if (field == null) return value.ToString();
        var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
        // Only the first DescriptionAttribute is used; a field without one shows its name.
        return attributes.Length > 0 ? attributes[0].Description : value.ToString();
    }
}

public class EnumDescriptionValueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Enum enumValue)
        {
            return EnumDescriptionConverter.GetDescription(enumValue);
        }
        // Non-enum values are shown as text, and null is shown as an empty string.
        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

public class CollectionContainsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The parameter must be a boxed int. A string parameter such as "3", or a value that is
        // not a collection, gives false.
        if (value is System.Collections.IEnumerable enumerable && parameter is int paramInt)
        {
            foreach (var item in enumerable)
            {
                if (item is int itemInt && itemInt == paramInt)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
