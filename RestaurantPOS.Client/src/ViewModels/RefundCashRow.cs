/*
 * Immutable row for one refund of an order: its kind, total amount, cash and card split, optional
 * reason and creation time.
 */
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.ViewModels
{
    internal sealed record RefundCashRow(
    int OrderId,
    RefundKind Kind,
    decimal Amount,
    decimal CashAmount,
    decimal CardAmount,
    string? Reason,
    DateTime CreatedAt);
}
