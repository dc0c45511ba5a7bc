/*
 * Answers reservation email requests when no delivery is set up. Both send methods check that the
 * reservation and restaurant are not null, then return an already completed task holding a failure
 * result with the same fixed message. The cancellation token is ignored and nothing is sent.
 */
using RestaurantPOS.Domain;
using RestaurantPOS.Application;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Provider-neutral adapter for hosts/tests that do not configure SMTP.
/// It returns an explicit failed delivery result and never attempts network I/O.
/// </summary>
public sealed class NullReservationNotificationService : IReservationNotificationService
{
    private const string NotConfiguredMessage = "Reservation email delivery is not configured.";

    public Task<ReservationNotificationResult> SendConfirmationAsync(
        Reservation reservation,
        Restaurant restaurant,
        CancellationToken cancellationToken = default)
    {
        // A null argument throws ArgumentNullException from the call itself instead of producing a
        // failure result.
        ArgumentNullException.ThrowIfNull(reservation);
        ArgumentNullException.ThrowIfNull(restaurant);
        return Task.FromResult(ReservationNotificationResult.Failure(NotConfiguredMessage));
    }

    public Task<ReservationNotificationResult> SendReminderAsync(
        Reservation reservation,
        Restaurant restaurant,
        CancellationToken cancellationToken = default)
    {
        // Same checks as the confirmation path, so both methods fail the same way.
        ArgumentNullException.ThrowIfNull(reservation);
        ArgumentNullException.ThrowIfNull(restaurant);
        return Task.FromResult(ReservationNotificationResult.Failure(NotConfiguredMessage));
    }
}
