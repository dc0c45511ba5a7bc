/*
 * Reads a product's CategoryId without tracking; if no product has that id, FirstOrDefaultAsync
 * returns 0 because CategoryId is an int.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsProductCategoryQueryService
{
    public static Task<int> GetCategoryIdAsync(RestaurantDbContext context, int productId)
    {
        return context.Products.AsNoTracking()
            .Where(product => product.Id == productId)
            .Select(product => product.CategoryId)
            .FirstOrDefaultAsync();
    }
}
