/*
 * Turns one counter order into values ready for display, deriving button state, labels and a
 * summary line from its status, number and item counts.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.ViewModels;

public sealed class CounterOrderRow
{
    public int     OrderId            { get; set; }
    public int?    OrderNumber        { get; set; }
    public OrderStatus Status         { get; set; }
    public string  CustomerName       { get; set; } = string.Empty;
    public DateTime CreatedAt         { get; set; }
    public decimal  Total             { get; set; }
    public int     ItemCount          { get; set; }
    public int     PendingSendCount   { get; set; }
    public int     SentCount          { get; set; }
    public int     InPreparationCount { get; set; }
    public int     ReadyCount         { get; set; }
    public string  Progress           { get; set; } = string.Empty;

    /// <summary>
    /// Paid or Closed both count as paid; CanCharge and CanCancel hold only when the order is
    /// neither paid nor cancelled.
    /// </summary>
    public bool   IsPaid     => Status is OrderStatus.Paid or OrderStatus.Closed;
    public bool   IsCancelled => Status == OrderStatus.Cancelled;
    public bool   CanCharge  => !IsPaid && !IsCancelled;
    public bool   CanCancel  => !IsPaid && !IsCancelled;

    public string ChargeButtonText =>
        IsPaid ? "Pagado" : IsCancelled ? "Cancelado" : "Cobrar";

    /// <summary>
    /// Falls back to OrderId when OrderNumber is null, e.g. OrderId 57 shows "#57".
    /// </summary>
    public string DisplayNumber =>
        OrderNumber.HasValue ? $"#{OrderNumber.Value}" : $"#{OrderId}";

    public string CustomerDisplay =>
        !string.IsNullOrWhiteSpace(CustomerName) ? CustomerName : "Sin referencia";

    /// <summary>
    /// SentCount and InPreparationCount do not appear in this summary.
    /// </summary>
    public string Detail =>
        $"{ItemCount} prod. | {PendingSendCount} pendientes | {ReadyCount} listos";
}
