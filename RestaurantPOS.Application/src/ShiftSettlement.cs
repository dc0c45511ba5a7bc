namespace RestaurantPOS.Application;

/// <summary>Everything a till close has to reconcile: payment and order counts,
/// cash, card and tip totals, and the currency they are in.</summary>
public sealed record ShiftSettlement(
    int Payments,
    int Orders,
    decimal Cash,
    decimal Card,
    decimal Tips,
    decimal CashTips,
    string Currency);
