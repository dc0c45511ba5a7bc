/*
 * Reads reservations by id, restaurant or table. It also creates, updates and cancels them, and
 * records when a confirmation was sent.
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
    /// Checks one table for an overlap from a start time and a duration in minutes.
    /// excludeReservationId lets an existing reservation be left out of the check.
    /// </summary>
    Task<bool> HasConflictAsync(
        Guid restaurantId,
        Guid tableId,
        DateTime reservationDateTime,
        int durationMinutes,
        Guid? excludeReservationId = null);

}
