/*
 * Implements reservation notifications without sending anything. Each method validates its
 * arguments and returns an already completed failure result carrying the same not-configured
 * message.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>Indicates that reservation emails are not configured in this build.</summary>
public sealed class NullReservationNotificationService : IReservationNotificationService
{
    private const string NotConfiguredMessage = "Reservation email delivery is not configured.";

    public Task<ReservationNotificationResult> SendConfirmationAsync(
        Reservation reservation,
        Restaurant restaurant,
        CancellationToken cancellationToken = default)
    {
        // Null arguments throw ArgumentNullException directly from the call rather than faulting
        // the returned task, and the cancellation token is not used.
        ArgumentNullException.ThrowIfNull(reservation);
        ArgumentNullException.ThrowIfNull(restaurant);

        return Task.FromResult(ReservationNotificationResult.Failure(NotConfiguredMessage));
    }

    public Task<ReservationNotificationResult> SendReminderAsync(
        Reservation reservation,
        Restaurant restaurant,
        CancellationToken cancellationToken = default)
    {
        // Same checks as SendConfirmationAsync, so a reminder also fails with the not-configured
        // message for any non-null input.
        ArgumentNullException.ThrowIfNull(reservation);
        ArgumentNullException.ThrowIfNull(restaurant);

        return Task.FromResult(ReservationNotificationResult.Failure(NotConfiguredMessage));
    }
}
