/*
 * Manages restaurant staff accounts through EF Core: lookup, creation, sign-in checks, profile,
 * password, role and active-state changes, and soft deletion. Every public method except
 * AuthenticateAsync first demands the Users permission, then checks access to the owning
 * restaurant once that restaurant's id is known, loading the user first when only its id is given.
 * Usernames are trimmed and lowercased before every query and write, so " Bob" and "bob" count as
 * the same name within one restaurant. Reads use no tracking, while changes load a tracked entity
 * through GetTrackedUserAsync, edit it and save. Deleted accounts stay as rows flagged IsDeleted
 * and are filtered out of lookups.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class UserService : IUserService
{
    private readonly AppDbContext _dbContext;
    private readonly IAuthorizationService _authorization;

    public UserService(AppDbContext dbContext, IAuthorizationService authorization)
    {
        _dbContext = dbContext;
        _authorization = authorization;
    }

    public async Task<User?> GetByIdAsync(Guid id)
    {
        // The restaurant check must wait until the row is loaded, because only the row holds the
        // restaurant id. An unknown or deleted id returns null without a restaurant check.
        _authorization.RequirePermission(AppPermission.Users);

        var user = await _dbContext.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        if (user is null)
            return null;

        _authorization.RequireRestaurant(user.RestaurantId);

        return user;
    }

    public async Task<IEnumerable<User>> GetByRestaurantIdAsync(Guid restaurantId)
    {
        _authorization.RequirePermission(AppPermission.Users);
        _authorization.RequireRestaurant(restaurantId);

        return await _dbContext.Users
            .AsNoTracking()
            .Where(x => !x.IsDeleted && x.RestaurantId == restaurantId)
            .OrderBy(x => x.FullName)
            .ToListAsync();
    }

    public async Task<User> CreateAsync(
        Guid restaurantId,
        string username,
        string password,
        string fullName,
        UserRole role)
    {
        _authorization.RequirePermission(AppPermission.Users);
        _authorization.RequireRestaurant(restaurantId);

        // The name is normalized before validation, so an all-space name becomes empty and is
        // rejected below.
        var normalizedUsername = NormalizeUsername(username);
        var normalizedFullName = fullName.Trim();

        if (string.IsNullOrWhiteSpace(normalizedUsername))
            throw new InvalidOperationException("Username is required.");

        if (string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException("Password is required.");

        if (string.IsNullOrWhiteSpace(normalizedFullName))
            throw new InvalidOperationException("Full name is required.");

        // This check has no IsDeleted or IsActive filter, so a soft-deleted or inactive account
        // still reserves its username.
        var exists = await _dbContext.Users.AnyAsync(x =>
            x.RestaurantId == restaurantId &&
            x.Username == normalizedUsername);

        if (exists)
            throw new InvalidOperationException("Username already exists.");

        var user = new User
        {
            RestaurantId = restaurantId,
            Username = normalizedUsername,
            FullName = normalizedFullName,
            PasswordHash = UserPasswordHasher.HashPassword(password),
            Role = role,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        _dbContext.Users.Add(user);
        await _dbContext.SaveChangesAsync();

        return user;
    }

    /// <summary>
    /// Makes no permission or restaurant check. It returns null alike for an unknown, inactive or
    /// deleted user and for a wrong password, so callers cannot tell these cases apart.
    /// </summary>
    public async Task<User?> AuthenticateAsync(
        Guid restaurantId,
        string username,
        string password)
    {
        var normalizedUsername = NormalizeUsername(username);

        var user = await _dbContext.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(x =>
                x.RestaurantId == restaurantId &&
                x.Username == normalizedUsername &&
                x.IsActive &&
                !x.IsDeleted);

        if (user is null)
            return null;

        if (!UserPasswordHasher.VerifyPassword(password, user.PasswordHash))
            return null;

        return user;
    }

    public async Task UpdateAsync(Guid userId, string username, string fullName)
    {
        _authorization.RequirePermission(AppPermission.Users);

        // The entity is tracked, so the property edits below are written by SaveChangesAsync.
        var user = await GetTrackedUserAsync(userId);

        _authorization.RequireRestaurant(user.RestaurantId);

        var normalizedUsername = NormalizeUsername(username);
        var normalizedFullName = fullName.Trim();

        if (string.IsNullOrWhiteSpace(normalizedUsername))
            throw new InvalidOperationException("Username is required.");

        if (string.IsNullOrWhiteSpace(normalizedFullName))
            throw new InvalidOperationException("Full name is required.");

        // The current user is excluded, so saving an unchanged username does not count as a clash.
        var exists = await _dbContext.Users.AnyAsync(x =>
            x.RestaurantId == user.RestaurantId &&
            x.Username == normalizedUsername &&
            x.Id != user.Id);

        if (exists)
            throw new InvalidOperationException("Username already exists.");

        user.Username = normalizedUsername;
        user.FullName = normalizedFullName;

        await _dbContext.SaveChangesAsync();
    }

    public async Task ChangePasswordAsync(Guid userId, string newPassword)
    {
        _authorization.RequirePermission(AppPermission.Users);

        // The password is validated before any database read, so a blank password fails without
        // loading the user.
        if (string.IsNullOrWhiteSpace(newPassword))
            throw new InvalidOperationException("Password is required.");

        var user = await GetTrackedUserAsync(userId);

        _authorization.RequireRestaurant(user.RestaurantId);

        user.PasswordHash = UserPasswordHasher.HashPassword(newPassword);
        await _dbContext.SaveChangesAsync();
    }

    public async Task SetActiveAsync(Guid userId, bool isActive)
    {
        _authorization.RequirePermission(AppPermission.Users);

        var user = await GetTrackedUserAsync(userId);

        _authorization.RequireRestaurant(user.RestaurantId);

        // The guard runs only when an active Admin is being switched off. For example, with active
        // Admins A and B, deactivating A finds B and succeeds. Deactivating B afterwards finds no
        // other active Admin and throws. Non-admins and reactivations skip the query.
        if (user.Role == UserRole.Admin && user.IsActive && !isActive)
        {
            var anotherAdminExists = await _dbContext.Users.AnyAsync(x =>
                x.RestaurantId == user.RestaurantId &&
                x.Id != user.Id &&
                x.Role == UserRole.Admin &&
                x.IsActive &&
                !x.IsDeleted);

            if (!anotherAdminExists)
                throw new InvalidOperationException("The last active Admin account cannot be deactivated.");
        }

        user.IsActive = isActive;
        await _dbContext.SaveChangesAsync();
    }

    public async Task UpdateRoleAsync(Guid userId, UserRole role)
    {
        _authorization.RequirePermission(AppPermission.Users);

        var user = await GetTrackedUserAsync(userId);

        _authorization.RequireRestaurant(user.RestaurantId);

        // Applies the same last-active-Admin rule as SetActiveAsync, but to a demotion. Changing
        // an Admin to Admin, or demoting an inactive Admin, passes without the query.
        if (user.Role == UserRole.Admin && user.IsActive && role != UserRole.Admin)
        {
            var anotherAdminExists = await _dbContext.Users.AnyAsync(x =>
                x.RestaurantId == user.RestaurantId &&
                x.Id != user.Id &&
                x.Role == UserRole.Admin &&
                x.IsActive &&
                !x.IsDeleted);

            if (!anotherAdminExists)
                throw new InvalidOperationException("The last active Admin account cannot change role.");
        }

        user.Role = role;
        await _dbContext.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid userId)
    {
        _authorization.RequirePermission(AppPermission.Users);

        var user = await GetTrackedUserAsync(userId);

        _authorization.RequireRestaurant(user.RestaurantId);

        // Admins are refused whatever their active state, so no last-admin count is needed here.
        if (user.Role == UserRole.Admin)
            throw new InvalidOperationException("Admin accounts cannot be deleted.");

        // Both flags are set, and the row is kept. Later lookups and GetTrackedUserAsync then
        // treat the account as missing.
        user.IsActive = false;
        user.IsDeleted = true;
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Unlike GetByIdAsync, this throws instead of returning null. It does no permission checks of
    /// its own, so callers must make them.
    /// </summary>
    private async Task<User> GetTrackedUserAsync(Guid userId)
    {
        var user = await _dbContext.Users
            .FirstOrDefaultAsync(x => x.Id == userId && !x.IsDeleted);

        if (user is null)
            throw new InvalidOperationException("User was not found.");

        return user;
    }

    /// <summary>
    /// ToLowerInvariant lowercases the same way under every culture, so stored names and lookup
    /// names match regardless of the server's locale.
    /// </summary>
    private static string NormalizeUsername(string username)
        => username.Trim().ToLowerInvariant();
}
