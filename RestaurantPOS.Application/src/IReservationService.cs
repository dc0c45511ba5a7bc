/*
 * Declares reservation lookup by id, restaurant or table, plus create, update and cancel,
 * recording when a confirmation was sent, and a table conflict check.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IReservationService
{
    Task<Reservation?> GetByIdAsync(Guid reservationId);
    Task<IEnumerable<Reservation>> GetByRestaurantIdAsync(Guid restaurantId);
    Task<IEnumerable<Reservation>> GetByTableIdAsync(Guid tableId);
    Task<Reservation> CreateAsync(Reservation reservation);
    Task UpdateAsync(Reservation reservation);
    Task CancelAsync(Guid reservationId);
    Task MarkConfirmationSentAsync(Guid reservationId, DateTime sentAtUtc);
    /// <summary>
    /// The window is a start time plus a length in minutes; excludeReservationId lets a booking
    /// being edited skip a match against itself.
    /// </summary>
    Task<bool> HasConflictAsync(Guid restaurantId, Guid tableId, DateTime reservationDateTime, int durationMinutes, Guid? excludeReservationId = null);
}
