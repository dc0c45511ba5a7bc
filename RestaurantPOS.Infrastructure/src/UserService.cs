/*
 * Manages restaurant staff accounts with EF Core: lookup, creation, password login checks, edits,
 * activation, role changes, soft deletion, and permission and delivery-driver linking. Every
 * public method except AuthenticateAsync first requires ManageUsers, then checks restaurant scope
 * against either the requested restaurant or the loaded user's restaurant. Reads use AsNoTracking,
 * while changes load a tracked entity through GetTrackedUserAsync, edit its fields and persist
 * them with one SaveChangesAsync call. Usernames pass through NormalizeUsername before every
 * comparison and store, so they are unique per restaurant regardless of case and surrounding
 * spaces.
 */
using Microsoft.EntityFrameworkCore;

using RestaurantPOS.Application;
using RestaurantPOS.Domain;

using System.Linq;

namespace RestaurantPOS.Infrastructure;

public class UserService : IUserService
{
    private readonly AppDbContext _dbContext;
    /// <summary>
    /// Gatekeeper consulted before any user data is returned or changed, except during
    /// AuthenticateAsync.
    /// </summary>
    private readonly IAuthorizationService _authorization;

    public UserService(AppDbContext dbContext, IAuthorizationService authorization)
    {
        _dbContext = dbContext;
        _authorization = authorization;
    }

    /// <summary>
    /// The permission is checked before the query, but the restaurant check can only run after the
    /// row is loaded, since the user's restaurant comes from it. A missing or deleted user returns
    /// null with no restaurant check.
    /// </summary>
    public async Task<User?> GetByIdAsync(Guid id)
    {
        _authorization.RequirePermission(AppPermission.ManageUsers);

        var user = await _dbContext.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        if (user == null)
        {
            return null;
        }

        _authorization.RequireRestaurant(user.RestaurantId);
        return user;
    }

    /// <summary>
    /// Returns the restaurant's non-deleted users sorted by FullName, or an empty list when there
    /// are none.
    /// </summary>
    public async Task<IEnumerable<User>> GetByRestaurantIdAsync(Guid restaurantId)
    {
        _authorization.RequirePermission(AppPermission.ManageUsers);
        _authorization.RequireRestaurant(restaurantId);

        return await _dbContext.Users
            .AsNoTracking()
            .Where(x => !x.IsDeleted && x.RestaurantId == restaurantId)
            .OrderBy(x => x.FullName)
            .ToListAsync();
    }

