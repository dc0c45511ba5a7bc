/*
 * Stores and manages table reservations for each restaurant: lookups by id, restaurant or table,
 * booking, editing, cancelling and recording when a confirmation was sent. Writes call the
 * ManageReservations permission check and a restaurant check. Create and update both go through
 * ValidateAsync, which checks fields, an active restaurant and a non-deleted table of that
 * restaurant, then asks HasConflictAsync whether the table is already booked for an overlapping
 * time. New bookings get the next per-restaurant ReservationNumber and start as Confirmed.
 * Optional text is trimmed, and blank values are stored as null.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class ReservationService : IReservationService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public ReservationService(
        AppDbContext context,
        IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    public async Task<Reservation?> GetByIdAsync(Guid reservationId)
    {
        var reservation = await _context.Reservations
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == reservationId);

        if (reservation is not null)
        {
            _authorization.RequireRestaurant(reservation.RestaurantId);
        }

        return reservation;
    }

    public async Task<IEnumerable<Reservation>> GetByRestaurantIdAsync(
        Guid restaurantId)
    {
        _authorization.RequireRestaurant(restaurantId);

        return await _context.Reservations
            .AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId)
            .OrderBy(x => x.ReservationDateTime)
            .ThenBy(x => x.ReservationNumber)
            .ToListAsync();
    }

    public async Task<IEnumerable<Reservation>> GetByTableIdAsync(Guid tableId)
    {
        // The table is loaded first so that its RestaurantId drives the restaurant check; a
        // deleted table is reported as not found. Results are filtered by that restaurant as well
        // as the table and ordered by time, then by number.
        var table = await _context.Tables
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == tableId);

        if (table is null || table.IsDeleted)
        {
            throw new InvalidOperationException("Table was not found.");
        }

        _authorization.RequireRestaurant(table.RestaurantId);

        return await _context.Reservations
            .AsNoTracking()
            .Where(x =>
                x.RestaurantId == table.RestaurantId &&
                x.TableId == tableId)
            .OrderBy(x => x.ReservationDateTime)
            .ThenBy(x => x.ReservationNumber)
            .ToListAsync();
    }

    public async Task<Reservation> CreateAsync(Reservation reservation)
    {
        ArgumentNullException.ThrowIfNull(reservation);

        _authorization.RequirePermission(
            AppPermission.ManageReservations);

        _authorization.RequireRestaurant(reservation.RestaurantId);

        // Setting Confirmed before validation makes ValidateAsync treat the booking as active, so
        // the table conflict check always runs for a new booking, whatever status was sent.
        reservation.Status = ReservationStatus.Confirmed;
        await ValidateAsync(reservation, false);

        // The new number is the restaurant's highest number plus one: with numbers up to 41 the
        // booking gets 42. For a restaurant with no bookings, the nullable maximum is null, which
        // becomes 0, so the first number is 1.
        var lastNumber = await _context.Reservations
            .Where(x => x.RestaurantId == reservation.RestaurantId)
            .MaxAsync(x => (int?)x.ReservationNumber) ?? 0;

        reservation.ReservationNumber = lastNumber + 1;
        reservation.CustomerName = reservation.CustomerName.Trim();
        reservation.Phone = NormalizeOptionalText(reservation.Phone);
        reservation.Email = NormalizeOptionalText(reservation.Email);
        reservation.PreOrderNotes = NormalizeOptionalText(reservation.PreOrderNotes);
        reservation.Notes = NormalizeOptionalText(reservation.Notes);
        // New bookings always start as Confirmed, whatever status the caller sent.
        reservation.Status = ReservationStatus.Confirmed;

        // A creation time supplied by the caller is kept; only the default value is replaced with
        // the current UTC time.
        if (reservation.CreatedAtUtc == default)
        {
            reservation.CreatedAtUtc = DateTime.UtcNow;
        }

        await _context.Reservations.AddAsync(reservation);
        await _context.SaveChangesAsync();

        return reservation;
    }

    public async Task UpdateAsync(Reservation reservation)
    {
        ArgumentNullException.ThrowIfNull(reservation);

        _authorization.RequirePermission(
            AppPermission.ManageReservations);

        _authorization.RequireRestaurant(reservation.RestaurantId);

        var existing = await _context.Reservations
            .FirstOrDefaultAsync(x => x.Id == reservation.Id);

        if (existing is null)
        {
            throw new InvalidOperationException(
                "Reservation was not found.");
        }

        // The checks above used the incoming RestaurantId, so comparing it with the stored row
        // keeps the booking in its original restaurant.
        if (existing.RestaurantId != reservation.RestaurantId)
        {
            throw new InvalidOperationException(
                "A reservation cannot be moved to another restaurant.");
        }

        // Passing true makes the conflict check exclude this reservation's own Id, so an unchanged
        // time does not clash with itself. The incoming Status is what gets checked, so an edit to
        // Cancelled, NoShow or Completed skips the conflict check.
        await ValidateAsync(reservation, true);

        existing.TableId = reservation.TableId;
        existing.CustomerName = reservation.CustomerName.Trim();
        existing.Phone = NormalizeOptionalText(reservation.Phone);
        existing.Email = NormalizeOptionalText(reservation.Email);
        existing.GuestCount = reservation.GuestCount;
        existing.ReservationDateTime = reservation.ReservationDateTime;
        existing.DurationMinutes = reservation.DurationMinutes;
        existing.PreOrderNotes = NormalizeOptionalText(reservation.PreOrderNotes);
        existing.Notes = NormalizeOptionalText(reservation.Notes);
        // ReservationNumber and CreatedAtUtc are not copied, so they keep their stored values,
        // while the status is taken from the caller as sent.
        existing.Status = reservation.Status;

        await _context.SaveChangesAsync();
    }

    public async Task MarkConfirmationSentAsync(
        Guid reservationId,
        DateTime sentAtUtc)
    {
        _authorization.RequirePermission(AppPermission.ManageReservations);

        var reservation = await _context.Reservations.FirstOrDefaultAsync(
            x => x.Id == reservationId);

        if (reservation is null)
        {
            throw new InvalidOperationException("Reservation was not found.");
        }

        _authorization.RequireRestaurant(reservation.RestaurantId);
        // The time is stored in UTC: a Utc value is kept as it is, while a Local or Unspecified
        // value goes through ToUniversalTime, which treats Unspecified as local time.
        reservation.ConfirmationSentAtUtc = sentAtUtc.Kind == DateTimeKind.Utc
            ? sentAtUtc
            : sentAtUtc.ToUniversalTime();

        await _context.SaveChangesAsync();
    }

    public async Task CancelAsync(Guid reservationId)
    {
        _authorization.RequirePermission(
            AppPermission.ManageReservations);

        var reservation = await _context.Reservations
            .FirstOrDefaultAsync(x => x.Id == reservationId);

        if (reservation is null)
        {
            throw new InvalidOperationException(
                "Reservation was not found.");
        }

        _authorization.RequireRestaurant(reservation.RestaurantId);

        // Cancelling only changes the status and keeps the row; HasConflictAsync ignores cancelled
        // bookings, so the table becomes free for that time.
        reservation.Status = ReservationStatus.Cancelled;

        await _context.SaveChangesAsync();
    }

    public async Task<bool> HasConflictAsync(
        Guid restaurantId,
        Guid tableId,
        DateTime reservationDateTime,
        int durationMinutes,
        Guid? excludeReservationId = null)
    {
        // Also called by ValidateAsync. excludeReservationId leaves the reservation being edited
        // out of the search, so the comparison against it matches every row when it is null.
        _authorization.RequireRestaurant(restaurantId);

        if (durationMinutes <= 0)
        {
            throw new InvalidOperationException(
                "Reservation duration must be greater than zero.");
        }

        // Time ranges are half-open: two bookings overlap when each starts before the other ends.
        // An existing 19:00 booking of 90 minutes ends at 20:30, so a request at 20:00 for 60
        // minutes, ending at 21:00, conflicts, while one starting at 20:30 does not.
        var requestedEnd = reservationDateTime.AddMinutes(durationMinutes);

        // Bookings that are Cancelled, NoShow or Completed no longer hold the table and are
        // ignored; a booking in any other status counts.
        return await _context.Reservations
            .AsNoTracking()
            .AnyAsync(existing =>
                existing.RestaurantId == restaurantId
                && existing.TableId == tableId
                && existing.Id != excludeReservationId
                && existing.Status != ReservationStatus.Cancelled
                && existing.Status != ReservationStatus.NoShow
                && existing.Status != ReservationStatus.Completed
                && existing.ReservationDateTime < requestedEnd
                && reservationDateTime
                    < existing.ReservationDateTime.AddMinutes(
                        existing.DurationMinutes));
    }

    /// <summary>
    /// Throws InvalidOperationException at the first rule that fails. Field checks come first, then
    /// the restaurant and table lookups, and the conflict check runs last, once the duration and
    /// table are known to be valid.
    /// </summary>
    private async Task ValidateAsync(
        Reservation reservation,
        bool isUpdate)
    {
        if (reservation.RestaurantId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "Restaurant is required.");
        }

        if (reservation.TableId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "Table is required.");
        }

        if (string.IsNullOrWhiteSpace(reservation.CustomerName))
        {
            throw new InvalidOperationException(
                "Customer name is required.");
        }

        if (reservation.CustomerName.Trim().Length > 200)
        {
            throw new InvalidOperationException(
                "Customer name is too long.");
        }

        if (reservation.GuestCount <= 0)
        {
            throw new InvalidOperationException(
                "Guest count must be greater than zero.");
        }

        if (reservation.DurationMinutes <= 0)
        {
            throw new InvalidOperationException(
                "Reservation duration must be greater than zero.");
        }

        // 1440 minutes is 24 hours, so accepted durations run from 1 to 1440 minutes.
        if (reservation.DurationMinutes > 1440)
        {
            throw new InvalidOperationException(
                "Reservation duration cannot exceed 24 hours.");
        }

        var restaurantExists = await _context.Restaurants
            .AsNoTracking()
            .AnyAsync(x =>
                x.Id == reservation.RestaurantId &&
                x.IsActive);

        if (!restaurantExists)
        {
            throw new InvalidOperationException(
                "Restaurant was not found.");
        }

        // The table must belong to the reservation's restaurant; a table of another restaurant and
        // a deleted table get the same not-found error.
        var table = await _context.Tables
            .AsNoTracking()
            .FirstOrDefaultAsync(x =>
                x.Id == reservation.TableId &&
                x.RestaurantId == reservation.RestaurantId);

        if (table is null || table.IsDeleted)
        {
            throw new InvalidOperationException(
                "Table was not found.");
        }

        // These limits are measured before NormalizeOptionalText trims the values, so surrounding
        // spaces count toward the length.
        if (reservation.Phone?.Length > 50)
        {
            throw new InvalidOperationException(
                "Phone number is too long.");
        }

        if (reservation.Email?.Length > 320)
        {
            throw new InvalidOperationException(
                "Email address is too long.");
        }

        if (reservation.PreOrderNotes?.Length > 4000)
        {
            throw new InvalidOperationException(
                "Pre-order notes are too long.");
        }

        if (reservation.Notes?.Length > 4000)
        {
            throw new InvalidOperationException(
                "Reservation notes are too long.");
        }

        // Bookings in these statuses do not hold the table, so they skip the conflict check; for
        // example, a completed booking can still be edited even if its time slot is now taken.
        if (reservation.Status == ReservationStatus.Cancelled
            || reservation.Status == ReservationStatus.NoShow
            || reservation.Status == ReservationStatus.Completed)
        {
            return;
        }

        var hasConflict = await HasConflictAsync(
            reservation.RestaurantId,
            reservation.TableId,
            reservation.ReservationDateTime,
            reservation.DurationMinutes,
            isUpdate ? reservation.Id : null);

        if (hasConflict)
        {
            throw new InvalidOperationException(
                "The selected table already has a reservation during this time.");
        }
    }

    private static string? NormalizeOptionalText(string? value)
    {
        // Blank or whitespace-only text becomes null and any other text is trimmed, so "  " is
        // stored as null and " Window seat " as "Window seat".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
