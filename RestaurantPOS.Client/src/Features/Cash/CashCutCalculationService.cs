/*
 * Computes expected register cash and the gap between counted and expected cash.
 */
namespace RestaurantPOS.Client.Features.Cash;

public static class CashCutCalculationService
{
    public static decimal CalculateExpectedCash(
        decimal openingBalance,
        decimal cashSales,
        decimal deposits,
        decimal withdrawals)
    {
        return openingBalance + cashSales + deposits - withdrawals;
    }

    public static decimal CalculateDifference(decimal countedCash, decimal expectedCash)
    {
        // A positive result is a surplus and a negative one a shortage; counted 950 against
        // expected 1000 gives -50.
        return countedCash - expectedCash;
    }
}
