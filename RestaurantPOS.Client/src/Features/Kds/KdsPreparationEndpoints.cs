/*
 * Registers a GET endpoint that returns the active preparation areas as JSON, built-in areas first
 * and then by name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsPreparationEndpoints
{
    public static void MapAreas(WebApplication app)
    {
        // This endpoint has no fallback, so it returns an empty array when no area is active. It
        // exposes only each area's name and built-in flag.
        app.MapGet("/api/preparation-areas", async (RestaurantDbContext database) => Results.Json(
            await database.PreparationAreas.AsNoTracking()
                .Where(area => area.IsActive)
                .OrderByDescending(area => area.IsBuiltIn)
                .ThenBy(area => area.Name)
                .Select(area => new KdsPreparationAreaResponseDto
                {
                    Name = area.Name,
                    IsBuiltIn = area.IsBuiltIn
                })
                .ToListAsync()));
    }
}
