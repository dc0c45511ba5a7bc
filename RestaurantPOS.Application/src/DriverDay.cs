/*
 * Shapes one driver's day for the driver cards. Every total is recomputed on each read from the
 * Deliveries and Settlements lists: money figures count only delivered orders, and the on-the-road
 * figures count deliveries still out.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>One delivery shaped for the driver cards.</summary>
public sealed record DriverDelivery(
    Guid OrderId,
    int OrderNumber,
    DateTime TimeUtc,
    string CustomerName,
    string? Address,
    DeliveryStatus Status,
    DeliveryPaymentType PaymentType,
    DeliveryPaymentProvider Provider,
    decimal Amount,
    decimal DriverTip);

/// <summary>
/// A single driver with today's deliveries and cash-in record, and the totals derived from them.
/// </summary>
public sealed record DriverDay(
    Guid DriverId,
    string DriverName,
    bool IsActive,
    IReadOnlyList<DriverDelivery> Deliveries,
    IReadOnlyList<DriverSettlement> Settlements)
{
    /// <summary>
    /// Only Delivered rows feed the money totals, so deliveries in any other status add nothing to
    /// them.
    /// </summary>
    private IEnumerable<DriverDelivery> Done =>
        Deliveries.Where(d => d.Status == DeliveryStatus.Delivered);

    public int DeliveredCount => Done.Count();
    public decimal DeliveredTotal => Done.Sum(d => d.Amount);
    /// <summary>
    /// Pay-on-delivery with the Cash provider is what the driver must hand in; PaidOnline amounts
    /// count toward Online whatever their provider.
    /// </summary>
    public decimal Cash => Done.Where(d => d.PaymentType == DeliveryPaymentType.PayOnDelivery && d.Provider == DeliveryPaymentProvider.Cash).Sum(d => d.Amount);
    public decimal Card => Done.Where(d => d.PaymentType == DeliveryPaymentType.PayOnDelivery && d.Provider == DeliveryPaymentProvider.Card).Sum(d => d.Amount);
    public decimal Online => Done.Where(d => d.PaymentType == DeliveryPaymentType.PaidOnline).Sum(d => d.Amount);
    public decimal DriverTips => Done.Sum(d => d.DriverTip);
    public int OnTheRoadCount => Deliveries.Count(d => d.Status == DeliveryStatus.OutForDelivery);
    public decimal OnTheRoadValue => Deliveries.Where(d => d.Status == DeliveryStatus.OutForDelivery).Sum(d => d.Amount);
    public decimal HandedIn => Settlements.Sum(s => s.HandedIn);
    /// <summary>
    /// Tips are not included, and this goes negative when more is handed in than was taken, e.g.
    /// Cash 50 and HandedIn 60 gives -10.
    /// </summary>
    public decimal StillToHandIn => Cash - HandedIn;
}
