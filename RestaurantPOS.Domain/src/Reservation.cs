/*
 * A table reservation: customer contact, guest count, start time and length in minutes, a status,
 * pre-order notes, and when a confirmation was sent.
 */
namespace RestaurantPOS.Domain;

public class Reservation
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public int ReservationNumber { get; set; }
    public Guid TableId { get; set; }
    public string CustomerName { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public int GuestCount { get; set; }
    public DateTime ReservationDateTime { get; set; }
    /// <summary>
    /// Only a start and a length are stored; no end time is kept.
    /// </summary>
    public int DurationMinutes { get; set; }
    public ReservationStatus Status { get; set; }
    public string? Notes { get; set; }
    public string? PreOrderNotes { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? ConfirmationSentAtUtc { get; set; }
}
