/*
 * Handles sign-in and first-run admin setup against the Users table, and keeps the signed-in user
 * in memory. Each method opens its own DI scope to get a fresh RestaurantDbContext. Setup counts
 * as pending until some active admin has a stored password value that is not in the default list.
 * CreateInitialAdminAsync completes setup either by taking over a default admin or by adding a new
 * one, and LoginAsync refuses admins that still hold a default value. A successful setup or login
 * sets the current user, and LogoutAsync clears it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

public sealed class SecureAuthenticationService : IAuthenticationService
{
    /// <summary>
    /// These are compared verbatim against the stored PasswordHash column, so a row storing one of
    /// these strings counts as a seeded account that has not been configured.
    /// </summary>
    private static readonly string[] DefaultPasswords = ["admin", "admin123"];
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Session state for this instance only; nothing here writes it to the database.
    /// </summary>
    private User? _currentUser;

    public SecureAuthenticationService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<bool> RequiresInitialSetupAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();

        if (!await db.Users.AnyAsync())
        {
            return true;
        }

        var users = await db.Users
            .AsNoTracking()
            .Where(user => user.Role == UserRole.Admin)
            .Select(user => new { user.IsActive, user.PasswordHash })
            .ToListAsync();

        // Example: one active admin storing "admin" and one inactive admin with a real hash means
        // no row is both active and non-default, so the result is true.
        return !users.Any(user => user.IsActive && !IsDefaultPasswordHash(user.PasswordHash));
    }

    public async Task<User> CreateInitialAdminAsync(string username, string fullName, string password, string confirmation)
    {
        username = username.Trim();
        fullName = fullName.Trim();

        // The inputs were trimmed first, so " ab " has length 2 and fails this check. All
        // validation runs before the database is touched.
        if (username.Length is < 3 or > 50)
        {
            throw new InvalidOperationException("El usuario debe tener entre 3 y 50 caracteres.");
        }

        if (fullName.Length is < 2 or > 100)
        {
            throw new InvalidOperationException("El nombre debe tener entre 2 y 100 caracteres.");
        }

        if (password.Length < 4)
        {
            throw new InvalidOperationException("La contraseña debe tener al menos 4 caracteres.");
        }

        if (!string.Equals(password, confirmation, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Las contraseñas no coinciden.");
        }

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
        User? createdOrUpdated = null;

        // The execution strategy may rerun this delegate on transient failures. Clearing the
        // tracker first drops entities left over from a failed attempt.
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            db.ChangeTracker.Clear();
            // Serializable isolation keeps concurrent setups from both passing the completion
            // check below.
            await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

            var users = await db.Users.OrderBy(user => user.Id).ToListAsync();
            if (users.Any(user => user.Role == UserRole.Admin && user.IsActive && !IsDefaultPasswordHash(user.PasswordHash)))
            {
                throw new InvalidOperationException("La configuración inicial ya se completó.");
            }

            // Users are ordered by Id, so this picks the lowest-Id admin with a default value,
            // even an inactive one, which is then reactivated.
            var bootstrapAdmin = users.FirstOrDefault(user => user.Role == UserRole.Admin && IsDefaultPasswordHash(user.PasswordHash));

            // Usernames are compared case-insensitively, skipping the bootstrap row that is about
            // to be renamed. Example: "Admin" clashes with an existing "admin" cashier.
            if (users.Any(user => user.Id != bootstrapAdmin?.Id && user.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Ese nombre de usuario ya está ocupado.");
            }

            if (bootstrapAdmin is not null)
            {
                bootstrapAdmin.Username = username;
                bootstrapAdmin.FullName = fullName;
                bootstrapAdmin.PasswordHash = PasswordSecurity.Hash(password);
                bootstrapAdmin.IsActive = true;

                // Any other admins still holding a default value are deactivated, so the renamed
                // row is the only active one of them.
                foreach (var user in users.Where(user => user.Id != bootstrapAdmin.Id && user.Role == UserRole.Admin && IsDefaultPasswordHash(user.PasswordHash)))
                {
                    user.IsActive = false;
                }

                createdOrUpdated = bootstrapAdmin;
            }
            else
            {
                createdOrUpdated = new User
                {
                    Username = username,
                    FullName = fullName,
                    PasswordHash = PasswordSecurity.Hash(password),
                    Role = UserRole.Admin,
                    IsActive = true,
                    CreatedAt = DateTime.Now
                };
                db.Users.Add(createdOrUpdated);
            }

            await db.SaveChangesAsync();
            await transaction.CommitAsync();
        });

        // This is only reached after the commit succeeds; a throw inside the transaction leaves
        // the current user unchanged.
        _currentUser = createdOrUpdated;
        return createdOrUpdated!;
    }

    public async Task<User?> LoginAsync(string username, string password)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
        var normalizedUsername = username.Trim();
        // Only active users are matched. Case sensitivity of the username comparison depends on
        // the database collation.
        var user = await db.Users.FirstOrDefaultAsync(u => u.Username == normalizedUsername && u.IsActive);

        // A default-valued admin cannot sign in and must go through initial setup instead.
        if (user?.Role == UserRole.Admin && IsDefaultPasswordHash(user.PasswordHash))
        {
            return null;
        }

        // Verify may return a replacement hash, which is saved below so the stored value is
        // upgraded on a successful login.
        if (user is null || !PasswordSecurity.Verify(password, user.PasswordHash, out var upgradedHash))
        {
            return null;
        }

        if (upgradedHash is not null)
        {
            user.PasswordHash = upgradedHash;
            await db.SaveChangesAsync();
        }

        _currentUser = user;
        return user;
    }

    public Task LogoutAsync()
    {
        _currentUser = null;
        return Task.CompletedTask;
    }

    public User? GetCurrentUser() => _currentUser;

    private static bool IsDefaultPasswordHash(string? storedValue)
    {
        return DefaultPasswords.Any(password => string.Equals(password, storedValue, StringComparison.Ordinal));
    }
}
