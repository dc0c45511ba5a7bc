/*
 * Carries one immutable set of restaurant operating figures as a single value.
 */
namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Positional record, so equality compares all nine values.
/// </summary>
public sealed record OperationalMetricRow(
    decimal Refunds,
    int RefundCount,
    double AverageServiceMinutes,
    double AverageTableTurnMinutes,
    int Covers,
    decimal AverageTicket,
    decimal FoodCost,
    decimal GrossProfit,
    int ExternalOrders);
