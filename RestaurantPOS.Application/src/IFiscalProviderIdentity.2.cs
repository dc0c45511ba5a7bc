/*
 * Names the fiscal provider in use, as a plain string.
 */
namespace RestaurantPOS.Application;

public interface IFiscalProviderIdentity
{
    string ProviderName { get; }
}
