/*
 * Immutable record holding one staff member's payment count and cash, card and tip totals.
 */
namespace RestaurantPOS.Application;

public sealed record CashReportStaffRow(
    string Name,
    int    Payments,
    decimal Cash,
    decimal Card,
    decimal Tips);
