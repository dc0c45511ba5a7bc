/*
 * Checks DiscountedSalesReportCalculator, which takes each order's discount percentage off each
 * line. It then sums the gross per tax rate, sorted ascending, across all the orders.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class SalesReportTests
{
    private static Order NewOrder(decimal discount, params (decimal Price, int Quantity, decimal Rate)[] lines) => new()
    {
        DiscountPercentage = discount,
        Items = lines.Select(l => new OrderItem { UnitPrice = l.Price, Quantity = l.Quantity, TaxRate = l.Rate }).ToList(),
    };

    [Fact]
    public void DiscountedSalesAreSummedPerRateOverAllOrders()
    {
        var calculator = new DiscountedSalesReportCalculator();
        // 15% off: 1 × 20.00 gives 17.00 at 19%, and 2 × 10.70 = 21.40 gives 18.19 at 7%.
        var first = NewOrder(15m, (20.00m, 1, 19m), (10.70m, 2, 7m));
        // Undiscounted, so the full 11.90 joins the 19% group.
        var second = NewOrder(0m, (11.90m, 1, 19m));

        var report = calculator.CalculateTax([first, second]);

        Assert.Equal(17.00m, calculator.CalculateItemSales(first, first.Items[0]));
        Assert.Equal([7m, 19m], report.TaxGroups.Select(g => g.TaxRate));
        Assert.Equal(17.00m + 11.90m, report.TaxGroups[1].GrossAmount);
        Assert.Equal(18.19m, report.TaxGroups[0].GrossAmount);
        Assert.Equal(17.00m + 11.90m + 18.19m, report.GrossAmount);
        // A discount above 100% is refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => calculator.CalculateItemSales(NewOrder(120m), first.Items[0]));
    }
}
