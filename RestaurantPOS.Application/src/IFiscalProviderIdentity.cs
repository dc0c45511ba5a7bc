/*
 * Exposes a single read-only provider name string.
 */
namespace RestaurantPOS.Application;

public interface IFiscalProviderIdentity
{
    string ProviderName { get; }
}
