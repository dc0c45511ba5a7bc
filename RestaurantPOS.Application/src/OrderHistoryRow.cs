using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>Ühe tellimuse koondatud rida raport/ajaloo vaates.</summary>
public sealed record OrderHistoryRow(
    Guid OrderId,
    int OrderNumber,
    DateTime CreatedAtUtc,
    OrderType Type,
    OrderStatus Status,
    int? TableNumber,
    string? CustomerName,
    string? EmployeeName,
    decimal Total,
    decimal Tips,
    decimal CashPaid,
    decimal CardPaid,
    int ItemCount);
