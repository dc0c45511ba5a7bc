/*
 * Immutable positional records, each holding one row of an admin period report: overall summary
 * totals, per-product menu engineering figures, per-period hour performance and per-employee
 * performance.
 */
using ClosedXML.Excel;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Money amounts are decimal and counts are int; as records, rows with equal field values compare
/// equal.
/// </summary>
public sealed record AdminSummaryRow(
    decimal GrossSales, decimal Refunds, decimal NetSales, decimal Discounts, decimal CurrentRecipeCost,
    decimal GrossProfit, int Orders, decimal AverageTicket, decimal WasteCost, decimal AdjustmentCost,
    int CancelledItems, int DrawerMovements);

public sealed record MenuEngineeringRow(
    string Product, int Quantity, decimal Revenue, decimal Cost, decimal Contribution, decimal MarginPercent, string Classification);

public sealed record HourPerformanceRow(string Period, int Orders, decimal NetSales, decimal AverageTicket);

public sealed record StaffPerformanceRow(string Employee, int Orders, decimal NetSales, decimal AverageTicket, decimal Discounts, int CancelledItems);
