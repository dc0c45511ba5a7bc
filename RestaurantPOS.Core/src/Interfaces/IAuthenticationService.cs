/*
 * Declares the authentication operations: checking for and completing first-admin setup, logging
 * in and out, and reading the current user, which may be absent.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Core.Interfaces
{
    public interface IAuthenticationService
    {
        Task<bool> RequiresInitialSetupAsync();
        Task<User> CreateInitialAdminAsync(string username, string fullName, string password, string confirmation);
        Task<User?> LoginAsync(string username, string password);
        Task LogoutAsync();
        User? GetCurrentUser();
    }
}
