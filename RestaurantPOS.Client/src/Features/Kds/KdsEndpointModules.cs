/*
 * Registers six KDS endpoint groups on the given web application by calling each group's mapping
 * method in turn, from system routes through to board routes.
 */
using Microsoft.AspNetCore.Builder;

namespace RestaurantPOS.Client.Features.Kds;

/// <summary>Maps the shared KDS endpoint groups.</summary>
public static class KdsEndpointModules
{
    public static void MapShared(WebApplication app)
    {
        KdsSystemEndpoints.Map(app);
        KdsMobileAuthEndpoints.Map(app);
        KdsMapSalonEndpoints.Map(app);
        KdsCatalogEndpoints.Map(app);
        KdsPreparationEndpoints.MapAreas(app);
        KdsBoardEndpoints.Map(app);
    }
}
