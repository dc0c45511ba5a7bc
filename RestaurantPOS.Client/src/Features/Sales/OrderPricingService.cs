/*
 * Computes order subtotals, a manual discount capped at the base total, and its display label.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Domain service for sale totals. Extras are part of every order line, so they
/// cannot be omitted from due and paid calculations.
/// </summary>
public sealed class OrderPricingService
{
    /// <summary>
    /// Cancelled lines are skipped; each extra uses its own quantity, e.g. 2 × 50 plus one extra at
    /// 10 gives 110.
    /// </summary>
    public decimal CalculateSubtotal(IEnumerable<OrderItem> items) =>
        items
            .Where(item => item.Status != ItemStatus.Cancelled)
            .Sum(item =>
            {
                decimal lineBase = item.UnitPrice * item.Quantity;
                decimal extrasBase = item.Extras?.Sum(extra => extra.UnitPrice * extra.Quantity) ?? 0m;
                return lineBase + extrasBase;
            });

    public decimal CalculateManualDiscount(decimal baseTotal, OrderDiscountType type, decimal value)
    {
        // A zero or negative base or discount value gives no discount.
        if (baseTotal <= 0m || value <= 0m) return 0m;

        decimal amount = type switch
        {
            OrderDiscountType.Percent => baseTotal * (value / 100m),
            OrderDiscountType.FixedAmount => value,
            _ => 0m
        };

        // Clamped to the base and rounded away from zero: 12.5% of 80 is 10.00, and a fixed 100 on
        // a base of 80 becomes 80.
        return decimal.Round(Math.Clamp(amount, 0m, baseTotal), 2, MidpointRounding.AwayFromZero);
    }

    public string BuildDiscountLabel(OrderDiscountType type, decimal value, decimal amount)
    {
        // No label when no discount amount applies; the fixed amount is formatted as currency in
        // the current culture.
        if (amount <= 0m) return string.Empty;
        return type switch
        {
            OrderDiscountType.Percent => $"Descuento {value:0.##}%",
            OrderDiscountType.FixedAmount => $"Descuento {value:C}",
            _ => "Descuento"
        };
    }
}
