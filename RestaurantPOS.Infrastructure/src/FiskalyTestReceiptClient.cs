/*
 * Signs a prepared receipt on the fiscal service's TEST environment as one transaction per payment
 * operation. Every call is made through SendAsync, which attaches a cached bearer token from the
 * shared authentication client. SignAsync first checks the fixed TSS and client through
 * VerifyAsync. It then creates the transaction if it is missing, finishes it with the receipt, and
 * validates the result. Because the operation id serves as the transaction id, retrying the same
 * payment resumes or reuses the existing transaction instead of creating a new one.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed class FiskalyTestReceiptClient
{
    public const string Provider = "Fiskaly-TEST-Receipts";
    public const string TssId = "YOUR-TSS-ID";
    public const string ClientId = "YOUR-CLIENT-ID";
    private readonly HttpClient http;
    private readonly FiskalyAuthenticationClient auth;
    /// <summary>
    /// The given HttpClient is used directly here and also by the authentication client, which sets
    /// its BaseAddress. Relative paths such as "tss/..." therefore resolve against the default base
    /// URL.
    /// </summary>
    public FiskalyTestReceiptClient(HttpClient http, string key, string secret)
    {
        if (!key.StartsWith("test_", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(secret)) throw new InvalidOperationException("TEST: only TEST API credentials are accepted.");
        this.http = http;
        auth = new(http, new FiskalyFiscalOptions { ApiKey = key, ApiSecret = secret });
    }
    /// <summary>
    /// Both responses must come from the TEST environment and carry the expected ids. The TSS must
    /// be INITIALIZED, and the client must be REGISTERED to that TSS.
    /// </summary>
    public async Task VerifyAsync(CancellationToken ct = default)
    {
        var tss = (await SendAsync(HttpMethod.Get, $"tss/{TssId}", null, ct)).Value;
        Identity(tss, TssId);
        if (Text(tss, "state") != "INITIALIZED") throw new InvalidOperationException("TEST: TSS is not initialized.");
        var client = (await SendAsync(HttpMethod.Get, $"tss/{TssId}/client/{ClientId}", null, ct)).Value;
        Identity(client, ClientId);
        if (Text(client, "state") != "REGISTERED" || Text(client, "tss_id") != TssId) throw new InvalidOperationException("TEST: expected client is not registered.");
    }
    public async Task<FiscalTransactionCompleted> SignAsync(Guid operationId, string receiptJson, CancellationToken ct = default)
    {
        // The operation id is the transaction id, so an empty GUID would make unrelated payments
        // share one transaction.
        if (operationId == Guid.Empty) throw new InvalidOperationException("TEST: missing durable operation identity.");
        // The receipt is parsed before any request, so malformed JSON fails without contacting the
        // server.
        using var receiptDoc = JsonDocument.Parse(receiptJson);
        var receipt = receiptDoc.RootElement;
        await VerifyAsync(ct);
        var id = operationId.ToString();
        var path = $"tss/{TssId}/tx/{id}";
        // A 404 means this operation has no transaction yet. It is then created at revision 1 in
        // state ACTIVE.
        var existing = await SendAsync(HttpMethod.Get, path, null, ct, true);
        if (!existing.HasValue)
            existing = await SendAsync(HttpMethod.Put, path + "?tx_revision=1", new { state = "ACTIVE", client_id = ClientId }, ct);
        Transaction(existing.Value, id);
        // Only a transaction that is ACTIVE at revision 1 is finished, by sending revision 2 with
        // the receipt. One already FINISHED from an earlier attempt is left as it is and validated
        // below.
        if (Text(existing.Value, "state") == "ACTIVE" && existing.Value.GetProperty("revision").GetInt32() == 1)
            existing = await SendAsync(HttpMethod.Put, path + "?tx_revision=2", new { state = "FINISHED", client_id = ClientId, schema = new { standard_v1 = new { receipt } } }, ct);
        Transaction(existing.Value, id);
        var tx = existing.Value;
        if (Text(tx, "state") != "FINISHED" || tx.GetProperty("revision").GetInt32() != 2) throw new InvalidOperationException("TEST: unexpected transaction state. No replacement created.");
        var signedReceipt = tx.GetProperty("schema").GetProperty("standard_v1").GetProperty("receipt");
        // The server's copy is compared with the local receipt. This covers the case where an
        // earlier attempt finished the transaction with different contents.
        if (!SameReceipt(receipt, signedReceipt)) throw new InvalidOperationException("TEST: signed receipt differs from the saved snapshot. Manual review required.");
        var sig = tx.GetProperty("signature");
        if (string.IsNullOrWhiteSpace(Text(sig, "value"))) throw new InvalidOperationException("TEST: missing signature.");
        // The start and end times arrive as Unix seconds and are converted to UTC DateTime values.
        return new(FiscalTransactionStatus.Finished, Provider, id, Text(tx, "number"), DateTimeOffset.FromUnixTimeSeconds(tx.GetProperty("time_start").GetInt64()).UtcDateTime, DateTimeOffset.FromUnixTimeSeconds(tx.GetProperty("time_end").GetInt64()).UtcDateTime, Text(sig, "counter"), Text(sig, "value"), Text(tx, "client_serial_number"), Text(tx, "tss_serial_number"));
    }
    /// <summary>
    /// Compares the receipt type, then each amount list sorted by its key field, so the order of
    /// entries does not matter. A server payment entry may omit currency_code or give "EUR".
    /// </summary>
    static bool SameReceipt(JsonElement expected, JsonElement actual)
    {
        if (Text(expected, "receipt_type") != Text(actual, "receipt_type")) return false;
        foreach (var (arrayName, key) in new[] { ("amounts_per_vat_rate", "vat_rate"), ("amounts_per_payment_type", "payment_type") })
        {
            var left = expected.GetProperty(arrayName).EnumerateArray().OrderBy(x => Text(x, key)).ToArray();
            var right = actual.GetProperty(arrayName).EnumerateArray().OrderBy(x => Text(x, key)).ToArray();
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
                if (Text(left[i], key) != Text(right[i], key) || Text(left[i], "amount") != Text(right[i], "amount") ||
                    (arrayName == "amounts_per_payment_type" && Text(right[i], "currency_code") is not ("" or "EUR"))) return false;
        }
        return true;
    }
    /// <summary>
    /// Every request gets a fresh request-id and a token from the authentication cache. The root
    /// element is cloned because the JsonDocument it came from is disposed on return.
    /// </summary>
    async Task<JsonElement?> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct, bool allowMissing = false)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await auth.GetAccessTokenAsync(ct));
        request.Headers.Add("request-id", Guid.NewGuid().ToString());
        if (body != null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, ct);
        // With allowMissing set, a 404 returns null instead of throwing. Any other non-success
        // status throws.
        if (allowMissing && response.StatusCode == HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"TEST: Fiskaly HTTP {(int)response.StatusCode}. Retry the same payment after checking the connection.");
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return doc.RootElement.Clone();
    }
    /// <summary>
    /// A missing property yields "", so comparisons against expected values fail instead of
    /// throwing. Non-string values yield their raw JSON text.
    /// </summary>
    static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var p) ? p.ToString() : "";
    /// <summary>
    /// Requires _env to be "TEST" and _id to equal the expected id.
    /// </summary>
    static void Identity(JsonElement e, string id)
    { if (Text(e, "_env") != "TEST" || Text(e, "_id") != id) throw new InvalidOperationException("TEST: server environment or identity mismatch. Stopped."); }
    /// <summary>
    /// Requires the transaction to carry this transaction id and the configured TSS and client ids.
    /// </summary>
    static void Transaction(JsonElement e, string id)
    {
        Identity(e, id);
        if (Text(e, "tss_id") != TssId || Text(e, "client_id") != ClientId) throw new InvalidOperationException("TEST: transaction belongs to another TSS or client.");
    }
}
