/*
 * Gets a bearer access token by posting the configured API key and secret to "auth" under the
 * options' base URL, and caches it until a locally computed UTC expiry. GetAccessTokenAsync
 * returns the cached token without locking while it is non-blank and unexpired. Otherwise it waits
 * on a one-slot semaphore and checks the cache again, so only one caller at a time runs the
 * request. InvalidateToken empties the cache, so the next call fetches a new token.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RestaurantPOS.Infrastructure;

public sealed class FiskalyAuthenticationClient
{
    private readonly HttpClient _httpClient;
    private readonly FiskalyFiscalOptions _options;
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    private string? _accessToken;
    /// <summary>
    /// Starts at DateTime.MinValue, so no token counts as usable until the first successful fetch.
    /// </summary>
    private DateTime _accessTokenExpiresAtUtc;

    public FiskalyAuthenticationClient(
        HttpClient httpClient,
        FiskalyFiscalOptions options)
    {
        _httpClient = httpClient
            ?? throw new ArgumentNullException(nameof(httpClient));

        _options = options
            ?? throw new ArgumentNullException(nameof(options));

        // The HttpClient passed in gets this BaseAddress, and so does any other user of the same
        // instance. A relative "auth" path is resolved against it: with the default URL ending in
        // "/", it becomes ".../api/v2/auth". A non-absolute BaseUrl makes the Uri constructor
        // throw here.
        _httpClient.BaseAddress =
            new Uri(
                _options.BaseUrl,
                UriKind.Absolute);
    }

    public async Task<string> GetAccessTokenAsync(
        CancellationToken cancellationToken = default)
    {
        if (HasUsableCachedToken())
        {
            return _accessToken!;
        }

        await _tokenLock.WaitAsync(cancellationToken);

        try
        {
            // Another caller may have stored a fresh token while this one waited on the semaphore;
            // this check keeps that from causing a second request.
            if (HasUsableCachedToken())
            {
                return _accessToken!;
            }

            // Blank credentials fail here, before any HTTP call is made.
            EnsureCredentialsConfigured();

            using var response =
                await _httpClient.PostAsJsonAsync(
                    "auth",
                    new AuthenticationRequest(
                        _options.ApiKey,
                        _options.ApiSecret),
                    cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw
                    new InvalidOperationException(
                        $"fiskaly authentication failed with HTTP status {(int)response.StatusCode}.");
            }

            var json =
                await response.Content
                    .ReadFromJsonAsync<AuthenticationResponse>(
                        cancellationToken);

            if (json is null ||
                string.IsNullOrWhiteSpace(json.AccessToken))
            {
                throw
                    new InvalidOperationException(
                        "fiskaly authentication returned no access token.");
            }

            _accessToken = json.AccessToken;

            // A missing or non-positive lifetime falls back to 300 s. The stored expiry is 60 s
            // early with a 30 s floor: 300 gives 240 s and 60 gives 30 s.
            var expiresInSeconds =
                json.AccessTokenExpiresIn > 0
                    ? json.AccessTokenExpiresIn
                    : 300;

            _accessTokenExpiresAtUtc =
                DateTime.UtcNow.AddSeconds(
                    Math.Max(30, expiresInSeconds - 60));

            return _accessToken;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Runs without the semaphore. It only empties the cache; a fetch already in progress can still
    /// store its token afterwards.
    /// </summary>
    public void InvalidateToken()
    {
        _accessToken = null;
        _accessTokenExpiresAtUtc = DateTime.MinValue;
    }

    private bool HasUsableCachedToken() =>
        !string.IsNullOrWhiteSpace(_accessToken) &&
        DateTime.UtcNow < _accessTokenExpiresAtUtc;

    private void EnsureCredentialsConfigured()
    {
        if (string.IsNullOrWhiteSpace(_options.ApiKey) ||
            string.IsNullOrWhiteSpace(_options.ApiSecret))
        {
            throw
                new InvalidOperationException(
                    "fiskaly TEST API credentials are not configured.");
        }
    }

    private sealed record AuthenticationRequest(
        [property: JsonPropertyName("api_key")]
        string ApiKey,
        [property: JsonPropertyName("api_secret")]
        string ApiSecret);

    private sealed record AuthenticationResponse(
        [property: JsonPropertyName("access_token")]
        string AccessToken,
        [property: JsonPropertyName("access_token_expires_in")]
        int AccessTokenExpiresIn);
}
