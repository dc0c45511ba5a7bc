/*
 * Serves kitchen display boards over HTTP GET, and each route returns a JSON list built by
 * KdsBoardQueryService. The generic /kds/active and /kds/history routes pick the board from the
 * role and custom query values. The fixed kitchen, bar and custom/{name} routes pass one selector
 * and null for the other. Only the active routes read EnablePreparationKds.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsBoardEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/kds/active", async (HttpRequest request, RestaurantDbContext database, OperationSettingsService settings) =>
        {
            // The flag is read on each request before any database query, and when it is off the
            // board gets an empty array rather than an error.
            if (!settings.GetSettings().EnablePreparationKds)
            {
                return Results.Json(new List<KdsBoardOrderItemDto>());
            }

            // A missing key becomes an empty string. An empty role together with an empty custom
            // value reaches no filter downstream, so every active item is returned.
            var role = request.Query.ContainsKey("role") ? request.Query["role"].ToString().ToLowerInvariant() : string.Empty;
            var custom = request.Query.ContainsKey("custom") ? request.Query["custom"].ToString() : string.Empty;
            return Results.Json(await KdsBoardQueryService.LoadActiveAsync(database, role, custom));
        });

        app.MapGet("/kds/history", async (HttpRequest request, RestaurantDbContext database) =>
        {
            var role = request.Query.ContainsKey("role") ? request.Query["role"].ToString().ToLowerInvariant() : string.Empty;
            var custom = request.Query.ContainsKey("custom") ? request.Query["custom"].ToString() : string.Empty;
            return Results.Json(await KdsBoardQueryService.LoadHistoryAsync(database, role, custom));
        });

        app.MapGet("/kds/active/kitchen", async (RestaurantDbContext database, OperationSettingsService settings) =>
            Results.Json(settings.GetSettings().EnablePreparationKds
                ? await KdsBoardQueryService.LoadActiveAsync(database, "kitchen", null)
                : new List<KdsBoardOrderItemDto>()));

        app.MapGet("/kds/active/bar", async (RestaurantDbContext database, OperationSettingsService settings) =>
            Results.Json(settings.GetSettings().EnablePreparationKds
                ? await KdsBoardQueryService.LoadActiveAsync(database, "bar", null)
                : new List<KdsBoardOrderItemDto>()));

        // The route value is passed through as it is, and the query service trims it and turns '+'
        // into a space before matching it without regard to case.
        app.MapGet("/kds/active/custom/{name}", async (string name, RestaurantDbContext database, OperationSettingsService settings) =>
            Results.Json(settings.GetSettings().EnablePreparationKds
                ? await KdsBoardQueryService.LoadActiveAsync(database, null, name)
                : new List<KdsBoardOrderItemDto>()));

        // History routes skip the flag check, so finished items stay readable while the
        // preparation board is disabled.
        app.MapGet("/kds/history/kitchen", async (RestaurantDbContext database) =>
            Results.Json(await KdsBoardQueryService.LoadHistoryAsync(database, "kitchen", null)));

        app.MapGet("/kds/history/bar", async (RestaurantDbContext database) =>
            Results.Json(await KdsBoardQueryService.LoadHistoryAsync(database, "bar", null)));

        app.MapGet("/kds/history/custom/{name}", async (string name, RestaurantDbContext database) =>
            Results.Json(await KdsBoardQueryService.LoadHistoryAsync(database, null, name)));
    }
}
