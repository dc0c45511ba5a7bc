namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// A sold line as the refund dialog offers it: what was sold, what was already returned, and the
/// net price of one unit after the order's discounts.
/// </summary>
public sealed record RefundableItem(
    int OrderItemId,
    int ProductId,
    string ProductName,
    int Quantity,
    int RefundedQuantity,
    decimal UnitAmount)
{
    /// <summary>Units still returnable; never below zero.</summary>
    public int AvailableQuantity => Math.Max(0, Quantity - RefundedQuantity);
}

public sealed record RefundItemRequest(int OrderItemId, int Quantity);

/// <summary>
/// Outcome of a refund; Kind is null when nothing was recorded. The three tender parts add up to
/// Amount.
/// </summary>
public sealed record RefundResult(
    bool Success,
    string Message,
    RefundKind? Kind,
    decimal Amount,
    decimal CashAmount,
    decimal CardAmount,
    decimal TransferAmount);
