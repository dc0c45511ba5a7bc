/*
 * Opens the cash drawer only when a payment includes cash. It turns the drawer service's reply
 * into a CashDrawerOpenResult that tells callers whether opening was needed and whether it worked.
 */
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.Features.Sales;

public sealed class SalesCashDrawerService
{
    private readonly ICashDrawerService _cashDrawerService;

    public SalesCashDrawerService(ICashDrawerService cashDrawerService)
    {
        _cashDrawerService = cashDrawerService;
    }

    public async Task<CashDrawerOpenResult> OpenForCashPaymentAsync(decimal cashAmount, CancellationToken cancellationToken = default)
    {
        // A zero or negative cash amount skips the drawer and counts as success.
        if (cashAmount <= decimal.Zero)
        {
            return CashDrawerOpenResult.NotRequired;
        }

        // Cancellation is checked only before the call, because OpenAsync takes no token.
        cancellationToken.ThrowIfCancellationRequested();
        var result = await _cashDrawerService.OpenAsync();
        return result.Success ? CashDrawerOpenResult.Opened : CashDrawerOpenResult.Failed(result.Message);
    }
}

/// <summary>
/// Of the three factories, only Failed carries a message.
/// </summary>
public sealed record CashDrawerOpenResult(bool Required, bool Succeeded, string? Message)
{
    public static CashDrawerOpenResult NotRequired { get; } = new(false, true, null);
    public static CashDrawerOpenResult Opened { get; } = new(true, true, null);

    public static CashDrawerOpenResult Failed(string? message)
    {
        return new CashDrawerOpenResult(true, false, message);
    }
}
