/*
 * Reads promotion product rules stored as strings and turns them into product id lists,
 * per-product quantities or combo groups, and writes combo groups back as JSON. The quantity field
 * is read two ways: ParseComboGroups first tries it as a JSON array of groups, and if that fails
 * it uses ParseProductQuantities. That method reads "id:qty" pairs and, if none are valid, counts
 * repeated ids from the id list. ExpandProductIds turns a quantity map back into a flat id list.
 */
using System.Text.Json;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

public static class PromotionRuleParser
{
    /// <summary>
    /// Shared by parsing and serializing so written JSON uses camelCase names and reading accepts
    /// any casing.
    /// </summary>
    private static readonly JsonSerializerOptions ComboJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static List<int> ParseProductIds(string? productIds)
    {
        if (string.IsNullOrWhiteSpace(productIds))
        {
            return [];
        }

        // Bad or non-positive tokens are dropped and duplicates kept, so "3, x;3|-2" gives [3, 3].
        return productIds
            .Split([',', ';', '|', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(value => int.TryParse(value.Trim(), out var id) ? id : 0)
            .Where(id => id > 0)
            .ToList();
    }

    public static Dictionary<int, int> ParseProductQuantities(Promotion promotion)
    {
        var quantities = new Dictionary<int, int>();

        var rawQuantities = promotion.ApplicableProductQuantities ?? string.Empty;
        foreach (var rawEntry in rawQuantities.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var entryParts = rawEntry.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Entries without exactly one id and one quantity, or with values not above zero, are
            // skipped rather than failing the whole string.
            if (entryParts.Length != 2
                || !int.TryParse(entryParts[0], out var productId)
                || productId <= 0
                || !int.TryParse(entryParts[1], out var quantity)
                || quantity <= 0)
            {
                continue;
            }

            // A repeated id keeps its last quantity, so "4:1,4:3" gives {4: 3}.
            quantities[productId] = quantity;
        }

        if (quantities.Count > 0)
        {
            return quantities;
        }

        // Fallback when no valid pair was found: each repeat of an id adds one, so "5,5,7" gives
        // {5: 2, 7: 1}.
        foreach (var productId in ParseProductIds(promotion.ApplicableProductIds))
        {
            quantities[productId] = quantities.TryGetValue(productId, out var existingQuantity)
                ? existingQuantity + 1
                : 1;
        }

        return quantities;
    }

    public static List<int> ExpandProductIds(IReadOnlyDictionary<int, int> quantities)
    {
        // Sorting by id makes the output stable, so {7: 1, 5: 2} becomes [5, 5, 7].
        return quantities
            .Where(pair => pair.Key > 0 && pair.Value > 0)
            .OrderBy(pair => pair.Key)
            .SelectMany(pair => Enumerable.Repeat(pair.Key, pair.Value))
            .ToList();
    }

    public static List<PromotionComboGroup> ParseComboGroups(Promotion promotion)
    {
        if (!string.IsNullOrWhiteSpace(promotion.ApplicableProductQuantities))
        {
            try
            {
                var groups = JsonSerializer.Deserialize<List<PromotionComboGroup>>(
                    promotion.ApplicableProductQuantities!,
                    ComboJsonOptions);
                // If any group is invalid, the JSON is ignored and quantity parsing below is used
                // instead.
                if (groups is { Count: > 0 } && groups.All(group => group.Quantity > 0 && group.ProductIds is { Count: > 0 } && group.ProductIds.All(id => id > 0)))
                {
                    var normalized = groups
                        .Select(group => new PromotionComboGroup
                        {
                            Quantity = group.Quantity,
                            ProductIds = group.ProductIds.Distinct().ToList()
                        })
                        .ToList();

                    // Combo groups are OR options. The same product cannot belong to two options.
                    var allProductIds = normalized.SelectMany(group => group.ProductIds).ToList();
                    // An overlap returns an empty list directly, without falling back to quantity
                    // parsing.
                    return allProductIds.Distinct().Count() == allProductIds.Count ? normalized : [];
                }
            }
            catch (JsonException)
            {
                // Fall through to quantity parsing.
            }
        }

        var productQuantities = ParseProductQuantities(promotion);
        if (productQuantities.Count == 0)
        {
            return [];
        }

        // Each product becomes its own single-product group, so {5: 2} gives one group with
        // ProductIds [5] and Quantity 2.
        return productQuantities
            .OrderBy(pair => pair.Key)
            .Select(pair => new PromotionComboGroup
            {
                Quantity = pair.Value,
                ProductIds = [pair.Key]
            })
            .ToList();
    }

    public static string SerializeComboGroups(IEnumerable<PromotionComboGroup> groups)
    {
        // Groups with no quantity, or with no positive ids left, are dropped. Ids are deduplicated
        // and sorted, which gives identical groups the same JSON.
        var normalized = groups
            .Where(group => group.Quantity > 0)
            .Select(group => new PromotionComboGroup
            {
                Quantity = group.Quantity,
                ProductIds = group.ProductIds.Where(id => id > 0).Distinct().OrderBy(id => id).ToList()
            })
            .Where(group => group.ProductIds.Count > 0)
            .ToList();

        return JsonSerializer.Serialize(normalized, ComboJsonOptions);
    }
}
