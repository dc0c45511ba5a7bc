/*
 * Immutable positional records, each holding one row of an analytics or admin report covering
 * sales channels, inventory, tables, customers, suppliers and alerts; they carry no logic and
 * compare by value.
 */
namespace RestaurantPOS.Client.Helpers;

public sealed record ChannelPerformanceRow(string Channel, int Orders, decimal NetSales, decimal AverageTicket);

public sealed record InventoryControlRow(
    string Item,
    decimal WasteQuantity,
    decimal AdjustmentQuantity,
    decimal WasteCost,
    decimal AdjustmentCost);

public sealed record TablePerformanceRow(
    string Table,
    int Services,
    int Covers,
    decimal NetSales,
    double AverageMinutes,
    decimal RevenuePerSeat);

public sealed record CustomerPerformanceRow(
    string Customer,
    int Visits,
    decimal TotalSpent,
    decimal AverageTicket,
    DateTime LastVisit);

/// <summary>
/// LastPurchase is nullable, unlike a customer's LastVisit, so consumers must handle supplier rows
/// without a purchase date.
/// </summary>
public sealed record SupplierPerformanceRow(
    string Supplier,
    int Orders,
    decimal Purchased,
    double AverageLeadDays,
    DateTime? LastPurchase);

public sealed record AdminAlertRow(
    string Severity,
    string Title,
    string Detail,
    decimal Value);
