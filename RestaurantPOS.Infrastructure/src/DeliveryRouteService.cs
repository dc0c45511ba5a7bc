/*
 * GetRouteAsync geocodes the restaurant address and then the customer address through
 * GeocodeAsync. It then asks OSRM for a driving route between the two points and turns the first
 * route into kilometres and minutes. Both services are called through GetJsonAsync, which sends a
 * GET request, throws on a non-success status and parses the body.
 */
using System.Globalization;
using System.Text.Json;
using RestaurantPOS.Application;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Finds both addresses with an OpenStreetMap geocoder (Nominatim search API) and the car route
/// between them with an OSRM server, the engine the delivery map opens. Any failure gives no
/// route (null) rather than an exception; only the caller's own cancellation is thrown.
/// </summary>
public sealed class DeliveryRouteService : IDeliveryRouteService
{
    public static readonly Uri DefaultGeocodingUrl = new("https://nominatim.openstreetmap.org/");
    public static readonly Uri DefaultRoutingUrl = new("https://router.project-osrm.org/");

    private readonly HttpClient _http;
    private readonly Uri _geocodingUrl;
    private readonly Uri _routingUrl;

    public DeliveryRouteService(HttpClient http, Uri? geocodingUrl = null, Uri? routingUrl = null)
    {
        _http = http;
        // Null falls back to the public defaults. A custom base URL needs a trailing slash, since
        // new Uri(base, relative) otherwise drops its last path segment.
        _geocodingUrl = geocodingUrl ?? DefaultGeocodingUrl;
        _routingUrl = routingUrl ?? DefaultRoutingUrl;
    }

    public async Task<DeliveryRouteResult?> GetRouteAsync(
        string restaurantAddress,
        string customerAddress,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(restaurantAddress) || string.IsNullOrWhiteSpace(customerAddress))
            return null;

        try
        {
            // The customer address is geocoded only after the restaurant address is found; a miss
            // on either returns null.
            if (await GeocodeAsync(restaurantAddress, cancellationToken) is not { } from ||
                await GeocodeAsync(customerAddress, cancellationToken) is not { } to)
                return null;

            // Invariant culture keeps a decimal point in the coordinates, and OSRM takes longitude
            // before latitude.
            var path = string.Create(CultureInfo.InvariantCulture,
                $"route/v1/driving/{from.Lon},{from.Lat};{to.Lon},{to.Lat}?overview=false");
            using var route = await GetJsonAsync(new Uri(_routingUrl, path), cancellationToken);
            // OSRM reports its outcome in the code property; anything but Ok gives null.
            if (route.RootElement.GetProperty("code").GetString() != "Ok")
                return null;
            var first = route.RootElement.GetProperty("routes")[0];

            return new DeliveryRouteResult
            {
                DistanceKilometers = first.GetProperty("distance").GetDouble() / 1000d,
                DrivingMinutes = first.GetProperty("duration").GetDouble() / 60d,
                RestaurantLatitude = from.Lat,
                RestaurantLongitude = from.Lon,
                CustomerLatitude = to.Lat,
                CustomerLongitude = to.Lon,
            };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested &&
                                   ex is HttpRequestException or TaskCanceledException or JsonException
                                       or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException
                                       or FormatException)
        {
            return null;
        }
    }

    private async Task<(double Lat, double Lon)?> GeocodeAsync(string address, CancellationToken cancellationToken)
    {
        // limit=1 asks for a single match; the address is trimmed and escaped into the query.
        using var found = await GetJsonAsync(
            new Uri(_geocodingUrl, "search?format=jsonv2&limit=1&q=" + Uri.EscapeDataString(address.Trim())), cancellationToken);
        if (found.RootElement.GetArrayLength() == 0)
            return null;
        var place = found.RootElement[0];
        // Nominatim returns coordinates as strings. A value that does not parse throws
        // FormatException, which GetRouteAsync turns into null.
        return (double.Parse(place.GetProperty("lat").GetString()!, CultureInfo.InvariantCulture),
                double.Parse(place.GetProperty("lon").GetString()!, CultureInfo.InvariantCulture));
    }

    private async Task<JsonDocument> GetJsonAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // The public geocoder asks every client to name itself.
        request.Headers.UserAgent.ParseAdd("RestaurantPOS/1.0");
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The caller disposes the returned document; the request, response and stream are disposed
        // here once parsing ends.
        return await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken);
    }
}
