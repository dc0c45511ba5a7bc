/*
 * Returns the food items of an order for a kitchen ticket. It first requires print permission and
 * access to the order's restaurant, then loads that restaurant's products and categories without
 * tracking. These are passed with the order items to KitchenTicketFilter.SelectFood.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Loads fresh data and delegates selection to the pure rule.
/// </summary>
public sealed class KitchenTicketService : IKitchenTicketService
{
    private readonly AppDbContext _db;
    private readonly IAuthorizationService _authorization;

    public KitchenTicketService(AppDbContext db, IAuthorizationService authorization)
    {
        _db = db;
        _authorization = authorization;
    }

    public async Task<IReadOnlyList<OrderItem>> GetFoodItemsAsync(Order order)
    {
        _authorization.RequirePermission(AppPermission.PrintKitchen);
        _authorization.RequireRestaurant(order.RestaurantId);
        // Global query filters are bypassed so every product and category can be looked up. The
        // restaurant is limited only by the explicit Where.
        var products = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.RestaurantId == order.RestaurantId).ToListAsync();
        var categories = await _db.ProductCategories.AsNoTracking().IgnoreQueryFilters()
            .Where(c => c.RestaurantId == order.RestaurantId).ToListAsync();
        return KitchenTicketFilter.SelectFood(order.Items, products, categories);
    }
}
