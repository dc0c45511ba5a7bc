/*
 * Checks splitting gross amounts into net and tax, the receipt's grouping by rate after a
 * discount, and rounding to the active currency's decimals.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class TaxTests
{
    [Fact]
    public void GrossIsSplitIntoNetAndTax()
    {
        // With 11.90 gross at 19 %, net is 11.90 / 1.19 = 10.00, leaving 1.90 tax.
        var calculation = new TaxCalculator().CalculateFromGross(11.90m, 19m);
        Assert.Equal(10.00m, calculation.NetAmount);
        Assert.Equal(1.90m, calculation.TaxAmount);
        Assert.Equal(0m, new TaxCalculator().CalculateFromGross(5m, 0m).TaxAmount);
    }

    [Fact]
    public void ReceiptBreakdownGroupsLinesByRateAfterTheDiscountAndKeepsLegacyLinesApart()
    {
        OrderItem Line(decimal unitPrice, int quantity, decimal? rate) =>
            new() { UnitPrice = unitPrice, Quantity = quantity, TaxRate = rate };

        // The 10 is a percentage discount applied to every line, including the one with no rate,
        // so 3.00 becomes 2.70 in the legacy amount and joins no group.
        var breakdown = new ReceiptTaxBreakdownCalculator(new TaxCalculator()).Calculate(
            [Line(11.90m, 2, 19m), Line(10.70m, 1, 7m), Line(5.00m, 1, 19m), Line(3.00m, 1, null)],
            10m);

        // Groups come out in ascending rate order.
        Assert.Equal([7m, 19m], breakdown.TaxGroups.Select(g => g.TaxRate));
        var full = breakdown.TaxGroups[1];
        Assert.Equal(25.92m, full.GrossAmount);   // (23.80 + 5.00) less 10 %
        // 25.92 × 19 / 119 ≈ 4.14, so the net is 21.78.
        Assert.Equal(4.14m, full.TaxAmount);
        Assert.Equal(full.GrossAmount - full.TaxAmount, full.NetAmount);
        Assert.Equal(9.63m, breakdown.TaxGroups[0].GrossAmount);
        Assert.Equal(2.70m, breakdown.LegacyGrossAmount);
        Assert.True(breakdown.HasKnownTax && breakdown.HasLegacyItems);
        Assert.Equal(25.92m + 9.63m + 2.70m, breakdown.GrossAmount);
    }

    [Fact]
    public void MoneyIsRoundedToTheActiveCurrency()
    {
        try
        {
            CurrencyInfo.Activate(" iqd ", "IQ");
            Assert.Equal(0, MoneyRounding.Decimals);
            Assert.Equal(1251m, MoneyRounding.Round(1250.5m));
            Assert.False(CurrencyInfo.VatEnabled);

            CurrencyInfo.Activate("EUR", "DE");
            Assert.Equal(12.35m, MoneyRounding.Round(12.345m));
            Assert.True(CurrencyInfo.VatEnabled);
        }
        finally
        {
            // The finally block resets the static currency even when an assertion fails, so later
            // tests don't run on this currency.
            CurrencyInfo.Activate(CurrencyInfo.Euro, "DE");
        }
    }
}
