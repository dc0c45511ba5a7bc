using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Decides which lines belong on the kitchen ticket. Drinks never print. A category is left
/// off by its name ("Drinks", or the misspelling "Dinks") or by its ExcludeFromKitchen flag.
/// A product without a category id is matched by its category name instead. A line whose
/// product cannot be resolved fails open: we cannot tell what it is, so it prints rather than vanish.
/// </summary>
public static class KitchenTicketFilter
{
    /// <summary>
    /// True for every name the Drinks rule folds in, including the misspelling "Dinks".
    /// </summary>
    public static bool IsDrinksCategory(string? name) => string.Equals(name?.Trim(), "Drinks", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name?.Trim(), "Dinks", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<OrderItem> SelectFood(
        IEnumerable<OrderItem> items,
        IEnumerable<Product> products,
        IEnumerable<ProductCategory> categories)
    {
        var cats = categories.ToList();

        var excluded = cats.Where(c => c.ExcludeFromKitchen || IsDrinksCategory(c.Name)).Select(c => c.Id).ToHashSet();
        var legacyNames = cats.Where(c => c.ExcludeFromKitchen || IsDrinksCategory(c.Name))
                              .Select(c => c.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // These names are added even with no matching category row, so an uncategorised product
        // named Drinks or Dinks is still dropped.
        legacyNames.Add("Dinks");
        legacyNames.Add("Drinks");

        // A product with a category id is judged by that id only, and its category name is
        // ignored.
        var drinks = products.Where(p => p.CategoryId is { } cid
                ? excluded.Contains(cid)
                : legacyNames.Contains(p.Category.Trim()))
            .Select(p => p.Id).ToHashSet();

        // Items whose product is not in the set are kept, including items whose product was not
        // found.
        return items.Where(i => !drinks.Contains(i.ProductId)).ToList();
    }
}
