/*
 * Parses the product lists stored as text on promotions into ids and per-product quantities, and
 * expands quantities back into a flat list of ids.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsPromotionRuleParser
{
    /// <summary>
    /// text must not be null. Tokens that aren't positive integers are dropped, and duplicates are
    /// removed while keeping the first occurrence, so "3; 5,x,3|0" gives [3, 5].
    /// </summary>
    public static List<int> ParseIds(string text)
    {
        return text.Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => int.TryParse(value.Trim(), out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    public static Dictionary<int, int> ParseProductQuantities(Promotion promotion)
    {
        var quantities = new Dictionary<int, int>();
        // The "id:qty" form is read first: "4:2, 7:1, 4:3" gives {4:3, 7:1} because a later entry
        // overwrites an earlier one, and entries such as "4:2:1" or "4:0" are skipped.
        var entries = (promotion.ApplicableProductQuantities ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var entry in entries)
        {
            var parts = entry.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 2
                && int.TryParse(parts[0], out var productId)
                && productId > 0
                && int.TryParse(parts[1], out var quantity)
                && quantity > 0)
            {
                quantities[productId] = quantity;
            }
        }

        if (quantities.Count > 0)
        {
            return quantities;
        }

        // Only when no valid pair exists is ApplicableProductIds used, with each repeated id
        // counted, so "4,4,9" gives {4:2, 9:1}.
        foreach (var productId in (promotion.ApplicableProductIds ?? string.Empty)
            .Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => int.TryParse(value.Trim(), out var id) ? id : 0)
            .Where(id => id > 0))
        {
            quantities[productId] = quantities.TryGetValue(productId, out var current) ? current + 1 : 1;
        }

        return quantities;
    }

    public static List<int> ExpandProductIds(IReadOnlyDictionary<int, int> quantities)
    {
        var expanded = new List<int>();
        // Ids come out in ascending order, each repeated by its quantity: {7:1, 4:2} gives [4, 4,
        // 7].
        foreach (var pair in quantities.OrderBy(pair => pair.Key))
        {
            for (var i = 0; i < pair.Value; i++)
            {
                expanded.Add(pair.Key);
            }
        }

        return expanded;
    }
}
