// Stands for: the geocoder (an OpenStreetMap search API) and the car route server (OSRM) that
// DeliveryRouteService calls. The geocoder finds an address in the table of places it is given
// (compared without case, punctuation or extra spaces); the route server gives the great-circle
// distance between the two coordinates, lengthened by a detour factor for the road network, and
// the time to drive it at a town speed. It runs on 127.0.0.1 and is reached through
// RESTAURANTPOS_GEOCODING_URL and RESTAURANTPOS_ROUTING_URL (both its BaseUrl).
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RestaurantPOS.Stubs;

public sealed class GeoRoutingStandIn : IAsyncDisposable
{
    /// <summary>Roads are longer than the straight line between two points.</summary>
    public const double DetourFactor = 1.3;

    /// <summary>Average driving speed in town, in km/h.</summary>
    public const double TownSpeed = 30;

    private const double EarthRadiusMeters = 6_371_000;

    private readonly Dictionary<string, (double Lat, double Lon)> _places;
    private WebApplication? _app;

    /// <param name="places">Each address the geocoder knows, with its coordinates.</param>
    public GeoRoutingStandIn(IReadOnlyDictionary<string, (double Lat, double Lon)> places) =>
        _places = places.ToDictionary(p => Normalize(p.Key), p => p.Value);

    /// <summary>The root of both APIs, ending with a slash.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    public async Task StartAsync()
    {
        var app = LocalServer.CreateBuilder().Build();
        app.MapGet("/search", (string? q) => Results.Text(Search(q ?? string.Empty).ToJsonString(), "application/json"));
        app.MapGet("/route/v1/driving/{coordinates}", (string coordinates) => Route(coordinates));
        await app.StartAsync();
        BaseUrl = $"http://127.0.0.1:{LocalServer.PortOf(app)}/";
        _app = app;
    }

    /// <summary>The road distance in metres between two points, as the route server gives it.</summary>
    public static double RoadMeters((double Lat, double Lon) from, (double Lat, double Lon) to)
    {
        static double Rad(double degrees) => degrees * Math.PI / 180;
        var dLat = Rad(to.Lat - from.Lat);
        var dLon = Rad(to.Lon - from.Lon);
        var a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Rad(from.Lat)) * Math.Cos(Rad(to.Lat)) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * EarthRadiusMeters * Math.Asin(Math.Sqrt(a)) * DetourFactor;
    }

    /// <summary>A list of the matching place (lat and lon as strings, as the geocoder writes them), or an empty one.</summary>
    private JsonArray Search(string query)
    {
        if (!_places.TryGetValue(Normalize(query), out var place))
            return [];
        return
        [
            new JsonObject
            {
                ["lat"] = place.Lat.ToString(CultureInfo.InvariantCulture),
                ["lon"] = place.Lon.ToString(CultureInfo.InvariantCulture),
                ["display_name"] = query.Trim(),
            },
        ];
    }

    /// <summary>"lon,lat;lon,lat": the route's distance (m) and duration (s); anything else is an invalid query.</summary>
    private static IResult Route(string coordinates)
    {
        var points = coordinates.Split(';')
            .Select(p => p.Split(','))
            .Select(p => p.Length == 2
                         && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
                         && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                         && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180
                ? (Lat: lat, Lon: lon) : ((double Lat, double Lon)?)null)
            .ToList();
        if (points.Count != 2 || points.Any(p => p is null))
            return Results.Text(new JsonObject { ["code"] = "InvalidQuery" }.ToJsonString(), "application/json", statusCode: 400);

        var distance = RoadMeters(points[0]!.Value, points[1]!.Value);
        var duration = distance / (TownSpeed * 1000 / 3600);
        var route = new JsonObject { ["distance"] = distance, ["duration"] = duration };
        return Results.Text(new JsonObject { ["code"] = "Ok", ["routes"] = new JsonArray(route) }.ToJsonString(), "application/json");
    }

    private static string Normalize(string address) =>
        string.Join(' ', new string(address.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    public async ValueTask DisposeAsync()
    {
        await LocalServer.StopAsync(_app);
        _app = null;
    }
}
