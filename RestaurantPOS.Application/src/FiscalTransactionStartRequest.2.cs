/*
 * Identifies the order, restaurant, time and operation for a fiscal start.
 */
namespace RestaurantPOS.Application;

public sealed record FiscalTransactionStartRequest(
    Guid OrderId,
    int OrderNumber,
    Guid RestaurantId,
    DateTime RequestedAtUtc,
    Guid OperationId);
