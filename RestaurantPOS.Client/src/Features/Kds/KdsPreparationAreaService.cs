/*
 * Returns the active preparation areas, built-in ones first and then by name, falling back to
 * Cocina and Barra when none are active.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsPreparationAreaService
{
    public static List<PreparationArea> LoadActiveAreas(RestaurantDbContext context)
    {
        var areas = context.PreparationAreas
            .AsNoTracking()
            .Where(area => area.IsActive)
            .OrderByDescending(area => area.IsBuiltIn)
            .ThenBy(area => area.Name)
            .ToList();

        // The fallback areas are new in-memory objects and are never saved to the database.
        return areas.Count > 0
            ? areas
            :
            [
                new PreparationArea { Name = "Cocina", IsBuiltIn = true },
                new PreparationArea { Name = "Barra", IsBuiltIn = true }
            ];
    }
}
