using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsMobileOrderQueryEndpoints
{
    /// <summary>
    /// Lets a phone reload an order it already knows by id, in the same shape as the table's order.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/orders/{orderId:int}", async (int orderId, RestaurantDbContext database) =>
        {
            var order = await database.Orders
                .AsNoTracking()
                .Include(value => value.OrderItems).ThenInclude(item => item.Product)
                .Include(value => value.OrderItems).ThenInclude(item => item.Extras).ThenInclude(extra => extra.Extra)
                .FirstOrDefaultAsync(value => value.Id == orderId);

            if (order is null)
            {
                return Results.NotFound();
            }

            return Results.Json(KdsTableEndpoints.ToMobileResponse(order));
        });
    }
}
