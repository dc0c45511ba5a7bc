namespace RestaurantPOS.Infrastructure.Licensing;

/// <summary>The result of one download attempt.</summary>
public enum LicenseSyncResult
{
    /// <summary>A longer key was downloaded and saved.</summary>
    Updated,
    /// <summary>The download worked, but the key was not kept — the computer already has one that lasts at least as long, or it does not fit this computer.</summary>
    UpToDate,
    /// <summary>No key has been created for this computer yet.</summary>
    NoKeyYet,
    /// <summary>
    /// Covers network errors, timeouts, any non-404 error status, and replies longer than 4000
    /// characters.
    /// </summary>
    Failed
}

/// <summary>
/// Downloads this computer's licence key. Each computer has its own address, with the machine
/// code in the name.
/// </summary>
public static class LicenseSync
{
    private const string DefaultBaseUrl = "https://vendor.example/license";

    /// <summary>
    /// One shared client for every fetch. The 15 seconds cover the whole request, including the
    /// body.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// The trailing slash is removed because the request path adds its own.
    /// </summary>
    private static string BaseUrl =>
        Environment.GetEnvironmentVariable("RESTAURANTPOS_LICENSE_URL") is { Length: > 0 } value
            ? value.TrimEnd('/')
            : DefaultBaseUrl;

    public static async Task<LicenseSyncResult> FetchAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The ticks value makes every address unique, so a cache cannot hand back an older
            // key.
            using var response = await Http.GetAsync($"{BaseUrl}/keys/{LicenseService.MachineCode}.txt?t={DateTime.UtcNow.Ticks}",
                cancellationToken);
            // A 404 means no key file exists yet. It is reported apart from other failures.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return LicenseSyncResult.NoKeyYet;
            if (!response.IsSuccessStatusCode)
                return LicenseSyncResult.Failed;

            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // A real key is short, so longer replies are rejected before any parsing.
            if (text.Length > 4000)
                return LicenseSyncResult.Failed;
            return LicenseService.ActivateIfNewer(text) ? LicenseSyncResult.Updated : LicenseSyncResult.UpToDate;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return LicenseSyncResult.Failed;
        }
    }
}
