using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed record ReceiptTaxGroup(decimal TaxRate, decimal GrossAmount, decimal NetAmount, decimal TaxAmount);

/// <summary>
/// The receipt's VAT lines by rate. Lines stored without a tax rate (older data) are "legacy":
/// their gross is counted apart and no VAT is worked out for them.
/// </summary>
public sealed record ReceiptTaxBreakdown(
    decimal GrossAmount,
    decimal KnownTaxGrossAmount,
    decimal KnownTaxNetAmount,
    decimal KnownTaxAmount,
    decimal LegacyGrossAmount,
    IReadOnlyList<ReceiptTaxGroup> TaxGroups)
{
    public bool HasKnownTax => TaxGroups.Count > 0;
    public bool HasLegacyItems => LegacyGrossAmount != 0m;
}

public sealed class ReceiptTaxBreakdownCalculator
{
    private readonly ITaxCalculator _taxCalculator;

    public ReceiptTaxBreakdownCalculator(ITaxCalculator taxCalculator)
    {
        _taxCalculator = taxCalculator ?? throw new ArgumentNullException(nameof(taxCalculator));
    }

    /// <summary>
    /// Each line's total less the order discount (rounded per line, as in the sales report),
    /// grouped by rate in ascending order; the VAT of a group is taken out of its summed gross.
    /// The cents the per-line rounding leaves over go to the largest line, so the lines add up to
    /// the order's total (its discount rounded once on the subtotal, as the payment charges it).
    /// </summary>
    public ReceiptTaxBreakdown Calculate(IEnumerable<OrderItem> items, decimal discountPercentage)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (discountPercentage < 0m || discountPercentage > 100m)
            throw new ArgumentOutOfRangeException(nameof(discountPercentage));

        var itemList = items.ToList();
        var lines = itemList
            .Select(item => (item.TaxRate, Gross: MoneyRounding.Round(item.TotalPrice * (1m - discountPercentage / 100m))))
            .ToList();
        var subtotal = itemList.Sum(item => item.TotalPrice);
        var leftOver = subtotal - MoneyRounding.Round(subtotal * discountPercentage / 100m) - lines.Sum(line => line.Gross);
        if (leftOver != 0m)
        {
            var largest = lines.IndexOf(lines.MaxBy(line => line.Gross));
            lines[largest] = (lines[largest].TaxRate, lines[largest].Gross + leftOver);
        }

        var groups = lines
            .Where(line => line.TaxRate.HasValue)
            .GroupBy(line => line.TaxRate!.Value)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var calculation = _taxCalculator.CalculateFromGross(group.Sum(line => line.Gross), group.Key);
                return new ReceiptTaxGroup(group.Key, calculation.GrossAmount, calculation.NetAmount, calculation.TaxAmount);
            })
            .ToList();

        var legacy = lines.Where(line => !line.TaxRate.HasValue).Sum(line => line.Gross);
        var knownGross = groups.Sum(group => group.GrossAmount);
        return new ReceiptTaxBreakdown(
            knownGross + legacy,
            knownGross,
            groups.Sum(group => group.NetAmount),
            groups.Sum(group => group.TaxAmount),
            legacy,
            groups);
    }
}
