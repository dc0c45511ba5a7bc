// Stands for: the Client's licence and update server, the HTTP API that OnlineLicenseClient calls
// (activation, validation, version authorisation, licensed update check, latest release, installer
// download, installation heartbeat). It is a server that knows no licence and publishes no release:
// a complete request is answered as an unknown key, an incomplete one as a bad request, so no
// licence is ever issued or confirmed. It runs on 127.0.0.1 and is reached through the licence-server
// environment variable that OnlineLicenseClient reads (its BaseUrl).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RestaurantPOS.Stubs;

public sealed class LicenseServerStandIn : IAsyncDisposable
{
    private WebApplication? _app;

    /// <summary>The server's root, without a trailing slash.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    public async Task StartAsync()
    {
        var app = LocalServer.CreateBuilder().Build();
        app.MapPost("/api/licenses/activate", async (HttpRequest request) =>
        {
            var body = await ReadBodyAsync(request);
            return Refuse(Text(body, "licenseKey"), Text(body, "machineId"), message => new JsonObject
            {
                ["success"] = false,
                ["message"] = message,
                ["licenseContent"] = null,
                ["updatesUntil"] = null,
            });
        });
        app.MapPost("/api/licenses/validate", async (HttpRequest request) =>
        {
            var body = await ReadBodyAsync(request);
            return Refuse(Text(body, "licenseKey"), Text(body, "machineId"), message => new JsonObject
            {
                ["success"] = false,
                ["message"] = message,
                ["status"] = "NotFound",
                ["updatesUntil"] = null,
                ["boundMachineId"] = null,
            });
        });
        app.MapGet("/api/licenses/authorize-version", (string? licenseKey, string? machineId) =>
            Refuse(licenseKey, machineId, message => new JsonObject
            {
                ["allowed"] = false,
                ["message"] = message,
                ["status"] = "NotFound",
                ["updatesUntil"] = null,
                ["maxAllowedVersion"] = null,
            }));
        app.MapGet("/api/updates/check", (string? licenseKey, string? machineId) =>
            Refuse(licenseKey, machineId, message => new JsonObject
            {
                ["updatesAllowed"] = false,
                ["updateAvailable"] = false,
                ["latestVersion"] = null,
                ["downloadUrl"] = null,
                ["sha256"] = null,
                ["message"] = message,
            }));
        // No release is published, so there is neither a latest release nor an installer to download.
        app.MapGet("/api/updates/latest", () => Results.NotFound());
        // The heartbeat is not recorded: this server keeps no installations.
        app.MapPost("/api/telemetry/installations/heartbeat", async (HttpRequest request) =>
        {
            var body = await ReadBodyAsync(request);
            return Results.Json(new JsonObject { ["success"] = false, ["installationId"] = Text(body, "installationId") },
                statusCode: StatusCodes.Status403Forbidden);
        });
        await app.StartAsync();
        BaseUrl = $"http://127.0.0.1:{LocalServer.PortOf(app)}";
        _app = app;
    }

    /// <summary>
    /// A request without a key or machine id is a bad request; any other key is unknown here.
    /// </summary>
    private static IResult Refuse(string? licenseKey, string? machineId, Func<string, JsonObject> answer)
    {
        if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(machineId))
            return Results.Json(answer("Falta la clave de licencia o el identificador del equipo."), statusCode: StatusCodes.Status400BadRequest);
        return Results.Json(answer($"La clave de licencia {licenseKey.Trim()} no está registrada."), statusCode: StatusCodes.Status404NotFound);
    }

    private static async Task<JsonNode?> ReadBodyAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>A string member of the request body, matched without case as ASP.NET binds JSON.</summary>
    private static string? Text(JsonNode? body, string name)
    {
        if (body is not JsonObject fields) return null;
        var value = fields.FirstOrDefault(f => string.Equals(f.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        return value is JsonValue text && text.TryGetValue<string>(out var result) ? result : null;
    }

    public async ValueTask DisposeAsync()
    {
        await LocalServer.StopAsync(_app);
        _app = null;
    }
}
