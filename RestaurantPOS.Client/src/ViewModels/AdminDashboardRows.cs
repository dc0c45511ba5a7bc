/*
 * Immutable records holding precomputed admin dashboard rows: daily sales bars, category sales
 * shares and ranked top products.
 */
using System.Windows;

namespace RestaurantPOS.Client.ViewModels;

/// <summary>
/// Thickness, from System.Windows, carries each bar's WPF margin.
/// </summary>
public sealed record DashboardDailyBar(
    string Label,
    decimal NetSales,
    double Height,
    Thickness BarMargin,
    bool IsNegative,
    string Tooltip);

public sealed record DashboardCategoryShare(
    string Category,
    int Quantity,
    decimal NetSales,
    decimal SharePercent);

public sealed record DashboardTopProduct(
    int Rank,
    string Product,
    int Quantity,
    decimal Revenue);
