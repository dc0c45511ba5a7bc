/*
 * Re-reads a user to confirm that a session still belongs to an active user of the given
 * restaurant. It returns an untracked copy with the password hash blanked, or null when either id
 * is empty or no active match exists.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed class CurrentSessionValidator : ICurrentSessionValidator
{
    private readonly AppDbContext _context;

    public CurrentSessionValidator(AppDbContext context)
    {
        _context = context;
    }

    public async Task<User?> RefreshAsync(Guid userId, Guid restaurantId)
    {
        // Empty ids return null before any database query runs.
        if (userId == Guid.Empty || restaurantId == Guid.Empty)
            return null;

        return await _context.Users
            .AsNoTracking()
            .Where(user => user.Id == userId && user.RestaurantId == restaurantId && user.IsActive)
            .Select(user => new User
            {
                Id = user.Id,
                Username = user.Username,
                FullName = user.FullName,
                PasswordHash = string.Empty,
                Role = user.Role,
                IsActive = user.IsActive,
                CreatedAt = user.CreatedAt,
                RestaurantId = user.RestaurantId
            })
            .SingleOrDefaultAsync();
    }
}
