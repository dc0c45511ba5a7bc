/*
 * Returns the food items of an order for kitchen tickets, after checking that the caller may
 * operate orders and belongs to the order's restaurant. The items are chosen by
 * KitchenTicketFilter.SelectFood from the order's items plus all of that restaurant's products and
 * categories.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed class KitchenTicketService : IKitchenTicketService
{
    private AppDbContext db;
    private IAuthorizationService authorization;
    public KitchenTicketService(AppDbContext db, IAuthorizationService authorization)
    {
        this.db = db;
        this.authorization = authorization;
    }

    public async Task<IReadOnlyList<OrderItem>> GetFoodItemsAsync(Order order)
    {
        authorization.RequirePermission(AppPermission.OperateOrders);
        authorization.RequireRestaurant(order.RestaurantId);
        // IgnoreQueryFilters loads products and categories that the context's global filters would
        // hide, so the order's items can still be matched against them.
        var products = await db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.RestaurantId == order.RestaurantId).ToListAsync();
        var categories = await db.ProductCategories.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.RestaurantId == order.RestaurantId).ToListAsync();
        return KitchenTicketFilter.SelectFood(order.Items, products, categories);
    }
}
