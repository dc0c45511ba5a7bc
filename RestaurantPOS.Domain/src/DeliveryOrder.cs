/*
 * A delivery tied to an order. It holds its own copy of the customer's name, contact details and
 * address, plus the chosen zone, the driver, the payment type and provider, and the fee.
 * AwaitsCash combines the status, the payment fields and the cash-collected time to flag cash the
 * driver still holds.
 */
namespace RestaurantPOS.Domain;

public class DeliveryOrder
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public Guid OrderId { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? DriverId { get; set; }
    public Guid? DeliveryZoneId { get; set; }
    /// <summary>
    /// The zone's name is stored as text on the delivery, next to DeliveryZoneId.
    /// </summary>
    public string? DeliveryZoneName { get; set; }
    public string CustomerFullName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string? CustomerEmail { get; set; }
    public string? CustomerNotes { get; set; }
    public string? Street { get; set; }
    public string? HouseNumber { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public DeliveryStatus Status { get; set; }
    public DeliveryPaymentType PaymentType { get; set; }
    public DeliveryPaymentProvider PaymentProvider { get; set; }
    public DeliveryCalculationMode DeliveryCalculationMode { get; set; }
    /// <summary>
    /// The fee lives on the delivery itself, separate from DeliveryZone.DeliveryFee.
    /// </summary>
    public decimal DeliveryFee { get; set; }
    public int? EstimatedDeliveryMinutes { get; set; }
    public DateTime? ConfirmationSentAtUtc { get; set; }
    /// <summary>
    /// Any non-null value turns AwaitsCash off, whatever the status or payment fields say.
    /// </summary>
    public DateTime? CashCollectedAtUtc { get; set; }
    public string? CashCollectedByName { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>Delivered against cash at the door, and the driver has not handed it in yet.</summary>
    public bool AwaitsCash =>
        Status == DeliveryStatus.Delivered
        && PaymentType == DeliveryPaymentType.PayOnDelivery
        && PaymentProvider == DeliveryPaymentProvider.Cash
        && CashCollectedAtUtc is null;
}
