namespace RestaurantPOS.Application;

/// <summary>Provider-neutral outcome of a notification delivery attempt.</summary>
/// <param name="Succeeded">True when the provider confirmed delivery.</param>
/// <param name="ErrorMessage">A short, customer-safe error description when the attempt failed.</param>
public sealed record ReservationNotificationResult(bool Succeeded, string? ErrorMessage = null)
{
    /// <summary>
    /// Success carries no error message.
    /// </summary>
    public static ReservationNotificationResult Success() => new(true);
    /// <summary>
    /// The message should be safe to show a customer.
    /// </summary>
    public static ReservationNotificationResult Failure(string errorMessage) => new(false, errorMessage);
}
