/*
 * Loads the active automatic promotions for a given moment in two passes. The database filters on
 * the flags and on ValidFrom/ValidTo, comparing dates only and including both ends.
 * PromotionSchedule.IsAvailable then checks each remaining promotion in memory against the full
 * now.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Services;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsPromotionCatalogQueryService
{
    public static async Task<List<RestaurantPOS.Core.Models.Promotion>> LoadActiveAutomaticAsync(RestaurantDbContext context, DateTime now)
    {
        var promotions = await context.Promotions.AsNoTracking()
            .Where(promotion => promotion.IsActive
                && (!promotion.ValidFrom.HasValue || promotion.ValidFrom.Value.Date <= now.Date)
                && (!promotion.ValidTo.HasValue || promotion.ValidTo.Value.Date >= now.Date)
                && promotion.IsAutomatic)
            .ToListAsync();

        return promotions.Where(promotion => PromotionSchedule.IsAvailable(promotion, now)).ToList();
    }
}
