using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Takes the whole order rather than an id and returns a subset of its items.
/// </summary>
public interface IKitchenTicketService
{
    /// Items that belong on a kitchen ticket - everything rung up in the
    /// Food section of the POS, by its order-time section snapshot.
    Task<IReadOnlyList<OrderItem>> GetFoodItemsAsync(Order order);
}
