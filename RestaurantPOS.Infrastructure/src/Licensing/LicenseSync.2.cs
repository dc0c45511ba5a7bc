using System.Net;
using System.Net.Http;

namespace RestaurantPOS.Infrastructure.Licensing;

/// <summary>
/// What the last look for a published key found, so the caller can tell «up to date» from «could not look».
/// </summary>
public enum LicenseSyncResult
{
    Updated,
    UpToDate,
    NoKeyYet,
    Failed,
}

/// <summary>
/// Looks once for the key published for this machine and installs it when it is newer. Best-effort:
/// every failure is reported as <see cref="LicenseSyncResult.Failed"/>, never thrown.
/// </summary>
public static class LicenseSync
{
    /// <summary>
    /// Used only when RESTAURANTPOS_LICENSE_URL is unset or empty.
    /// </summary>
    private const string DefaultBaseUrl = "https://licensing.example/license";

    /// <summary>
    /// One shared client for the whole process; a slow server gives up after 15 seconds and the
    /// result is Failed.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// <c>RESTAURANTPOS_LICENSE_URL</c> overrides the default address.
    /// </summary>
    private static string BaseUrl =>
        Environment.GetEnvironmentVariable("RESTAURANTPOS_LICENSE_URL") is { Length: > 0 } folder
            ? folder.TrimEnd('/')
            : DefaultBaseUrl;

    /// <returns>What the look found — <see cref="LicenseSyncResult"/>.</returns>
    /// <remarks>
    /// The key is a file per machine code (<c>keys/{code}.txt</c>); a 404 means none has been published yet.
    /// </remarks>
    public static async Task<LicenseSyncResult> FetchAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The tick query string makes each URL unique, so caches along the way cannot return
            // an older key.
            using var response = await Http.GetAsync($"{BaseUrl}/keys/{LicenseService.MachineCode}.txt?t={DateTime.UtcNow.Ticks}", cancellationToken);
            // A 404 is checked before the general success test so that it is reported as NoKeyYet,
            // not Failed.
            if (response.StatusCode == HttpStatusCode.NotFound) return LicenseSyncResult.NoKeyYet;
            if (!response.IsSuccessStatusCode) return LicenseSyncResult.Failed;

            var keyText = await response.Content.ReadAsStringAsync(cancellationToken);
            // Anything over 4000 characters is refused before it is parsed.
            if (keyText.Length > 4000) return LicenseSyncResult.Failed;
            // UpToDate also covers a key that was fetched but refused, for example one for another
            // machine or an expired one.
            return LicenseService.ActivateIfNewer(keyText)
                ? LicenseSyncResult.Updated
                : LicenseSyncResult.UpToDate;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return LicenseSyncResult.Failed;
        }
    }
}
