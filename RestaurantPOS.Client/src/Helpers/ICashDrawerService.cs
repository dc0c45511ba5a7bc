/*
 * Opens the cash drawer and reports the outcome as a result.
 */
namespace RestaurantPOS.Client.Helpers;

public interface ICashDrawerService
{
    Task<CashDrawerResult> OpenAsync();
}
