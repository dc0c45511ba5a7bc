/*
 * Reports success or failure: Success leaves ErrorMessage null, while Failure sets Succeeded to
 * false and keeps the given message.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed record ReservationNotificationResult(bool Succeeded, string? ErrorMessage = null)
{
    public static ReservationNotificationResult Success() => new(true);

    public static ReservationNotificationResult Failure(string errorMessage) => new(false, errorMessage);
}
