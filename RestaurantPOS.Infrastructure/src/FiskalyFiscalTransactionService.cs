/*
 * Drives transactions at a cloud TSE over HTTP using one transaction id per operation id. A start
 * first reads the transaction and creates it as ACTIVE at revision 1 only on a 404. Finishing and
 * cancelling go through CompleteAsync, which writes the next revision with the final state and
 * base64 process data, unless the transaction is no longer ACTIVE. SendAsync attaches a bearer
 * token from the shared authentication client, retries once after a 401, maps 404 to null and
 * throws on other failures. The JSON answers are mapped to the store's started and completed
 * records.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// The cloud TSE (signing service) as the fiscal provider: one transaction per operation id on the
/// configured TSS and client, opened as ACTIVE and finished or cancelled by its next revision. The
/// operation id is the transaction id, so a repeated start or finish resumes the transaction
/// instead of opening another one.
/// </summary>
public sealed class FiskalyFiscalTransactionService :
    IFiscalTransactionService, IFiscalProviderIdentity, IFiscalTransactionLookupService, IFiscalStartOperationLookupService
{
    /// <summary>
    /// The provider name placed in every started, completed and lookup result.
    /// </summary>
    public const string Provider = "Fiskaly";

    private readonly HttpClient _http;
    private readonly FiskalyFiscalOptions _options;
    private readonly FiskalyAuthenticationClient _auth;

    public FiskalyFiscalTransactionService(HttpClient http, FiskalyFiscalOptions options)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // The auth client points the HttpClient at options.BaseUrl; the paths below are relative.
        _auth = new FiskalyAuthenticationClient(http, options);
    }

    public string ProviderName => Provider;

    public async Task<FiscalTransactionStarted> StartAsync(FiscalTransactionStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.OperationId == Guid.Empty)
            throw new ArgumentException("Operation id is required.", nameof(request));
        // The operation id in its default Guid text form is the transaction id at the signing
        // service.
        var id = request.OperationId.ToString();
        // The GET comes first, so a repeated start returns the existing transaction in whatever
        // state it is. The PUT runs only on a 404.
        var tx = await GetAsync(id, cancellationToken)
                 ?? await PutAsync(id, 1, new { state = "ACTIVE", client_id = _options.ClientId }, cancellationToken);
        return Started(tx);
    }

    public async Task<FiscalTransactionCompleted> FinishAsync(FiscalTransactionFinishRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The finish request carries the amount and currency only, so they are what is signed.
        var data = string.Create(CultureInfo.InvariantCulture, $"{request.Amount:0.00} {request.CurrencyCode.Trim().ToUpperInvariant()}");
        return await CompleteAsync(request.TransactionReference, "FINISHED", data, cancellationToken);
    }

    /// <summary>
    /// Cancelling signs empty process data.
    /// </summary>
    public Task<FiscalTransactionCompleted> CancelAsync(string transactionReference, DateTime requestedAtUtc, CancellationToken cancellationToken = default) =>
        CompleteAsync(transactionReference, "CANCELLED", string.Empty, cancellationToken);

    public async Task<FiscalTransactionLookupResult> LookupAsync(string transactionReference, CancellationToken cancellationToken = default)
    {
        var reference = Reference(transactionReference);
        var tx = await GetAsync(reference, cancellationToken);
        if (tx is null)
            return new FiscalTransactionLookupResult(Provider, reference, FiscalProviderTransactionStatus.NotFound, null);
        // Any state other than the three known ones maps to Unknown. Only final states carry
        // completion data.
        return Text(tx.Value, "state") switch
        {
            "ACTIVE" => new FiscalTransactionLookupResult(Provider, reference, FiscalProviderTransactionStatus.Started, null),
            "FINISHED" => new FiscalTransactionLookupResult(Provider, reference, FiscalProviderTransactionStatus.Finished, Completed(tx.Value)),
            "CANCELLED" => new FiscalTransactionLookupResult(Provider, reference, FiscalProviderTransactionStatus.Cancelled, Completed(tx.Value)),
            _ => new FiscalTransactionLookupResult(Provider, reference, FiscalProviderTransactionStatus.Unknown, null),
        };
    }

    public async Task<FiscalTransactionStarted?> LookupStartedByOperationIdAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        // Null means the signing service answered 404. Any existing transaction, even a finished
        // one, is mapped as started.
        var tx = await GetAsync(operationId.ToString(), cancellationToken);
        return tx is null ? null : Started(tx.Value);
    }

    /// <summary>Moves an ACTIVE transaction to its final state; one already there is returned as it is.</summary>
    private async Task<FiscalTransactionCompleted> CompleteAsync(string transactionReference, string state, string processData, CancellationToken cancellationToken)
    {
        var reference = Reference(transactionReference);
        var tx = await GetAsync(reference, cancellationToken)
                 ?? throw new InvalidOperationException("The fiscal transaction was not started at the signing service.");
        var current = Text(tx, "state");
        // Only an ACTIVE transaction is written. For any other state the current data is checked
        // against the wanted state below.
        if (current == "ACTIVE")
        {
            var schema = new
            {
                raw = new
                {
                    process_type = "SonstigerVorgang",
                    process_data = Convert.ToBase64String(Encoding.UTF8.GetBytes(processData)),
                },
            };
            // The next revision is the stored one plus one: a transaction read at revision 1 is
            // written with tx_revision=2.
            tx = await PutAsync(reference, tx.GetProperty("revision").GetInt32() + 1,
                new { state, client_id = _options.ClientId, schema }, cancellationToken);
            // The state is read again from the PUT answer, so the check below also covers what the
            // service actually stored.
            current = Text(tx, "state");
        }
        // Finishing a cancelled transaction throws "already cancelled". Finishing one already
        // FINISHED returns its data again.
        if (current != state)
            throw new InvalidOperationException($"The fiscal transaction is already {current.ToLowerInvariant()}.");
        return Completed(tx);
    }

    private FiscalTransactionStarted Started(JsonElement tx) =>
        new(Provider, Text(tx, "_id"), Time(tx, "time_start"));

    private FiscalTransactionCompleted Completed(JsonElement tx)
    {
        // A missing signature leaves a default JsonElement whose ValueKind is Undefined, so
        // counter and value become null.
        var signature = tx.TryGetProperty("signature", out var s) ? s : default;
        return new FiscalTransactionCompleted(
            Text(tx, "state") == "FINISHED" ? FiscalTransactionStatus.Finished : FiscalTransactionStatus.Cancelled,
            Provider,
            Text(tx, "_id"),
            Text(tx, "number"),
            Time(tx, "time_start"),
            Time(tx, "time_end"),
            signature.ValueKind == JsonValueKind.Object ? Text(signature, "counter") : null,
            signature.ValueKind == JsonValueKind.Object ? Text(signature, "value") : null,
            Text(tx, "client_serial_number"),
            Text(tx, "tss_serial_number"));
    }

    private Task<JsonElement?> GetAsync(string id, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, TransactionPath(id), null, cancellationToken);

    /// <summary>
    /// A 404 answer to a PUT throws instead of returning null.
    /// </summary>
    private async Task<JsonElement> PutAsync(string id, int revision, object body, CancellationToken cancellationToken) =>
        await SendAsync(HttpMethod.Put, $"{TransactionPath(id)}?tx_revision={revision}", body, cancellationToken)
        ?? throw new InvalidOperationException("The signing service did not find the transaction.");

    private string TransactionPath(string id)
    {
        // This runs while the path is built, so a missing configuration fails before any HTTP
        // call.
        if (!_options.IsConfigured)
            throw new InvalidOperationException("The cloud TSE is not configured (API key, secret, TSS and client id).");
        // Both ids are URL-escaped and the path is relative to the BaseUrl set up by the auth
        // client.
        return $"tss/{Uri.EscapeDataString(_options.TssId)}/tx/{Uri.EscapeDataString(id)}";
    }

    /// <summary>Null for a 404; any other failure throws. A refused token is fetched again once.</summary>
    private async Task<JsonElement?> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // At most two passes run. A 401 on the first pass drops the cached token and retries, and
        // a 401 on the second pass falls through to the failure throw.
        for (var attempt = 0; ; attempt++)
        {
            // Each pass builds a new request, because an HttpRequestMessage cannot be sent twice.
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _auth.GetAccessTokenAsync(cancellationToken));
            if (body is not null)
                request.Content = JsonContent.Create(body);
            using var response = await _http.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                _auth.InvalidateToken();
                continue;
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"The signing service answered HTTP {(int)response.StatusCode}.");
            // Clone copies the root out of the document, so the returned element stays valid after
            // the document is disposed.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return document.RootElement.Clone();
        }
    }

    private static string Reference(string transactionReference) =>
        string.IsNullOrWhiteSpace(transactionReference)
            ? throw new ArgumentException("Transaction reference is required.", nameof(transactionReference))
            : transactionReference.Trim();

    /// <summary>
    /// A missing property gives an empty string. Non-string values come back as raw JSON text, so a
    /// number 42 becomes "42".
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value.ToString() : string.Empty;

    /// <summary>
    /// A missing property throws KeyNotFoundException. A value of 90 gives the UTC time 90 seconds
    /// after the Unix epoch.
    /// </summary>
    private static DateTime Time(JsonElement element, string name) =>
        DateTimeOffset.FromUnixTimeSeconds(element.GetProperty(name).GetInt64()).UtcDateTime;
}
