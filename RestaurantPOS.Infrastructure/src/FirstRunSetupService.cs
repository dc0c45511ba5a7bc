/*
 * Checks whether first-run setup is still needed and performs it, creating the first admin user
 * and, if no restaurant exists yet, a restaurant with a starter menu. InitializeAsync validates
 * and normalizes its input, then re-checks for users inside a transaction before writing anything.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed class FirstRunSetupService : IFirstRunSetupService
{
    private readonly AppDbContext _context;

    public FirstRunSetupService(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Both true branches need !usersExist, so the result is true exactly when no user exists,
    /// whatever restaurantExists is.
    /// </summary>
    public async Task<bool> IsSetupRequiredAsync()
    {
        var restaurantExists = await _context.Restaurants
            .AsNoTracking()
            .AnyAsync();

        var usersExist = await _context.Users
            .AsNoTracking()
            .AnyAsync();

        if (!restaurantExists && !usersExist)
        {
            return true;
        }

        if (restaurantExists && !usersExist)
        {
            return true;
        }

        return false;
    }
    
    public async Task InitializeAsync(
        string restaurantName,
        string username,
        string password,
        string fullName,
        string countryCode = "DE",
        string? currencyCode = null)
    {
        var normalizedCountryCode = string.IsNullOrWhiteSpace(countryCode)
            ? "DE"
            : countryCode.Trim().ToUpperInvariant();

        // Currency is derived only when none is given: " iq " becomes IQ and maps to IQD, while DE
        // or any unlisted country gets EUR.
        var normalizedCurrencyCode = string.IsNullOrWhiteSpace(currencyCode)
            ? normalizedCountryCode switch
            {
                "IQ" => "IQD",
                "SY" => "SYN",
                _ => "EUR"
            }
            : currencyCode.Trim().ToUpperInvariant();

        // Checked after normalization, so " de " passes but "DEU" throws before any database
        // access.
        if (normalizedCountryCode.Length != 2 || normalizedCurrencyCode.Length != 3)
        {
            throw new InvalidOperationException("Country and currency are not valid.");
        }

        var normalizedRestaurantName = restaurantName.Trim();
        // Usernames are stored lower-cased, so "Admin" and "admin" become the same name.
        var normalizedUsername = username.Trim().ToLowerInvariant();
        var normalizedFullName = fullName.Trim();

        if (string.IsNullOrWhiteSpace(normalizedRestaurantName))
        {
            throw new InvalidOperationException("Restaurant name is required.");
        }

        if (string.IsNullOrWhiteSpace(normalizedUsername))
        {
            throw new InvalidOperationException("Username is required.");
        }

        if (string.IsNullOrWhiteSpace(normalizedFullName))
        {
            throw new InvalidOperationException("Full name is required.");
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("Password is required.");
        }

        // The password is not trimmed, so surrounding spaces count toward the eight characters.
        if (password.Length < 8)
        {
            throw new InvalidOperationException("Password must contain at least 8 characters.");
        }

        // Disposing the transaction without reaching CommitAsync rolls it back, so an exception
        // below leaves no partial setup.
        await using var transaction = await _context.Database.BeginTransactionAsync();

        // A second call after setup has finished throws here instead of adding another admin.
        if (await _context.Users.AnyAsync())
        {
            throw new InvalidOperationException("First-run setup has already been completed.");
        }

        var restaurants = await _context.Restaurants
            .OrderBy(x => x.CreatedAt)
            .ToListAsync();

        // Zero restaurants means one is created, and exactly one is reused for the admin.
        if (restaurants.Count > 1)
        {
            throw new InvalidOperationException(
                "First-run setup cannot continue because multiple restaurants already exist.");
        }

        Restaurant restaurant;

        if (restaurants.Count == 0)
        {
            restaurant = new Restaurant
            {
                Name = normalizedRestaurantName,
                CountryCode = normalizedCountryCode,
                CurrencyCode = normalizedCurrencyCode,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                ReceiptPaperSize = ReceiptPaperSize.Thermal80mm
            };

            _context.Restaurants.Add(restaurant);
            // The starter menu is added only with a newly created restaurant, never to a reused
            // one.
            StarterMenu.AddTo(_context, restaurant);
        }
        else
        {
            restaurant = restaurants[0];
        }

        var user = new User
        {
            RestaurantId = restaurant.Id,
            Username = normalizedUsername,
            FullName = normalizedFullName,
            PasswordHash = UserPasswordHasher.HashPassword(password),
            Role = UserRole.Admin,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        _context.Users.Add(user);

        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
    }
}
