// Stands for: the POS program's licence and update servers, the file servers that LicenseSync
// (keys/{machine code}.txt) and UpdateService (latest.txt and the installers) read. It publishes
// no key and no update: every file it is asked for is not there (404), so no key is ever installed
// and no update is ever offered. It runs on 127.0.0.1 and is reached through
// RESTAURANTPOS_LICENSE_URL and RESTAURANTPOS_UPDATE_URL.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RestaurantPOS.Stubs;

public sealed class PosLicenseServerStandIn : IAsyncDisposable
{
    private WebApplication? _app;

    /// <summary>The paths asked for, in order.</summary>
    public List<string> Requests { get; } = new();

    /// <summary>The server's root, without a trailing slash.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    public async Task StartAsync()
    {
        var app = LocalServer.CreateBuilder().Build();
        app.Run(context =>
        {
            lock (Requests) Requests.Add(context.Request.Path.Value ?? string.Empty);
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        });
        await app.StartAsync();
        BaseUrl = $"http://127.0.0.1:{LocalServer.PortOf(app)}";
        _app = app;
    }

    public async ValueTask DisposeAsync()
    {
        await LocalServer.StopAsync(_app);
        _app = null;
    }
}
