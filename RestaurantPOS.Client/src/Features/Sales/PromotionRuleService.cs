/*
 * Computes the automatic promotion discount for an order: it loads the promotions active on the
 * given date, expands the non-cancelled items into a per-unit price pool, and runs combo,
 * buy-N-pay-M and fixed-amount rules over it in that order. Each stage reads and shrinks shared
 * pools of remaining units, so earlier stages decide what later stages can still discount. The
 * result carries the clamped total, one entry per promotion that saved money, and the ids of every
 * product that was touched.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Evaluates automatic/combo promotions over the effective (non-void) order items.
///
/// Rules:
///  - Combo: consumes the required quantity from each group per combo, picking the most
///    expensive remaining units; repeats while every group can be filled and the units'
///    base price exceeds the combo price.
///  - Buy N pay M: for every N remaining units of an applicable product, N - M units are free.
///  - Per-unit discount: a fixed amount (capped at the unit price) off every remaining unit.
/// Combos are applied first, then buy-N-pay-M, then per-unit discounts.
/// </summary>
public sealed class PromotionRuleService
{
    private readonly PromotionCatalogService _catalog;

    public PromotionRuleService(PromotionCatalogService catalog)
    {
        _catalog = catalog;
    }

    public async Task<PromotionCalculationResult> CalculateAsync(
        Order order,
        IReadOnlyDictionary<int, string>? productNames = null,
        DateTime? date = null,
        CancellationToken cancellationToken = default)
    {
        // When no date is passed, the local current time decides which promotions are active.
        var promotions = await _catalog.GetActiveAutomaticAsync(date ?? DateTime.Now, cancellationToken);
        var items = order.OrderItems
            .Where(item => item.Status != ItemStatus.Cancelled)
            .ToList();

        // An order with no non-cancelled items, or no active promotions, returns a default result
        // without building any pools.
        if (items.Count == 0 || promotions.Count == 0)
            return new PromotionCalculationResult();

        // Each product maps to one list entry per unit, holding that unit's price and sorted
        // highest first. For example, lines of A ×2 at 5 and A ×1 at 7 give A → [7, 5, 5]. A
        // negative quantity adds no units.
        var remainingUnits = items
            .GroupBy(item => item.ProductId)
            .ToDictionary(
                group => group.Key,
                group => group
                    .SelectMany(item => Enumerable.Repeat(item.UnitPrice, Math.Max(0, item.Quantity)))
                    .OrderByDescending(price => price)
                    .ToList());

        // Unit counts are kept in step with the price lists during combos. The later stages read
        // only these counts.
        var remainingByProduct = remainingUnits.ToDictionary(pair => pair.Key, pair => pair.Value.Count);
        // The later stages price every remaining unit of a product at its first line's price, even
        // when lines of that product differ in price.
        var unitByProduct = items
            .GroupBy(item => item.ProductId)
            .ToDictionary(group => group.Key, group => group.First().UnitPrice);

        var applied = new List<AppliedPromotionInfo>();
        var promotedProductIds = new HashSet<int>();
        var total = 0m;

        var comboCandidates = promotions
            .Where(promotion => promotion.Type == PromotionType.Combo)
            .Select(promotion =>
            {
                var groups = PromotionRuleParser.ParseComboGroups(promotion);
                // Margin estimates a combo's value before anything is used up: the priciest
                // available units for each group, minus the combo price. Candidates with the
                // highest margin claim units first.
                var margin = groups.Sum(group => group.ProductIds.Where(remainingUnits.ContainsKey)
                    .SelectMany(id => remainingUnits[id]).OrderByDescending(price => price).Take(group.Quantity).Sum())
                    - promotion.DiscountValue;
                return (promotion, groups, margin);
            })
            .Where(candidate => candidate.groups.Count > 0)
            .OrderByDescending(candidate => candidate.margin)
            .ToList();

        foreach (var candidate in comboCandidates)
        {
            var combos = 0;
            var discount = 0m;

            while (true)
            {
                var picked = new List<int>();
                var baseSum = 0m;
                var canCombine = true;

                foreach (var group in candidate.groups)
                {
                    // Earlier groups in this same round take units from the front of each list.
                    // Skipping that many units per product stops a unit from being counted twice,
                    // and equal prices go to the lower product id.
                    var options = group.ProductIds
                        .Where(remainingUnits.ContainsKey)
                        .SelectMany(id => remainingUnits[id].Skip(picked.Count(p => p == id)).Select(price => (Id: id, Price: price)))
                        .OrderByDescending(option => option.Price)
                        .ThenBy(option => option.Id)
                        .Take(group.Quantity)
                        .ToList();

                    if (options.Count < group.Quantity)
                    {
                        canCombine = false;
                        break;
                    }

                    picked.AddRange(options.Select(option => option.Id));
                    baseSum += options.Sum(option => option.Price);
                }

                // A round stops the loop when any group cannot be filled or the combo would not
                // cost less than its units.
                if (!canCombine || baseSum <= candidate.promotion.DiscountValue)
                    break;

                foreach (var productId in picked)
                {
                    // Removing the first entry drops the most expensive unit. This matches what
                    // was picked, because picks always came from the front of the descending list.
                    remainingUnits[productId].RemoveAt(0);
                    remainingByProduct[productId]--;
                    promotedProductIds.Add(productId);
                }

                combos++;
                // For example, units of 12 and 8 under a combo price of 15 add 5 to this
                // candidate's discount.
                discount += baseSum - candidate.promotion.DiscountValue;
            }

            if (combos == 0)
                continue;

            total += discount;
            applied.Add(new AppliedPromotionInfo
            {
                PromotionId = candidate.promotion.Id,
                Name = candidate.promotion.Name,
                Discount = discount,
                Detail = $"Combo x{combos}: " + string.Join(", ",
                    candidate.groups.Select(group => $"elige {group.Quantity} entre " +
                        string.Join(" / ", group.ProductIds.Select(id => NameOf(id, productNames)))))
            });
        }

        foreach (var promotion in promotions.Where(p => p.Type == PromotionType.QuantityBased))
        {
            var productIds = PromotionRuleParser.ParseProductIds(promotion.ApplicableProductIds);
            // Rules with a non-positive N or M, or with M greater than N, are skipped. If M equals
            // N, no units are free.
            if (promotion.BuyQuantity <= 0 || promotion.PayQuantity <= 0 || promotion.PayQuantity > promotion.BuyQuantity)
                continue;

            var discount = 0m;
            var affected = new List<int>();

            foreach (var productId in productIds)
            {
                if (!remainingByProduct.TryGetValue(productId, out var count) || count <= 0)
                    continue;
                if (!unitByProduct.TryGetValue(productId, out var price))
                    continue;

                // Integer division counts the complete groups. With 7 units and buy 3 pay 2, there
                // are 2 groups and 2 × 1 = 2 free units.
                var freeUnits = (count / promotion.BuyQuantity) * (promotion.BuyQuantity - promotion.PayQuantity);
                if (freeUnits <= 0)
                    continue;

                discount += price * freeUnits;
                affected.Add(productId);
                promotedProductIds.Add(productId);
                // Every unit in a complete group leaves the pool, including the paid ones. In the
                // example above, 6 units are removed and 1 is left for fixed-amount discounts.
                remainingByProduct[productId] -= (count / promotion.BuyQuantity) * promotion.BuyQuantity;
            }

            if (discount <= 0m)
                continue;

            total += discount;
            applied.Add(new AppliedPromotionInfo
            {
                PromotionId = promotion.Id,
                Name = promotion.Name,
                Discount = discount,
                Detail = $"Compra {promotion.BuyQuantity} paga {promotion.PayQuantity}: " + string.Join(", ", affected.Distinct().Select(id => NameOf(id, productNames)))
            });
        }

        // This stage does not reduce the counts. A second fixed-amount promotion on the same
        // product sees the same count again.
        foreach (var promotion in promotions.Where(p => p.Type == PromotionType.FixedAmountDiscount))
        {
            var productIds = PromotionRuleParser.ParseProductIds(promotion.ApplicableProductIds);
            if (productIds.Count == 0)
                continue;

            var discount = 0m;
            var affected = new List<int>();

            foreach (var productId in productIds)
            {
                if (!remainingByProduct.TryGetValue(productId, out var count) || count <= 0)
                    continue;
                if (!unitByProduct.TryGetValue(productId, out var price))
                    continue;

                // A negative amount becomes 0, and the amount is capped at the unit price. For
                // example, 3 off a unit priced 2 gives 2 per unit.
                var unitDiscount = Math.Min(Math.Max(promotion.DiscountValue, 0m), price);
                discount += unitDiscount * count;
                affected.Add(productId);
                promotedProductIds.Add(productId);
            }

            if (discount <= 0m)
                continue;

            total += discount;
            applied.Add(new AppliedPromotionInfo
            {
                PromotionId = promotion.Id,
                Name = promotion.Name,
                Discount = discount,
                Detail = $"{promotion.DiscountValue:C} por unidad: " + string.Join(", ", affected.Distinct().Select(id => NameOf(id, productNames)))
            });
        }

        // The gross total includes extras, and it is the upper bound for the discount.
        var grossTotal = items.Sum(item =>
            (item.UnitPrice * item.Quantity) +
            (item.Extras?.Sum(extra => extra.UnitPrice * extra.Quantity) ?? 0m));

        return new PromotionCalculationResult
        {
            TotalDiscount = Math.Min(Math.Max(total, 0m), grossTotal),
            AppliedPromotions = applied,
            PromotedProductIds = promotedProductIds.OrderBy(id => id).ToList()
        };
    }

    /// <summary>
    /// Returns the supplied name, or "#" followed by the id when no usable name is found.
    /// </summary>
    private static string NameOf(int id, IReadOnlyDictionary<int, string>? names) =>
        names != null && names.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : $"#{id}";
}
