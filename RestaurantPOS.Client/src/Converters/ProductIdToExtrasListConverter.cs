/*
 * Looks up a product's extras by id in a dictionary passed as the second binding value. It returns
 * an empty list when input is missing, of another type, or fails to convert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace RestaurantPOS.Client.Converters
{
    public class ProductIdToExtrasListConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // values[0] = ProductId (int)
                // values[1] = IDictionary<int, List<Extra>> (extrasById)
                if (values == null || values.Length < 2 || values[0] == null || values[1] == null)
                    return new List<Core.Models.Extra>();

                // Convert.ToInt32 accepts numeric types and numeric strings. A non-numeric string
                // throws, and the catch returns an empty list.
                int productId = System.Convert.ToInt32(values[0]);
                var dict = values[1] as IDictionary<int, List<Core.Models.Extra>>;
                if (dict != null)
                {
                    // A found entry returns the same list instance that the dictionary holds.
                    if (dict.TryGetValue(productId, out var extras))
                        return extras ?? new List<Core.Models.Extra>();
                }

                return new List<Core.Models.Extra>();
            }
            catch
            {
                return new List<Core.Models.Extra>();
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return new object[] { Binding.DoNothing, Binding.DoNothing };
        }
    }
}
