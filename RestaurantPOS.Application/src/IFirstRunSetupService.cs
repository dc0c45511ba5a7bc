/*
 * Reports whether setup is still required, and initializes a restaurant from a name plus a user's
 * credentials and full name; the country code defaults to "DE" and the currency to null.
 */
namespace RestaurantPOS.Application;

public interface IFirstRunSetupService
{
    Task<bool> IsSetupRequiredAsync();

    Task InitializeAsync(
        string restaurantName,
        string username,
        string password,
        string fullName,
        string countryCode = "DE",
        string? currencyCode = null);
}
