/*
 * Wraps the inventory service for paid orders: ValidateStockAsync passes the stock check straight
 * through, and ProcessAsync deducts stock for a sale while turning any exception into a failed
 * InventoryProcessingResult instead of throwing.
 */
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Coordinates stock validation and deduction around a persisted payment.
/// Recipes, stock movements, and costing remain in the existing inventory service.
/// </summary>
public sealed class PaidOrderInventoryService
{
    private readonly IInventoryService _inventoryService;

    public PaidOrderInventoryService(IInventoryService inventoryService)
    {
        _inventoryService = inventoryService;
    }

    public Task<string?> ValidateStockAsync(Order order)
        => _inventoryService.ValidateOrderStockAsync(order);

    public async Task<InventoryProcessingResult> ProcessAsync(
        Order order,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Cancellation is checked only before the call; the token is not passed on, and a
            // cancellation exception is caught and reported as a failure.
            cancellationToken.ThrowIfCancellationRequested();
            await _inventoryService.ProcessSaleAsync(order);
            return InventoryProcessingResult.Success;
        }
        catch (Exception exception)
        {
            return InventoryProcessingResult.Failed(exception);
        }
    }
}

/// <summary>
/// Exception is null on success and holds the caught error on failure.
/// </summary>
public sealed record InventoryProcessingResult(bool Succeeded, Exception? Exception)
{
    public static InventoryProcessingResult Success { get; } = new(true, null);
    public static InventoryProcessingResult Failed(Exception exception) => new(false, exception);
}
