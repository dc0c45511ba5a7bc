/*
 * Reports whether first-run setup is needed and performs it by creating a restaurant and a user
 * login.
 */
namespace RestaurantPOS.Application;

public interface IFirstRunSetupService
{
    Task<bool> IsSetupRequiredAsync();
    Task InitializeAsync(string restaurantName, string username, string password, string fullName, string countryCode = "DE", string? currencyCode = null);
}
