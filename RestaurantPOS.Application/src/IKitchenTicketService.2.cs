/*
 * Returns a read-only list of an order's items for kitchen tickets.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IKitchenTicketService
{
    Task<IReadOnlyList<OrderItem>> GetFoodItemsAsync(Order order);
}
