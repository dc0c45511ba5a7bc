/*
 * Holds the data of one cash report: restaurant and register identity, a UTC reporting window,
 * optional closing and cash-count details, and computed payment, order, staff, tax and product
 * figures. Strings and lists start non-null.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed class CashReportSnapshot                                 // Version 1
{
    /// <summary>
    /// Defaults to 1, matching the version marked on the class.
    /// </summary>
    public int Version { get; set; } = 1;

    public string RestaurantName { get; set; } = "";
    public string Address { get; set; } = "";
    public string TaxNumber { get; set; } = "";
    public string VatId { get; set; } = "";
    /// <summary>
    /// Defaults to the fixed euro code, not to CurrencyInfo.ActiveCode.
    /// </summary>
    public string Currency { get; set; } = CurrencyInfo.Euro;
    public string RegisterSerial { get; set; } = "";
    public string Operator { get; set; } = "";
    public string Comment { get; set; } = "";

    public CashCountInput? CashCount { get; set; }
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    /// <summary>
    /// Nullable, unlike the window bounds, so a snapshot can exist without a closing number or
    /// time.
    /// </summary>
    public long? ClosingNumber { get; set; }
    public DateTime? ClosedAtUtc { get; set; }

    public int VoidedCount { get; set; }
    public decimal VoidedAmount { get; set; }
    public bool Reconstructed { get; set; }

    // Computed blocks.
    public decimal Cash { get; set; }
    public decimal Card { get; set; }
    public decimal Tips { get; set; }
    public decimal CashTips { get; set; }
    public int PaymentCount { get; set; }
    public int OrderCount { get; set; }
    public int SignedOrderCount { get; set; }
    public decimal UnallocatedGross { get; set; }

    public List<CashReportStaffRow> Staff { get; set; } = [];
    public List<CashReportTaxRow> TaxRows { get; set; } = [];
    public List<CashReportProductRow> Products { get; set; } = [];
}

public sealed record CashReportTaxRow(string Method, decimal Rate, decimal Net, decimal Tax,
    decimal Gross);

public sealed record CashReportProductRow(string Name, string Variant, decimal Quantity,
    decimal Gross);
