/*
 * Holds the connection and credential settings for the fiscal service: base URL, API key and
 * secret, TSS id and client id, which can also be read from environment variables.
 */
namespace RestaurantPOS.Infrastructure;

public sealed class FiskalyFiscalOptions
{
    public const string DefaultBaseUrl =
        "https://kassensichv-middleware.fiskaly.com/api/v2/";

    public string BaseUrl { get; init; } = DefaultBaseUrl;

    public string ApiKey { get; init; } = string.Empty;

    public string ApiSecret { get; init; } = string.Empty;

    public string TssId { get; init; } = string.Empty;

    public string ClientId { get; init; } = string.Empty;

    /// <summary>
    /// True only when all four identifiers are non-blank. BaseUrl is not checked.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(ApiKey) &&
        !string.IsNullOrWhiteSpace(ApiSecret) &&
        !string.IsNullOrWhiteSpace(TssId) &&
        !string.IsNullOrWhiteSpace(ClientId);

    /// <summary>
    /// An unset variable becomes an empty string, so IsConfigured stays false and no null reaches
    /// callers. BaseUrl keeps its default.
    /// </summary>
    public static FiskalyFiscalOptions FromEnvironment()
        => new()
        {
            ApiKey =
                Environment.GetEnvironmentVariable(
                    "RESTAURANTPOS_FISKALY_API_KEY")
                ?? string.Empty,
            ApiSecret =
                Environment.GetEnvironmentVariable(
                    "RESTAURANTPOS_FISKALY_API_SECRET")
                ?? string.Empty,
            TssId =
                Environment.GetEnvironmentVariable(
                    "RESTAURANTPOS_FISKALY_TSS_ID")
                ?? string.Empty,
            ClientId =
                Environment.GetEnvironmentVariable(
                    "RESTAURANTPOS_FISKALY_CLIENT_ID")
                ?? string.Empty
        };
}
