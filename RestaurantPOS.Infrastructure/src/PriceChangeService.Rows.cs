using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed partial class PriceChangeService
{
    /// <summary>
    /// One row per changed price: a product with active variants is repriced through them, one
    /// without through its own prices, for each chosen target. Ordered by category, product and
    /// variant.
    /// </summary>
    private static List<PriceChangeRow> Rows(
        List<Product> products,
        List<ProductPriceVariant> variants,
        Dictionary<Guid, string> categories,
        PriceChangeRequest request)
    {
        var rows = new List<PriceChangeRow>();
        var targets = new[] { PriceTargets.Restaurant, PriceTargets.TakeAway, PriceTargets.Delivery }
            .Where(t => request.Targets.HasFlag(t))
            .ToList();

        string CategoryName(Product p) =>
            p.CategoryId is { } id && categories.TryGetValue(id, out var name) ? name : p.Category;

        foreach (var product in products.OrderBy(CategoryName).ThenBy(p => p.Name))
        {
            var own = variants.Where(v => v.ProductId == product.Id)
                .OrderBy(v => v.SortOrder).ThenBy(v => v.Label)
                .ToList();
            foreach (var target in targets)
            {
                if (own.Count == 0)
                {
                    Add(rows, product.Id, null, product.Name, null!, CategoryName(product), target, Price(product, target), request);
                    continue;
                }

                foreach (var variant in own)
                    Add(rows, product.Id, variant.Id, product.Name, variant.Label, CategoryName(product), target, Price(variant, target), request);
            }
        }

        return rows;
    }
}
