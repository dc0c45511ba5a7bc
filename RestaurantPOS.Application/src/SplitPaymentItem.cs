namespace RestaurantPOS.Application;

/// <summary>One order line, and how many of it, paid in a split payment.</summary>
public sealed record SplitPaymentItem(Guid OrderItemId, int Quantity);
