/*
 * Selects the order items that belong on a kitchen ticket by dropping every item whose product
 * falls in an excluded or drinks category.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public static class KitchenTicketFilter
{
    /// <summary>
    /// Trims the name and compares it case-insensitively with both "Drinks" and "Dinks"; a null
    /// name gives false.
    /// </summary>
    public static bool IsDrinksCategory(string? name) => string.Equals(name?.Trim(), "Drinks", StringComparison.OrdinalIgnoreCase) || string.Equals(name?.Trim(), "Dinks", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<OrderItem> SelectFood(IEnumerable<OrderItem> items, IEnumerable<Product> products, IEnumerable<ProductCategory> categories)
    {
        var categoryList = categories.ToList();
        var excluded = categoryList
            .Where(c => c.ExcludeFromKitchen || IsDrinksCategory(c.Name))
            .Select(c => c.Id)
            .ToHashSet();
        // These names serve products without a CategoryId, which are matched on their Category
        // text instead. For example, a product with no id and Category " drinks " is dropped even
        // when no category is passed in.
        var legacyNames = categoryList
            .Where(c => c.ExcludeFromKitchen || IsDrinksCategory(c.Name))
            .Select(c => c.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        legacyNames.Add("Dinks");
        legacyNames.Add("Drinks");

        var drinks = products
            .Where(p => p.CategoryId.HasValue
                ? excluded.Contains(p.CategoryId.Value)
                : legacyNames.Contains(p.Category.Trim()))
            .Select(p => p.Id)
            .ToHashSet();
        // Items whose product is missing from products are kept.
        return items
            .Where(i => !drinks.Contains(i.ProductId))
            .ToList();
    }
}
