/*
 * Produces a product's display name. A non-blank name in the first value is used as is. Otherwise
 * the id in the second value is looked up in the dictionary in the third. Every failure, including
 * a conversion error, yields an empty string rather than null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace RestaurantPOS.Client.Converters
{
    public class ProductIdToNameMultiConverter : IMultiValueConverter
    {
        // values[0] = ProductName (expected) or null
        // values[1] = ProductId (int) as fallback
        // values[2] = IDictionary<int,string> productNamesById (provided by ViewModel) -- optional
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (values == null || values.Length == 0) return "";

                // If ProductName provided, return it
                if (values[0] is string name && !string.IsNullOrWhiteSpace(name)) return name;

                // Otherwise try to resolve by id and dictionary
                object? idObj = null;
                object? dictObj = null;
                if (values.Length >= 2) idObj = values[1];
                if (values.Length >= 3) dictObj = values[2];

                // With only two values, or a null id or dictionary, no lookup is attempted.
                if (idObj == null || dictObj == null) return "";

                int productId = System.Convert.ToInt32(idObj);
                var dict = dictObj as IDictionary<int, string>;
                // A dictionary of another type skips the lookup. A matching key whose name is null
                // still gives an empty string.
                if (dict != null && dict.TryGetValue(productId, out var mapped)) return mapped ?? "";

                return "";
            }
            catch
            {
                return "";
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return new object[] { Binding.DoNothing, Binding.DoNothing };
        }
    }
}
