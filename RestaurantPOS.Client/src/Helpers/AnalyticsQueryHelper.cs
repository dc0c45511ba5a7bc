/*
 * Holds analytics results: two small records for daily and per-category sales rows, and a result
 * class that groups a summary with one list per analytics section.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

public sealed record DashboardDailySalesRow(DateTime Date, decimal NetSales);
public sealed record DashboardCategorySalesRow(string Category, int Quantity, decimal NetSales);

/// <summary>
/// All properties are init-only and start non-null, so an object initializer that sets only some
/// sections leaves the rest as empty lists.
/// </summary>
public sealed class AdminAnalyticsResult
{
    /// <summary>
    /// The default passes zero for all twelve positional values, so an unset summary is never null.
    /// </summary>
    public AdminSummaryRow Summary { get; init; } = new(0m, 0m, 0m, 0m, 0m, 0m, 0, 0m, 0m, 0m, 0, 0);
    public List<MenuEngineeringRow> Menu { get; init; } = [];
    public List<HourPerformanceRow> Hours { get; init; } = [];
    public List<StaffPerformanceRow> Staff { get; init; } = [];
    public List<ChannelPerformanceRow> Channels { get; init; } = [];
    public List<InventoryControlRow> Inventory { get; init; } = [];
    public List<TablePerformanceRow> Tables { get; init; } = [];
    public List<CustomerPerformanceRow> Customers { get; init; } = [];
    public List<SupplierPerformanceRow> Suppliers { get; init; } = [];
    public List<AdminAlertRow> Alerts { get; init; } = [];
    public List<DashboardDailySalesRow> DailySales { get; init; } = [];
    public List<DashboardCategorySalesRow> CategorySales { get; init; } = [];
}
