namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Outcome of one checkout. WasOffline means the sale went to the offline outbox and still has to
/// sync; OfflineMessage then tells why.
/// </summary>
public sealed record SalesCheckoutResult(
    bool Success,
    string Message,
    bool WasOffline = false,
    string? OfflineMessage = null);
