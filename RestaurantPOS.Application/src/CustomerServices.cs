/*
 * Declares the restaurant-scoped customer service contract and the records it returns for order
 * history and loyalty stats. Members with default bodies throw NotSupportedException, so an
 * implementation must override them before callers can use them.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface ICustomerService
{
    Task<Customer?> GetByIdAsync(Guid restaurantId, Guid customerId)
        => throw new NotSupportedException();

    Task<Customer?> FindByPhoneAsync(Guid restaurantId, string phone);
    Task<IEnumerable<Customer>> SearchByPhoneAsync(Guid restaurantId, string phone, int maxResults = 8);
    Task<Customer> SaveAsync(Customer customer);

    Task<CustomerStats?> GetStatsAsync(Guid restaurantId, Guid customerId, int latest = 20)
        => throw new NotSupportedException();

    Task SaveCardAsync(Guid restaurantId, Guid customerId,
        decimal discountPercent, DateOnly? birthDate, bool isBlocked, string? blockReason)
        => throw new NotSupportedException();

    Task UseLoyaltyPointsAsync(Guid restaurantId, Guid customerId, int points)
        => throw new NotSupportedException();

    Task SetLoyaltyRuleAsync(Guid restaurantId, decimal amountPerPoint)
        => throw new NotSupportedException();
}

/// <summary>One row of a customer's order history.</summary>
public sealed record CustomerOrderLine(
    DateTime CreatedAtUtc, int OrderNumber, decimal Total,
    DeliveryStatus Status, OrderStatus OrderStatus);

/// <summary>Purchase history and loyalty balance.</summary>
public sealed record CustomerStats(
    int PaidOrders, decimal TotalSpent,
    DateTime? FirstOrderUtc, DateTime? LastOrderUtc,
    int PointsEarned, int PointsUsed,
    IReadOnlyList<CustomerOrderLine> Latest)
{
    /// <summary>
    /// Clamped at zero so the balance is never negative: for example, 30 earned and 45 used gives
    /// 0.
    /// </summary>
    public int PointsAvailable => Math.Max(0, PointsEarned - PointsUsed);
    /// <summary>
    /// Zero paid orders gives 0 instead of dividing by zero. Otherwise the average is rounded to
    /// two places: for example, 100 spent over 3 orders gives 33.33.
    /// </summary>
    public decimal AverageOrder => PaidOrders == 0 ? 0m : Math.Round(TotalSpent / PaidOrders, 2);
}
