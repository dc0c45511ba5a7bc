/*
 * Produces sales report figures for discounted orders. CalculateTax passes each order's items and
 * discount percentage through one shared receipt tax breakdown calculator, then merges the
 * per-order breakdowns into one by summing the totals and combining tax groups by rate.
 * CalculateItemSales returns one item's price after its order's discount, rounded with
 * MoneyRounding.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed class DiscountedSalesReportCalculator
{
    private readonly ReceiptTaxBreakdownCalculator _taxCalculator =
        new(new TaxCalculator());

    public ReceiptTaxBreakdown CalculateTax(
        IEnumerable<Order> orders)
    {
        ArgumentNullException.ThrowIfNull(orders);

        // Both lists are built up front, so the five Sum passes and the SelectMany below reuse the
        // same per-order breakdowns instead of recalculating them.
        var orderBreakdowns = orders.ToList().Select(order =>
            _taxCalculator.Calculate(
                order.Items,
                order.DiscountPercentage)).ToList();

        // Groups from different orders that share a TaxRate become one group with summed gross,
        // net and tax amounts, sorted by ascending rate.
        var taxGroups = orderBreakdowns
            .SelectMany(breakdown => breakdown.TaxGroups)
            .GroupBy(group => group.TaxRate)
            .Select(group => new ReceiptTaxGroup(
                group.Key,
                group.Sum(item => item.GrossAmount),
                group.Sum(item => item.NetAmount),
                group.Sum(item => item.TaxAmount)))
            .OrderBy(group => group.TaxRate)
            .ToList();

        return new ReceiptTaxBreakdown(
            orderBreakdowns.Sum(item =>
                item.GrossAmount),

            orderBreakdowns.Sum(item =>
                item.KnownTaxGrossAmount),

            orderBreakdowns.Sum(item =>
                item.KnownTaxNetAmount),

            orderBreakdowns.Sum(item =>
                item.KnownTaxAmount),

            orderBreakdowns.Sum(item =>
                item.LegacyGrossAmount),

            taxGroups);
    }
    public decimal CalculateItemSales(
        Order order,
        OrderItem item)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(item);

        // The range check applies to the percentage as stored on the order.
        var discountPercentage =
            order.DiscountPercentage;

        if (discountPercentage < 0m ||
            discountPercentage > 100m)
        {
            throw new ArgumentOutOfRangeException(
                nameof(order.DiscountPercentage));
        }

        // Example: a 15% discount gives 0.85, so a TotalPrice of 20.00 becomes 17.00 before
        // rounding.
        var discountMultiplier =
            1m - (discountPercentage / 100m);

        return MoneyRounding.Round(
            item.TotalPrice * discountMultiplier);
    }
}
