// Stands for: the cloud TSE signing service, the HTTP API that FiskalyAuthenticationClient,
// FiskalyTestReceiptClient and FiskalyFiscalTransactionService call (auth token, the TSS and its
// client, transactions opened as ACTIVE and finished or cancelled by the next revision, each
// completion signed). It keeps its transactions in memory and signs with a local ECDSA key; it
// runs on 127.0.0.1 and is reached through FiskalyFiscalOptions.BaseUrl. Stopping and starting it
// again on the same port keeps its state, like an outage of the real service.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RestaurantPOS.Stubs;

public sealed class SigningServiceStandIn : IAsyncDisposable
{
    private readonly string _apiKey, _apiSecret, _tssId, _clientId, _clientSerial;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly HashSet<string> _tokens = [];
    private readonly Dictionary<string, JsonObject> _transactions = [];
    private readonly object _gate = new();
    private long _transactionNumber, _signatureCounter;
    private WebApplication? _app;
    private int _port;

    public SigningServiceStandIn(string apiKey, string apiSecret, string tssId, string clientId, string clientSerialNumber)
    {
        (_apiKey, _apiSecret, _tssId, _clientId, _clientSerial) = (apiKey, apiSecret, tssId, clientId, clientSerialNumber);
        // A TSE's serial number is the SHA-256 of its public key.
        TseSerialNumber = Convert.ToHexStringLower(SHA256.HashData(_key.ExportSubjectPublicKeyInfo()));
    }

    public string TseSerialNumber { get; }

    /// <summary>The API root, ending with a slash as FiskalyFiscalOptions.BaseUrl expects.</summary>
    public string BaseUrl => $"http://127.0.0.1:{_port}/api/v2/";

    /// <summary>Starts on a free port the first time, and on the same port after a stop.</summary>
    public async Task StartAsync()
    {
        var app = LocalServer.CreateBuilder(_port).Build();
        var api = app.MapGroup("/api/v2");
        api.MapPost("/auth", (HttpRequest request) => AuthenticateAsync(request));
        api.MapGet("/tss/{tss}", (HttpContext http, string tss) =>
            Authorized(http) && tss == _tssId ? Json(new JsonObject { ["_id"] = _tssId, ["_env"] = "TEST", ["state"] = "INITIALIZED", ["serial_number"] = TseSerialNumber }) : Refuse(http));
        api.MapGet("/tss/{tss}/client/{client}", (HttpContext http, string tss, string client) =>
            Authorized(http) && tss == _tssId && client == _clientId
                ? Json(new JsonObject { ["_id"] = _clientId, ["_env"] = "TEST", ["state"] = "REGISTERED", ["tss_id"] = _tssId, ["serial_number"] = _clientSerial })
                : Refuse(http));
        api.MapGet("/tss/{tss}/tx/{tx}", (HttpContext http, string tss, string tx) =>
        {
            if (!Authorized(http) || tss != _tssId) return Refuse(http);
            lock (_gate)
                return _transactions.TryGetValue(tx, out var found) ? Json(found) : Results.NotFound();
        });
        api.MapPut("/tss/{tss}/tx/{tx}", PutTransactionAsync);
        await app.StartAsync();
        _port = LocalServer.PortOf(app);
        _app = app;
    }

    public async Task StopAsync()
    {
        await LocalServer.StopAsync(_app);
        _app = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _key.Dispose();
    }

    private async Task<IResult> AuthenticateAsync(HttpRequest request)
    {
        var body = await JsonNode.ParseAsync(request.Body);
        if ((string?)body?["api_key"] != _apiKey || (string?)body?["api_secret"] != _apiSecret)
            return Results.StatusCode((int)HttpStatusCode.Unauthorized);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (_gate) _tokens.Add(token);
        return Json(new JsonObject { ["access_token"] = token, ["access_token_expires_in"] = 300 });
    }

    /// <summary>
    /// Revision 1 opens the transaction as ACTIVE; the next revision finishes or cancels it and
    /// signs it. Sending the current revision again returns the transaction unchanged.
    /// </summary>
    private async Task<IResult> PutTransactionAsync(HttpContext http, string tss, string tx, int tx_revision)
    {
        if (!Authorized(http) || tss != _tssId) return Refuse(http);
        var body = (await JsonNode.ParseAsync(http.Request.Body))?.AsObject();
        var state = (string?)body?["state"];
        if ((string?)body?["client_id"] != _clientId || state is not ("ACTIVE" or "FINISHED" or "CANCELLED"))
            return Results.BadRequest();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (_gate)
        {
            if (!_transactions.TryGetValue(tx, out var current))
            {
                if (tx_revision != 1 || state != "ACTIVE") return Results.Conflict();
                current = new JsonObject
                {
                    ["_id"] = tx, ["_type"] = "TRANSACTION", ["_env"] = "TEST", ["state"] = state, ["revision"] = 1,
                    ["number"] = ++_transactionNumber, ["tss_id"] = _tssId, ["client_id"] = _clientId,
                    ["client_serial_number"] = _clientSerial, ["tss_serial_number"] = TseSerialNumber, ["time_start"] = now,
                };
                _transactions[tx] = current;
                return Json(current);
            }
            var revision = (int)current["revision"]!;
            if (tx_revision == revision && state == (string?)current["state"]) return Json(current);
            if (tx_revision != revision + 1 || (string?)current["state"] != "ACTIVE") return Results.Conflict();
            current["state"] = state;
            current["revision"] = tx_revision;
            if (state != "ACTIVE")
            {
                current["schema"] = body!["schema"]?.DeepClone();
                current["time_end"] = now;
                var counter = ++_signatureCounter;
                var signed = $"{_tssId}|{tx}|{current["number"]}|{counter}|{state}|{current["time_start"]}|{now}|{current["schema"]?.ToJsonString()}";
                current["signature"] = new JsonObject
                {
                    ["value"] = Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256)),
                    ["counter"] = counter,
                    ["algorithm"] = "ecdsa-plain-SHA256",
                    ["public_key"] = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()),
                };
            }
            return Json(current);
        }
    }

    private bool Authorized(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        lock (_gate)
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.Contains(header["Bearer ".Length..]);
    }

    /// <summary>A missing or unknown token is 401 (the caller fetches a new one); an unknown TSS or client 404.</summary>
    private IResult Refuse(HttpContext http) => Authorized(http) ? Results.NotFound() : Results.Unauthorized();

    private static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
}
