using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Sends reservation notifications (confirmation, reminder) to guests. Implementations gather the relevant SMTP
/// credentials from the restaurant record and (when needed) the OS-protected credential store, then send a
/// localized plain-text message. Failures are reflected in the result rather than thrown, so a dialog flow can
/// show the reason and offer to let the user fix the credentials and retry.
/// </summary>
public interface IReservationNotificationService
{
    /// <summary>
    /// The token lets a dialog abandon a slow send; the restaurant argument supplies the SMTP
    /// settings.
    /// </summary>
    Task<ReservationNotificationResult> SendConfirmationAsync(Reservation reservation, Restaurant restaurant, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same inputs as the confirmation and reports failures the same way.
    /// </summary>
    Task<ReservationNotificationResult> SendReminderAsync(Reservation reservation, Restaurant restaurant, CancellationToken cancellationToken = default);
}
