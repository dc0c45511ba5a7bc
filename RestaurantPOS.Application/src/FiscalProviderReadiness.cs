/*
 * Decides whether a provider's capability set counts as production ready. The set must be
 * non-null, flagged as production, and have a non-blank name that, after trimming, is not on a
 * list of non-production names. EnsureProductionReady turns a false answer into an exception. The
 * idempotency and lookup flags are not consulted here.
 */
namespace RestaurantPOS.Application;

public sealed record FiscalProviderCapabilities(
    string ProviderName,
    bool IsProductionProvider,
    bool SupportsTransactionLookup,
    bool SupportsIdempotentStart,
    bool SupportsIdempotentFinish,
    bool SupportsIdempotentCancel);

public static class FiscalProviderReadiness
{
    /// <summary>
    /// The comparison ignores case, and names are trimmed before lookup, so " Mock " is also
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> NonProductionProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        "NO-OP",
        "NOOP",
        "TEST",
        "FAKE",
        "MOCK"
    };

    public static bool IsProductionReady(FiscalProviderCapabilities? capabilities)
    {
        if (capabilities is null)
        {
            return false;
        }

        if (!capabilities.IsProductionProvider)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(capabilities.ProviderName))
        {
            return false;
        }

        string providerName = capabilities.ProviderName.Trim();
        return !NonProductionProviders.Contains(providerName);
    }

    public static void EnsureProductionReady(FiscalProviderCapabilities? capabilities)
    {
        if (IsProductionReady(capabilities))
        {
            return;
        }

        throw new InvalidOperationException("A production fiscal provider is not configured.");
    }
}
