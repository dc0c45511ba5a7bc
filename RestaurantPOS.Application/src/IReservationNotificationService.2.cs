/*
 * Sends confirmation and reminder messages for a reservation. Each call takes the reservation and
 * its restaurant and returns a notification result.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IReservationNotificationService
{
    Task<ReservationNotificationResult> SendConfirmationAsync(
        Reservation reservation,
        Restaurant restaurant,
        CancellationToken cancellationToken = default);

    Task<ReservationNotificationResult> SendReminderAsync(
        Reservation reservation,
        Restaurant restaurant,
        CancellationToken cancellationToken = default);
}
