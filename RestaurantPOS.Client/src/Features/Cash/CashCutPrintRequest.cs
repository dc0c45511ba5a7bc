/*
 * Bundles a cash cut's figures into one immutable record and hands them to
 * PrintHelper.PrintCashCut, which does the printing. The service holds no fields.
 */
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;

namespace RestaurantPOS.Client.Features.Cash;

/// <summary>
/// When a caller omits them, Transfer defaults to zero and Movements to null, and both are
/// forwarded unchanged.
/// </summary>
public sealed record CashCutPrintRequest(
    string Title,
    DateTime Date,
    string User,
    decimal TotalSold,
    decimal Expected,
    decimal Cash,
    decimal Card,
    decimal Counted,
    decimal Difference,
    int SalesCount,
    string Observations,
    IEnumerable<CashCutProductRow> Products,
    decimal Transfer = 0m,
    IEnumerable<CashCutCashMovementRow>? Movements = null);

public sealed class CashCutPrintService
{
    public void Print(CashCutPrintRequest request)
    {
        // Arguments follow the helper's positional order. The two fixed arguments after Difference
        // always receive null and 0, so no request value reaches them.
        PrintHelper.PrintCashCut(
            request.Title,
            request.Date,
            request.User,
            request.TotalSold,
            request.Expected,
            request.Cash,
            request.Card,
            request.Counted,
            request.Difference,
            null,
            0,
            request.SalesCount,
            request.Observations,
            request.Products,
            request.Transfer,
            request.Movements);
    }
}
