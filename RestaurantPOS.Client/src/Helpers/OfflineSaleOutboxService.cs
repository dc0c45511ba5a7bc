/*
 * Data shapes for sales recorded while offline and queued for later sync: an outbox entry wraps
 * one sale payload with its terminal, timestamps, status and last error, and the payload carries
 * line items that each carry their extras. OfflineOutboxStore is the root object holding the list
 * of entries.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Helpers;

public enum OfflineOutboxStatus
{
    Pending,
    Syncing,
    Synced,
    Failed
}

public sealed class OfflineSaleOutboxItem
{
    /// <summary>
    /// Each new instance gets a fresh random identifier unless a value is assigned afterwards.
    /// </summary>
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public string TerminalCode { get; set; } = string.Empty;
    /// <summary>
    /// Local time from DateTime.Now, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public OfflineOutboxStatus Status { get; set; }
    public DateTime? SyncedAt { get; set; }
    public string? LastError { get; set; }
    public OfflineSalePayload Sale { get; set; } = new();
}

public sealed class OfflineSalePayload
{
    /// <summary>
    /// Nullable, so a payload can exist with no server order id set.
    /// </summary>
    public int? ServerOrderId { get; set; }
    public string PaymentMethod { get; set; } = "Efectivo";
    public int? CashierUserId { get; set; }
    public int? WaiterUserId { get; set; }
    /// <summary>
    /// Cash, card and transfer amounts are separate fields, so one sale can hold a split payment.
    /// </summary>
    public decimal CashAmount { get; set; }
    public decimal CardAmount { get; set; }
    public decimal TransferAmount { get; set; }
    public decimal Tip { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public decimal PromotionDiscountAmount { get; set; }
    public OrderDiscountType DiscountType { get; set; }
    public decimal DiscountValue { get; set; }
    public decimal DiscountAmount { get; set; }
    public string ReferenceFolio { get; set; } = string.Empty;
    /// <summary>
    /// The folio is held both as a number and as text.
    /// </summary>
    public int LocalFolioNumber { get; set; }
    public string LocalFolioText { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? ClosedAt { get; set; }
    public List<OfflineSaleItemLine> Items { get; set; } = [];
}

public sealed class OfflineSaleItemLine
{
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public string? Notes { get; set; }
    public List<OfflineSaleExtraLine> Extras { get; set; } = [];
}

public sealed class OfflineSaleExtraLine
{
    public int ExtraId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}

/// <summary>
/// Internal container whose only member is the list of outbox entries.
/// </summary>
internal sealed class OfflineOutboxStore
{
    public List<OfflineSaleOutboxItem> Items { get; set; } = [];
}
