namespace RestaurantPOS.Application;
/// <summary>Provider-neutral request to open a fiscal transaction for a single order.</summary>
public sealed record FiscalTransactionStartRequest(Guid OrderId, int OrderNumber, Guid RestaurantId, DateTime RequestedAtUtc, Guid OperationId);
