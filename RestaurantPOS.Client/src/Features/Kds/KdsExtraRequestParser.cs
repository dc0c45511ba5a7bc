/*
 * Merges extra IDs from a direct list and from any "extraIds" array in a JSON payload into one
 * de-duplicated list of positive IDs.
 */
using System.Text.Json;

namespace RestaurantPOS.Client.Features.Kds;

/// <summary>
/// Parses selected extras from either the direct `extraIds` list or an
/// `extraIds` array inside the extra JSON payload.
/// </summary>
public static class KdsExtraRequestParser
{
    public static List<int> ParseIds(
        IEnumerable<int>? directExtraIds,
        IReadOnlyDictionary<string, JsonElement>? extraPayload)
    {
        var ids = new List<int>();

        if (directExtraIds != null)
            ids.AddRange(directExtraIds);

        if (extraPayload != null)
        {
            foreach (var entry in extraPayload)
            {
                // The key match ignores case, so "ExtraIds" also counts; other keys and non-array
                // values are skipped.
                if (!string.Equals(entry.Key, "extraIds", StringComparison.OrdinalIgnoreCase))
                    continue;

                var element = entry.Value;
                if (element.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var item in element.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int intValue))
                    {
                        ids.Add(intValue);
                        continue;
                    }

                    // Numeric strings are accepted, so ["3", 4, "x", 4.5] yields 3 and 4.
                    if (item.ValueKind == JsonValueKind.String && int.TryParse(item.GetString(), out int parsed))
                        ids.Add(parsed);
                }
            }
        }

        // Zero and negative IDs are dropped and duplicates removed, so [5, 0, 5, 2] becomes [5,
        // 2].
        return ids.Where(id => id > 0).Distinct().ToList();
    }
}
