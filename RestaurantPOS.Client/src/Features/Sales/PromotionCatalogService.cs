/*
 * Loads active automatic promotions whose date range covers the given day, then filters them in
 * memory by PromotionSchedule for the given moment.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Services;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

public sealed class PromotionCatalogService
{
    private readonly RestaurantDbContext _context;
    public PromotionCatalogService(RestaurantDbContext context) { _context = context; }

    public async Task<List<Promotion>> GetActiveAutomaticAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        // Bounds are compared by date only and are inclusive, and a missing bound leaves that side
        // open, so a promotion ending at 23:00 still qualifies all day.
        var day = date.Date;
        var active = await _context.Promotions.AsNoTracking().Where(p => p.IsActive
            && (!p.ValidFrom.HasValue || p.ValidFrom.Value.Date <= day)
            && (!p.ValidTo.HasValue || p.ValidTo.Value.Date >= day)
            && p.IsAutomatic)
            .ToListAsync(cancellationToken);
        // Runs in memory after the query and receives the full date including its time.
        return active.Where(promotion => PromotionSchedule.IsAvailable(promotion, date)).ToList();
    }
}
