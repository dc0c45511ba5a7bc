/*
 * Declares the user-account operations the application calls: lookups by id or restaurant,
 * creation, sign-in, and changes to profile, password, role, active state and access.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IUserService
{
    Task<User?> GetByIdAsync(Guid id);
    Task<IEnumerable<User>> GetByRestaurantIdAsync(Guid restaurantId);
    Task<User> CreateAsync(Guid restaurantId, string username, string password, string fullName, UserRole role);
    Task<User?> AuthenticateAsync(Guid restaurantId, string username, string password);
    Task UpdateAsync(Guid userId, string username, string fullName);
    Task ChangePasswordAsync(Guid userId, string newPassword);
    Task UpdateRoleAsync(Guid userId, UserRole role);
    Task DeleteAsync(Guid userId);
    Task SetActiveAsync(Guid userId, bool isActive);
    /// <summary>
    /// The default body throws NotSupportedException, so an implementation that does not override
    /// this method still compiles but fails when it is called.
    /// </summary>
    Task SetAccessAsync(Guid userId, IEnumerable<AppPermission> ticked, Guid? deliveryDriverId, bool createDriver)
        => throw new NotSupportedException();
}