    /// <summary>
    /// Username and full name are trimmed before validation; the username is also lowercased, so "
    /// Alice " is stored as "alice". The password is not trimmed; it is rejected only when null or
    /// whitespace, and only its hash is stored.
    /// </summary>
    public async Task<User> CreateAsync(Guid restaurantId, string username, string password, string fullName, UserRole role)
    {
        _authorization.RequirePermission(AppPermission.ManageUsers);
        _authorization.RequireRestaurant(restaurantId);

        var normalizedUsername = NormalizeUsername(username);
        var normalizedFullName = fullName.Trim();

        if (string.IsNullOrWhiteSpace(normalizedUsername))
        {
            throw new InvalidOperationException("Username is required.");
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("Password is required.");
        }

        if (string.IsNullOrWhiteSpace(normalizedFullName))
        {
            throw new InvalidOperationException("Full name is required.");
        }

        // This check does not filter out deleted users, so a soft-deleted account keeps its
        // username reserved in that restaurant.
        var username_exists = await _dbContext.Users
            .AnyAsync(x => x.RestaurantId == restaurantId && x.Username == normalizedUsername);

        if (username_exists)
        {
            throw new InvalidOperationException("Username already exists.");
        }

        // New accounts start active, with CreatedAt in UTC.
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
    /// Runs without authorization calls so it can be used before anyone is signed in. Unknown,
    /// inactive, deleted and wrong-password cases all return null, so a caller cannot tell them
    /// apart.
    /// </summary>
    public async Task<User?> AuthenticateAsync(Guid restaurantId, string username, string password)
    {
        var normalizedUsername = NormalizeUsername(username);

        var user = await _dbContext.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(x =>
                x.RestaurantId == restaurantId &&
                x.Username == normalizedUsername &&
                x.IsActive &&
                !x.IsDeleted);

        if (user == null)
        {
            return null;
        }

        if (!UserPasswordHasher.VerifyPassword(password, user.PasswordHash))
        {
            return null;
        }

        return user;
    }

    public async Task UpdateAsync(Guid userId, string username, string fullName)
    {
        _authorization.RequirePermission(AppPermission.ManageUsers);

        var user = await GetTrackedUserAsync(userId);
        _authorization.RequireRestaurant(user.RestaurantId);
        var normalizedUsername = NormalizeUsername(username);
        var normalizedFullName = fullName.Trim();

        if (string.IsNullOrWhiteSpace(normalizedUsername))
        {
            throw new InvalidOperationException("Username is required.");
        }

        if (string.IsNullOrWhiteSpace(normalizedFullName))
        {
            throw new InvalidOperationException("Full name is required.");
        }

        // Excluding the user's own Id lets an update keep the current username without tripping
        // the duplicate check.
        var username_exists = await _dbContext.Users
            .AnyAsync(x => x.RestaurantId == user.RestaurantId &&
                           x.Username == normalizedUsername &&
                           x.Id != user.Id);

        if (username_exists)
        {
            throw new InvalidOperationException("Username already exists.");
        }

        user.Username = normalizedUsername;
        user.FullName = normalizedFullName;
        await _dbContext.SaveChangesAsync();
    }

    public async Task ChangePasswordAsync(Guid userId, string newPassword)
    {
        _authorization.RequirePermission(AppPermission.ManageUsers);

        // The password is validated before the user is loaded, so a blank password fails with this
        // message even for a nonexistent user.
        if (string.IsNullOrWhiteSpace(newPassword))
        {
            throw new InvalidOperationException("Password is required.");
        }

        var user = await GetTrackedUserAsync(userId);
        _authorization.RequireRestaurant(user.RestaurantId);
        user.PasswordHash = UserPasswordHasher.HashPassword(newPassword);
        await _dbContext.SaveChangesAsync();
    }

    public async Task SetActiveAsync(Guid userId, bool isActive)
    {
        _authorization.RequirePermission(AppPermission.ManageUsers);

        var user = await GetTrackedUserAsync(userId);
        _authorization.RequireRestaurant(user.RestaurantId);

        // Last-admin guard, applied only when an active Admin is being deactivated. Example: with
        // active Admin A and inactive Admin B, deactivating A throws, because B does not count.
        // Reactivating anyone, or deactivating an already inactive user, skips the query.
        if (user.Role == UserRole.Admin && user.IsActive && !isActive)
        {
            var otherActiveAdminExists = await _dbContext.Users
                .AnyAsync(x => x.RestaurantId == user.RestaurantId && x.Id != user.Id && x.Role == UserRole.Admin && x.IsActive && !x.IsDeleted);

            if (!otherActiveAdminExists)
            {
                throw new InvalidOperationException("The last active Admin account cannot be deactivated.");
            }
        }

        user.IsActive = isActive;
        await _dbContext.SaveChangesAsync();
    }

    public async Task UpdateRoleAsync(Guid userId, UserRole role)
    {
        _authorization.RequirePermission(AppPermission.ManageUsers);

        var user = await GetTrackedUserAsync(userId);
        _authorization.RequireRestaurant(user.RestaurantId);

        // Same guard for role changes: demoting the only active Admin throws, while an inactive
        // Admin can be demoted freely.
        if (user.Role == UserRole.Admin && user.IsActive && role != UserRole.Admin)
        {
            var otherActiveAdminExists = await _dbContext.Users
                .AnyAsync(x => x.RestaurantId == user.RestaurantId && x.Id != user.Id && x.Role == UserRole.Admin && x.IsActive && !x.IsDeleted);

            if (!otherActiveAdminExists)
            {
                throw new InvalidOperationException("The last active Admin account cannot change role.");
            }
        }

        user.Role = role;
        await _dbContext.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid userId)
    {
        _authorization.RequirePermission(AppPermission.ManageUsers);

        var user = await GetTrackedUserAsync(userId);
        _authorization.RequireRestaurant(user.RestaurantId);

        // Admins are refused regardless of how many exist. Deletion is soft: the row stays,
        // flagged deleted and inactive, so login and lookups no longer find it.
        if (user.Role == UserRole.Admin)
        {
            throw new InvalidOperationException("Admin accounts cannot be deleted.");
        }

        user.IsActive = false;
        user.IsDeleted = true;
        await _dbContext.SaveChangesAsync();
    }

    public async Task SetAccessAsync(
        Guid userId,
        IEnumerable<AppPermission> ticked,
        Guid? deliveryDriverId,
        bool createDriver)
    {
        _authorization.RequirePermission(AppPermission.ManageUsers);

        var user = await GetTrackedUserAsync(userId);
        _authorization.RequireRestaurant(user.RestaurantId);

        // Permissions are stored as whatever RolePermissions.Serialize returns for the user's
        // current role and the ticked list.
        user.Permissions = RolePermissions.Serialize(user.Role, ticked);

        // Any role other than Driver loses its driver link, whatever the other arguments say.
        if (user.Role != UserRole.Driver)
        {
            user.DeliveryDriverId = null;
        }
        else if (createDriver)
        {
            // createDriver takes precedence over deliveryDriverId. The new driver is named after
            // the full name, or the username when the full name is blank.
            var driver = new DeliveryDriver
            {
                RestaurantId = user.RestaurantId,
                Name = string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName.Trim()
            };

            _dbContext.DeliveryDrivers.Add(driver);
            // The new driver row and the user's link to it are written together by the single
            // SaveChangesAsync at the end.
            user.DeliveryDriverId = driver.Id;
        }
        else if (deliveryDriverId.HasValue)
        {
            var driverId = deliveryDriverId.Value;
            // The chosen driver must belong to the same restaurant and not be deleted.
            var exists = await _dbContext.DeliveryDrivers.AnyAsync(x =>
                x.Id == driverId &&
                x.RestaurantId == user.RestaurantId &&
                !x.IsDeleted);

            if (!exists)
            {
                throw new InvalidOperationException("Delivery driver was not found.");
            }

            // A driver may be linked to at most one non-deleted user per restaurant; the user's
            // own row is excluded, so saving the same link again succeeds.
            var alreadyLinked = await _dbContext.Users.AnyAsync(x =>
                x.Id != user.Id &&
                x.RestaurantId == user.RestaurantId &&
                !x.IsDeleted &&
                x.DeliveryDriverId == driverId);

            if (alreadyLinked)
            {
                throw new InvalidOperationException("This driver is already linked to another user.");
            }

            user.DeliveryDriverId = driverId;
        }
        else
        {
            // A Driver with no existing driver chosen and no request to create one is left
            // unlinked.
            user.DeliveryDriverId = null;
        }

        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Loads with change tracking, unlike the read methods, so later field edits are saved. Missing
    /// or deleted users throw here, whereas GetByIdAsync returns null.
    /// </summary>
    private async Task<User> GetTrackedUserAsync(Guid userId)
    {
        var user = await _dbContext.Users
            .FirstOrDefaultAsync(x => x.Id == userId && !x.IsDeleted);

        if (user == null)
        {
            throw new InvalidOperationException("User was not found.");
        }

        return user;
    }

    private static string NormalizeUsername(string username)
    {
        // Trims, then lowercases with invariant culture, so "  Bob " becomes "bob" on every
        // machine.
        return username.Trim().ToLowerInvariant();
    }
}
