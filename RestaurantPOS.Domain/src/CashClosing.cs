/*
 * Rows for cash-register closings, the register's identity and business receipts. Each is keyed by
 * Guid and tied to a restaurant.
 */
namespace RestaurantPOS.Domain;

public class CashClosing
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public Guid CashRegisterId { get; set; }
    /// <summary>
    /// The register's serial number is copied onto the closing as text, beside CashRegisterId.
    /// </summary>
    public string CashRegisterSerialNumber { get; set; } = "";
    public long ClosingNumber { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// The closing's report is held as JSON text; nothing in this class reads or checks its shape.
    /// </summary>
    public string ReportSnapshotJson { get; set; } = "";
}

public class CashRegisterIdentity
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public string SerialNumber { get; set; } = "";
    public string SoftwareBrand { get; set; } = "";
    public string SoftwareVersion { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
}

public class BusinessReceipt
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public Guid OrderId { get; set; }
    public Guid PaymentId { get; set; }
    public long InvoiceNumber { get; set; }
    public string CustomerName { get; set; } = "";
    public string? CustomerAddress { get; set; }
    public DateTime ServiceDate { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
