/*
 * Builds, for one order, the allergen and additive codes to print under each item, plus a legend
 * for only the codes that appear. For() loads the Allergens and Additives fields of the ordered
 * products in a new DI scope and parses them with MenuLabels.Parse. It then records a code string
 * per product id and the matching legend lines, which Line and Legend render with localized
 * headings. When both restaurant flags are off, or any exception occurs while loading, the shared
 * Empty instance is returned, and it yields null for every Line and for Legend.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;

namespace RestaurantPOS.POS.Views;

internal sealed class ReceiptMenuMarks
{
    /// <summary>
    /// Maps a product id to its comma-joined codes. Products with no codes have no entry, so Line
    /// returns null for them.
    /// </summary>
    private readonly Dictionary<Guid, string> _marks = new();
    private readonly List<string> _legend = new();

    public static ReceiptMenuMarks Empty { get; } = new();

    public static ReceiptMenuMarks For(Restaurant restaurant, Order order)
    {
        if (!restaurant.ReceiptShowAllergens && !restaurant.ReceiptShowAdditives) return Empty;
        try
        {
            // Distinct keeps the id list short when the same product appears in several order
            // lines.
            var ids = order.Items.Select(i => i.ProductId).Distinct().ToList();
            using var scope = App.ServiceProvider.CreateScope();
            var products = scope.ServiceProvider.GetRequiredService<AppDbContext>().Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id)).Select(p => new { p.Id, p.Allergens, p.Additives }).ToList();
            var marks = new ReceiptMenuMarks();
            var usedAllergens = new HashSet<string>();
            var usedAdditives = new HashSet<string>();
            foreach (var product in products)
            {
                var parts = new List<string>();
                if (restaurant.ReceiptShowAllergens)
                {
                    var values = MenuLabels.Parse(product.Allergens, MenuLabels.Allergens);
                    usedAllergens.UnionWith(values);
                    parts.AddRange(values);
                }
                if (restaurant.ReceiptShowAdditives)
                {
                    var values = MenuLabels.Parse(product.Additives, MenuLabels.Additives);
                    usedAdditives.UnionWith(values);
                    parts.AddRange(values);
                }
                // Allergen codes come before additive codes. If Parse yields A and G for allergens
                // and 3 for additives, the mark is "A,G,3".
                if (parts.Count > 0) marks._marks[product.Id] = string.Join(",", parts);
            }
            // Legend lines follow the order of the MenuLabels tables, not the order the codes
            // appear on the receipt, with all allergens listed before additives.
            foreach (var entry in MenuLabels.Allergens.Where(e => usedAllergens.Contains(e.Code))) marks._legend.Add($"{entry.Code} {ReportUi.T(entry.En, entry.De, entry.Ar)}");
            foreach (var entry in MenuLabels.Additives.Where(e => usedAdditives.Contains(e.Code))) marks._legend.Add($"{entry.Code} {ReportUi.T(entry.En, entry.De, entry.Ar)}");
            return marks;
        }
        catch { return Empty; }
    }

    public string? Line(OrderItem item) => _marks.TryGetValue(item.ProductId, out var value)
        ? ReportUi.T("Allergens", "Allergene", "الحساسية") + ": " + value
        : null;

    public string? Legend => _legend.Count == 0 ? null
        : ReportUi.T("Allergens / additives", "Allergene / Zusatzstoffe", "مسببات الحساسية / المواد المضافة") + ": " + string.Join(" · ", _legend);
}
