using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>A payment of the current cash period joined with its order, for the overview tiles.</summary>
public sealed record OverviewPayment(
    Guid PaymentId,
    Guid OrderId,
    int OrderNumber,
    OrderType OrderType,
    int? TableNumber,
    decimal Amount,
    decimal TipAmount,
    TipRecipient? TipRecipient,
    PaymentMethod Method,
    string CurrencyCode,
    DateTime PaidAt,
    bool IsVoided);
