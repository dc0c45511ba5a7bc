/*
 * Talks to a remote license server over HTTP to activate and validate licenses, authorize an app
 * version, check for and download updates, and send installation heartbeats. Every call goes
 * through one static HttpClient, against a base URL fixed at construction. Each public method
 * catches every exception and returns a result record with a Spanish message instead of throwing.
 * Activation, validation, update checks and version authorization go through the retry helpers.
 * The latest-release lookup, the installer download and the heartbeat make a single attempt.
 */
using System.Net.Http.Json;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System;

namespace RestaurantPOS.Client.Helpers.Licensing;

public sealed class OnlineLicenseClient
{
    /// <summary>
    /// Shared by all instances and calls. The 20-second timeout applies to each attempt separately
    /// and surfaces as a TaskCanceledException, which is why the retry helpers catch that type.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _baseUrl;

    /// <summary>
    /// Makes up to three attempts, waiting 500 ms after the first failure and 1000 ms after the
    /// second. The `when (attempt &lt; 3)` filters let the third attempt's exception escape
    /// unchanged to the caller's catch. Only exceptions are retried: a response with an error
    /// status code is returned at once.
    /// </summary>
    private static async Task<HttpResponseMessage> GetWithTransientRetryAsync(string url)
    {
        Exception? lastError = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try { return await Http.GetAsync(url); }
            catch (TaskCanceledException ex) when (attempt < 3) { lastError = ex; }
            catch (HttpRequestException ex) when (attempt < 3) { lastError = ex; }

            await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt));
        }

        throw lastError ?? new HttpRequestException("No se pudo consultar el servidor de licencias.");
    }

    /// <summary>
    /// Has the same retry and delay rules as the GET helper. The request object is serialized again
    /// as JSON on every attempt.
    /// </summary>
    private static async Task<HttpResponseMessage> PostJsonWithTransientRetryAsync<TRequest>(string url, TRequest request)
    {
        Exception? lastError = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try { return await Http.PostAsJsonAsync(url, request); }
            catch (TaskCanceledException ex) when (attempt < 3) { lastError = ex; }
            catch (HttpRequestException ex) when (attempt < 3) { lastError = ex; }

            await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt));
        }

        throw lastError ?? new HttpRequestException("No se pudo enviar la solicitud al servidor de licencias.");
    }

    /// <summary>
    /// Uses the explicit argument first, then the environment variable, then the built-in default.
    /// The trailing slash is trimmed so that endpoint paths appended with a leading "/" never
    /// produce a double slash.
    /// </summary>
    public OnlineLicenseClient(string? baseUrl = null)
    {
        _baseUrl = (baseUrl
            ?? Environment.GetEnvironmentVariable("RALDATIX_LICENSE_SERVER")
            ?? "https://licenses.pos-vendor.example").TrimEnd('/');
    }

    /// <summary>
    /// The key and machine id are trimmed, but the version string is sent as given. A body that is
    /// not JSON makes ReadFromJsonAsync throw, and that is reported as a connection failure.
    /// </summary>
    public async Task<OnlineLicenseActivationResult> ActivateAsync(string licenseKey, string machineId, string appVersion)
    {
        try
        {
            var request = new OnlineLicenseActivationRequest(licenseKey.Trim(), machineId.Trim(), appVersion);
            using var response = await PostJsonWithTransientRetryAsync($"{_baseUrl}/api/licenses/activate", request);
            var payload = await response.Content.ReadFromJsonAsync<OnlineLicenseActivationResponse>();
            if (payload is null)
            {
                return new OnlineLicenseActivationResult(false, "El servidor no devolvio una respuesta valida.", null, null);
            }
            // Success needs all three conditions. For example, a 200 reply with Success true but
            // blank LicenseContent still yields false, while the server's message is passed
            // through.
            return new OnlineLicenseActivationResult(response.IsSuccessStatusCode && payload.Success && !string.IsNullOrWhiteSpace(payload.LicenseContent), payload.Message, payload.LicenseContent, payload.UpdatesUntil);
        }
        catch (Exception ex)
        {
            return new OnlineLicenseActivationResult(false, $"No se pudo conectar con el servidor de licencias: {ex.GetBaseException().Message}", null, null);
        }
    }

    /// <summary>
    /// The second result argument is true only when a JSON payload was parsed, so callers can tell
    /// a server answer apart from a failure to reach or read the server.
    /// </summary>
    public async Task<OnlineLicenseValidationResult> ValidateAsync(string licenseKey, string machineId)
    {
        try
        {
            var request = new OnlineLicenseValidationRequest(licenseKey.Trim(), machineId.Trim());
            using var response = await PostJsonWithTransientRetryAsync($"{_baseUrl}/api/licenses/validate", request);
            var payload = await response.Content.ReadFromJsonAsync<OnlineLicenseValidationResponse>();
            if (payload is null)
            {
                return new OnlineLicenseValidationResult(false, false, "El servidor no devolvio una respuesta valida.", null, null);
            }
            return new OnlineLicenseValidationResult(response.IsSuccessStatusCode && payload.Success, true, payload.Message, payload.Status, payload.UpdatesUntil);
        }
        catch (Exception ex)
        {
            return new OnlineLicenseValidationResult(false, false, $"No se pudo conectar con el servidor de licencias: {ex.GetBaseException().Message}", null, null);
        }
    }

    /// <summary>
    /// The query values are escaped with Uri.EscapeDataString, so characters such as '&amp;' or '+'
    /// in a key cannot split or alter the query string.
    /// </summary>
    public async Task<OnlineLicenseUpdateResult> CheckUpdatesAsync(string licenseKey, string machineId, string version)
    {
        try
        {
            var url = $"{_baseUrl}/api/updates/check?licenseKey={Uri.EscapeDataString(licenseKey.Trim())}&machineId={Uri.EscapeDataString(machineId.Trim())}&version={Uri.EscapeDataString(version.Trim())}";
            using var response = await GetWithTransientRetryAsync(url);
            var payload = await response.Content.ReadFromJsonAsync<OnlineLicenseUpdateResponse>();
            if (payload is null)
            {
                return new OnlineLicenseUpdateResult(false, false, null, null, null, "El servidor no devolvio una respuesta valida.");
            }
            // The HTTP status is not checked here, so every field comes straight from whatever
            // payload was parsed.
            return new OnlineLicenseUpdateResult(payload.UpdatesAllowed, payload.UpdateAvailable, payload.LatestVersion, payload.DownloadUrl, payload.Sha256, payload.Message);
        }
        catch (Exception ex)
        {
            return new OnlineLicenseUpdateResult(false, false, null, null, null, $"No se pudo consultar actualizaciones: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// The first result argument is true whenever a payload was parsed, even with an error status.
    /// Whether the version may run depends on payload.Allowed alone.
    /// </summary>
    public async Task<OnlineLicenseVersionAuthorizationResult> AuthorizeVersionAsync(string licenseKey, string machineId, string version)
    {
        try
        {
            var url = $"{_baseUrl}/api/licenses/authorize-version?licenseKey={Uri.EscapeDataString(licenseKey.Trim())}&machineId={Uri.EscapeDataString(machineId.Trim())}&version={Uri.EscapeDataString(version.Trim())}";
            using var response = await GetWithTransientRetryAsync(url);
            var payload = await response.Content.ReadFromJsonAsync<OnlineLicenseVersionAuthorizationResponse>();
            if (payload is null)
            {
                return new OnlineLicenseVersionAuthorizationResult(false, false, "El servidor no devolvio una respuesta valida.", null, null);
            }
            return new OnlineLicenseVersionAuthorizationResult(true, payload.Allowed, payload.Message, payload.UpdatesUntil, payload.MaxAllowedVersion);
        }
        catch (Exception ex)
        {
            return new OnlineLicenseVersionAuthorizationResult(false, false, $"No se pudo comprobar la autorizacion de esta version: {ex.GetBaseException().Message}", null, null);
        }
    }

    /// <summary>
    /// The server only reports its latest release, and the comparison with the caller's version
    /// happens locally.
    /// </summary>
    public async Task<OnlineLicenseUpdateResult> GetLatestReleaseAsync(string version)
    {
        try
        {
            using var response = await Http.GetAsync($"{_baseUrl}/api/updates/latest");
            var payload = await response.Content.ReadFromJsonAsync<OnlineLicenseReleaseResponse>();
            if (payload is null)
            {
                return new OnlineLicenseUpdateResult(false, false, null, null, null, "El servidor no devolvio una respuesta valida.");
            }
            var latestVersion = payload.Version;
            // An unparseable version becomes 0.0.0.0. With an unreadable latest version, the
            // comparison is never greater, so no update is reported.
            var current = Version.TryParse(version, out var parsedCurrent) ? parsedCurrent : new Version(0, 0, 0, 0);
            var latest = Version.TryParse(latestVersion, out var parsedLatest) ? parsedLatest : new Version(0, 0, 0, 0);
            // System.Version compares numerically, field by field. For example, latest "1.10.0"
            // against current "1.2.0" gives 10 > 2, so an update is available, where a string
            // comparison would say otherwise.
            var updateAvailable = latest > current;
            return new OnlineLicenseUpdateResult(true, updateAvailable, latestVersion, payload.DownloadUrl, payload.Sha256, updateAvailable ? "Actualizacion disponible." : "Ya tienes la ultima version disponible.");
        }
        catch (Exception ex)
        {
            return new OnlineLicenseUpdateResult(false, false, null, null, null, $"No se pudo consultar actualizaciones: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Refuses to download without a checksum. The response is streamed to disk and hashed chunk by
    /// chunk, so the file is never held in memory. On a mismatch or any exception, the file at the
    /// destination is deleted before returning.
    /// </summary>
    public async Task<OnlineLicenseDownloadResult> DownloadInstallerAsync(string downloadUrl, string expectedSha256, string destinationPath)
    {
        try
        {
            // Spaces are stripped and the hex is uppercased. The later comparison is
            // case-insensitive as well.
            var expected = NormalizeHex(expectedSha256);
            if (string.IsNullOrWhiteSpace(expected))
            {
                return new OnlineLicenseDownloadResult(false, "El servidor no proporciono el checksum del instalador.", destinationPath, null);
            }

            var url = ResolveUrl(downloadUrl);
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
            // incrementally by the loop below.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws here, and the catch block turns it into a failure
            // result.
            response.EnsureSuccessStatusCode();

            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await using var sourceStream = await response.Content.ReadAsStreamAsync();
            await using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
            // The hash covers exactly the bytes written to the file, because both receive the same
            // buffer slice in the same iteration.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            int read;
            while ((read = await sourceStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, read);
                sha.AppendData(buffer, 0, read);
            }

            // Convert.ToHexString yields uppercase hex, for example "AB12…", matching the
            // normalized expected value.
            var hash = Convert.ToHexString(sha.GetHashAndReset());
            if (!hash.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                // The file stream was opened with FileShare.None, so it is disposed first to
                // release the handle before File.Delete runs.
                await fileStream.DisposeAsync();
                try { File.Delete(destinationPath); } catch { }
                return new OnlineLicenseDownloadResult(false, "El checksum del instalador no coincide.", destinationPath, hash);
            }

            return new OnlineLicenseDownloadResult(true, "Instalador descargado correctamente.", destinationPath, hash);
        }
        catch (Exception ex)
        {
            // This runs for any failure, including one before the file was opened. So a file
            // already present at destinationPath is also removed, for example after an HTTP error
            // status.
            try { if (File.Exists(destinationPath)) File.Delete(destinationPath); } catch { }
            return new OnlineLicenseDownloadResult(false, $"No se pudo descargar el instalador: {ex.GetBaseException().Message}", destinationPath, null);
        }
    }

    public async Task<OnlineInstallationTelemetryResult> SendInstallationHeartbeatAsync(OnlineInstallationTelemetryRequest request)
    {
        try
        {
            // The heartbeat makes a single attempt with no retry. A failure is reported only
            // through the returned result.
            using var response = await Http.PostAsJsonAsync($"{_baseUrl}/api/telemetry/installations/heartbeat", request);
            var payload = await response.Content.ReadFromJsonAsync<OnlineInstallationTelemetryResponse>();
            if (payload is null)
            {
                return new OnlineInstallationTelemetryResult(false, "El servidor no devolvio una respuesta valida.");
            }

            // The success flag needs both a success status and payload.Success.
            return new OnlineInstallationTelemetryResult(response.IsSuccessStatusCode && payload.Success, payload.Success ? "Telemetria registrada." : "No se pudo registrar la telemetria.");
        }
        catch (Exception ex)
        {
            return new OnlineInstallationTelemetryResult(false, $"No se pudo enviar telemetria: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// A blank input returns the base URL, and an absolute URI is used as given. Anything else is
    /// treated as a path under the base URL: "/files/setup.exe" becomes the base URL followed by
    /// "/files/setup.exe", with one slash between them.
    /// </summary>
    private string ResolveUrl(string url)
    {
        var raw = (url ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return _baseUrl;
        }
        return Uri.TryCreate(raw, UriKind.Absolute, out var absolute)
            ? absolute.ToString()
            : $"{_baseUrl}/{raw.TrimStart('/')}";
    }

    /// <summary>
    /// A null value becomes an empty string. Only space characters are removed from inside the
    /// value: "ab cd " becomes "ABCD".
    /// </summary>
    private static string NormalizeHex(string? value)
        => (value ?? string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
}

/// <summary>
/// This is serialized as the JSON body for the activation endpoint.
/// </summary>
public sealed record OnlineLicenseActivationRequest(string LicenseKey, string MachineId, string AppVersion);

/// <summary>
/// This is deserialized from the activation reply. Properties missing from the JSON keep their
/// default values, false or null.
/// </summary>
public sealed record OnlineLicenseActivationResponse(
    bool Success,
    string? Message,
    string? LicenseContent,
    DateTime? UpdatesUntil);

/// <summary>
/// This is returned to callers. Success is recomputed from the HTTP status and the payload, not
/// copied from the server's flag.
/// </summary>
public sealed record OnlineLicenseActivationResult(
    bool Success,
    string? Message,
    string? LicenseContent,
    DateTime? UpdatesUntil);

/// <summary>
/// This is serialized as the JSON body for the validation endpoint.
/// </summary>
public sealed record OnlineLicenseValidationRequest(string LicenseKey, string MachineId);
