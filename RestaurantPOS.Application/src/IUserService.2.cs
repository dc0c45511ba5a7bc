/*
 * Manages users within a restaurant: creating them with credentials and a role, authenticating,
 * then updating details, password, role or active flag, or deleting by user id.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IUserService
{
    Task<User?> GetByIdAsync(Guid id);
    Task<IEnumerable<User>> GetByRestaurantIdAsync(Guid restaurantId);
    Task<User> CreateAsync(Guid restaurantId, string username, string password, string fullName, UserRole role);
    /// <summary>
    /// Returns a non-nullable User and is scoped by restaurant id as well as username.
    /// </summary>
    Task<User> AuthenticateAsync(Guid restaurantId, string username, string password);
    Task UpdateAsync(Guid userId, string username, string fullName);
    Task ChangePasswordAsync(Guid userId, string newPassword);
    Task UpdateRoleAsync(Guid userId, UserRole role);
    Task DeleteAsync(Guid userId);
    Task SetActiveAsync(Guid userId, bool isActive);
}
