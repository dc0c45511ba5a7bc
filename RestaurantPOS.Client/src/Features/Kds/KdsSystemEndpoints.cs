/*
 * Registers the KDS and POS SignalR hubs plus three small HTTP endpoints: a plain-text health
 * check, a JSON token lookup from KdsTokenProvider, and a status that reports how many kitchen and
 * bar clients KdsHub counts as connected.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Realtime;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsSystemEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapHub<KdsHub>("/kdsHub");
        app.MapHub<PosHub>("/posHub");

        app.MapGet("/health", () => "ok");

        app.MapGet("/api/kds/token", () => Results.Json(new KdsTokenResponseDto
        {
            Token = KdsTokenProvider.GetToken()
        }));

        app.MapGet("/kdsStatus", () =>
        {
            var (kitchen, bar) = KdsHub.GetConnectedCounts();
            return Results.Json(new KdsKdsStatusResponseDto { Kitchen = kitchen, Bar = bar });
        });
    }
}
