/*
 * Manages a restaurant's delivery customers: phone lookup and search, upsert keyed by phone or id,
 * order-history statistics, loyalty points and card settings. Every public method checks a
 * permission and the restaurant scope before touching data. Phones are compared by their
 * digit-only form from NormalizePhone, in memory after loading all of the restaurant's customers,
 * so different spacing or punctuation finds the same record. No loyalty balance is stored:
 * GetStatsAsync recomputes earned points from paid deliveries, only the used total is persisted,
 * and UseLoyaltyPointsAsync relies on that recomputation.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class CustomerService : ICustomerService
{
    private readonly AppDbContext _context;
    private readonly RestaurantPOS.Application.IAuthorizationService _authorization;

    public CustomerService(AppDbContext context, RestaurantPOS.Application.IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// Returns the first customer whose digit-only phone equals the input's digits. For example,
    /// "+1 (555) 123" matches a stored "1555123". Input without digits returns null without a
    /// query.
    /// </summary>
    public async Task<Customer?> FindByPhoneAsync(Guid restaurantId, string phone)
    {
        _authorization.RequirePermission(AppPermission.DeliveryView);
        _authorization.RequireRestaurant(restaurantId);
        var normalizedPhone = NormalizePhone(phone);
        if (normalizedPhone.Length == 0)
            return null;

        // The whole restaurant's customer list is loaded because NormalizePhone runs in C# and
        // cannot be translated into the SQL filter.
        var customers = await _context.Customers
            .AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId)
            .ToListAsync();

        return customers.FirstOrDefault(x => NormalizePhone(x.Phone) == normalizedPhone);
    }

    /// <summary>
    /// Treats the input either as a phone fragment or as name words. If any space-separated word
    /// contains a letter, only the name search applies, and every such word must occur in FullName,
    /// ignoring case. For example, "Anna 555" searches names for "Anna" only and ignores the
    /// digits.
    /// </summary>
    public async Task<IEnumerable<Customer>> SearchByPhoneAsync(Guid restaurantId, string phone, int maxResults = 8)
    {
        _authorization.RequirePermission(AppPermission.DeliveryView);
        _authorization.RequireRestaurant(restaurantId);
        if (maxResults <= 0)
            return Array.Empty<Customer>();

        var normalizedPhone = NormalizePhone(phone);

        var words = (phone ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => w.Any(char.IsLetter))
            .ToArray();

        // Without this guard, an input such as "--" would give an empty digit string that Contains
        // matches against every customer.
        if (normalizedPhone.Length == 0 && words.Length == 0)
            return Array.Empty<Customer>();

        // Newest updates come first, so Take keeps the most recently updated matches.
        var customers = await _context.Customers
            .AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId)
            .OrderByDescending(x => x.UpdatedAtUtc)
            .ToListAsync();

        return customers
            .Where(x =>
            {
                if (words.Length == 0)
                    return NormalizePhone(x.Phone).Contains(normalizedPhone, StringComparison.Ordinal);

                return words.All(w => x.FullName.Contains(w, StringComparison.OrdinalIgnoreCase));
            })
            .Take(maxResults)
            .ToList();
    }

    /// <summary>
    /// Upserts a customer after trimming fields and turning blank optional fields into null. A
    /// different record with the same digit-only phone wins: the input's contact fields are copied
    /// onto it and that record is returned, so the passed id is not saved. Otherwise the record
    /// with the same id is updated, or the input is inserted.
    /// </summary>
    public async Task<Customer> SaveAsync(Customer customer)
    {
        // The null check comes first because the restaurant check reads customer.RestaurantId.
        ArgumentNullException.ThrowIfNull(customer);
        _authorization.RequirePermission(AppPermission.DeliveryView);
        _authorization.RequireRestaurant(customer.RestaurantId);

        customer.Phone = customer.Phone.Trim();
        customer.FullName = customer.FullName.Trim();
        customer.Email = NormalizeOptional(customer.Email);
        customer.Street = customer.Street.Trim();
        customer.HouseNumber = customer.HouseNumber.Trim();
        customer.PostalCode = customer.PostalCode.Trim();
        customer.City = customer.City.Trim();
        customer.Notes = NormalizeOptional(customer.Notes);

        // Validation runs after trimming, so whitespace-only values are rejected.
        if (string.IsNullOrWhiteSpace(customer.Phone))
            throw new InvalidOperationException("Customer phone is required.");

        if (string.IsNullOrWhiteSpace(customer.FullName))
            throw new InvalidOperationException("Customer name is required.");

        var normalizedPhone = NormalizePhone(customer.Phone);
        var allByRestaurant = await _context.Customers
            .Where(x => x.RestaurantId == customer.RestaurantId)
            .ToListAsync();
        // The customer's own id is excluded here so that re-saving an unchanged phone falls
        // through to the update-by-id branch.
        var existingByPhone = allByRestaurant
            .FirstOrDefault(x => x.Id != customer.Id && NormalizePhone(x.Phone) == normalizedPhone);
        var now = DateTime.UtcNow;

        if (existingByPhone is not null)
        {
            // Only contact fields are copied, so discount, block state, loyalty usage and
            // CreatedAtUtc on the stored record stay as they are.
            CopyEditableFields(existingByPhone, customer);
            existingByPhone.UpdatedAtUtc = now;
            await _context.SaveChangesAsync();
            return existingByPhone;
        }

        var existingById = allByRestaurant.FirstOrDefault(x => x.Id == customer.Id);

        if (existingById is not null)
        {
            CopyEditableFields(existingById, customer);
            existingById.UpdatedAtUtc = now;
            await _context.SaveChangesAsync();
            return existingById;
        }

        // The inserted instance is the one returned, now tracked by the context.
        customer.CreatedAtUtc = now;
        customer.UpdatedAtUtc = now;
        _context.Customers.Add(customer);
        await _context.SaveChangesAsync();
        return customer;
    }

    public async Task<Customer?> GetByIdAsync(Guid restaurantId, Guid customerId)
    {
        _authorization.RequirePermission(AppPermission.DeliveryView);
        _authorization.RequireRestaurant(restaurantId);
        // A customer id belonging to another restaurant yields null.
        return await _context.Customers
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == customerId && x.RestaurantId == restaurantId);
    }

    /// <summary>
    /// Builds history lines by joining deliveries to their orders. Each line's total is the order
    /// total plus the delivery fee, and its number prefers CashPeriodOrderNumber. Completed lines
    /// are paid orders whose delivery is not cancelled. Earned points are the floor of completed
    /// value divided by LoyaltyAmountPerPoint: lines of 37.50 and 25.00 with a rule of 10 give
    /// floor(6.25) = 6.
    /// </summary>
    public async Task<CustomerStats> GetStatsAsync(Guid restaurantId, Guid customerId, int latest = 20)
    {
        _authorization.RequirePermission(AppPermission.DeliveryView);
        _authorization.RequireRestaurant(restaurantId);
        // A missing customer does not throw; used points then count as 0.
        var customer = await _context.Customers
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == customerId && x.RestaurantId == restaurantId);

        var loyaltyRule = await _context.Restaurants
            .AsNoTracking()
            .Where(r => r.Id == restaurantId)
            .Select(r => r.LoyaltyAmountPerPoint)
            .FirstOrDefaultAsync();

        var deliveries = await _context.DeliveryOrders
            .AsNoTracking()
            .Where(d => d.RestaurantId == restaurantId && d.CustomerId == customerId)
            .ToListAsync();

        var orderIds = deliveries.Select(d => d.OrderId).ToList();
        var orders = await _context.Orders
            .AsNoTracking()
            .Include(o => o.Items)
            .Where(o => orderIds.Contains(o.Id))
            .ToDictionaryAsync(o => o.Id);

        // Deliveries whose order was not loaded are dropped from the history.
        var history = deliveries
            .Where(d => orders.ContainsKey(d.OrderId))
            .Select(d =>
            {
                var order = orders[d.OrderId];
                return new CustomerOrderLine(
                    d.CreatedAtUtc,
                    order.CashPeriodOrderNumber ?? order.OrderNumber,
                    order.TotalAmount + d.DeliveryFee,
                    d.Status,
                    order.Status);
            })
            .OrderByDescending(l => l.CreatedAtUtc)
            .ToList();

        var completed = history
            .Where(l => l.OrderStatus == OrderStatus.Paid
                        && l.Status != DeliveryStatus.Cancelled)
            .ToList();

        var completedValue = completed.Sum(l => l.Total);

        // A rule of zero, whether set or missing, means no points are earned and avoids dividing
        // by zero.
        var earnedPoints = loyaltyRule > 0
            ? (int)Math.Floor(completedValue / loyaltyRule)
            : 0;

        var usedPoints = customer?.LoyaltyPointsUsed ?? 0;

        return new CustomerStats(
            completed.Count,
            completedValue,
            completed.Count == 0 ? null : completed.Min(l => l.CreatedAtUtc),
            completed.Count == 0 ? null : completed.Max(l => l.CreatedAtUtc),
            earnedPoints,
            usedPoints,
            history.Take(Math.Max(0, latest)).ToList());
    }

    /// <summary>
    /// Needs CustomersManage. The discount must be within 0–100 inclusive and is stored rounded to
    /// two decimals. A block reason is kept only while blocked and is cleared when unblocking.
    /// </summary>
    public async Task SaveCardAsync(Guid restaurantId, Guid customerId, decimal discountPercent, DateOnly? birthDate, bool isBlocked, string? blockReason)
    {
        _authorization.RequirePermission(AppPermission.CustomersManage);
        _authorization.RequireRestaurant(restaurantId);
        if (discountPercent is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(discountPercent), "The discount must be between 0 and 100.");

        var customer = await _context.Customers
            .FirstOrDefaultAsync(x => x.Id == customerId && x.RestaurantId == restaurantId)
            ?? throw new InvalidOperationException("Customer not found.");

        customer.DiscountPercent = decimal.Round(discountPercent, 2);
        customer.BirthDate = birthDate;
        customer.IsBlocked = isBlocked;
        customer.BlockReason = isBlocked ? NormalizeOptional(blockReason) : null;
        customer.UpdatedAtUtc = DateTime.UtcNow;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Availability comes from freshly recomputed stats, with latest set to 0 since no history
    /// lines are needed. Points of zero or less are rejected.
    /// </summary>
    public async Task UseLoyaltyPointsAsync(Guid restaurantId, Guid customerId, int points)
    {
        _authorization.RequirePermission(AppPermission.DeliveryView);
        _authorization.RequireRestaurant(restaurantId);
        if (points <= 0)
            throw new ArgumentOutOfRangeException(nameof(points), "Points must be more than zero.");

        var stats = await GetStatsAsync(restaurantId, customerId, 0);
        if (points > stats.PointsAvailable)
            throw new InvalidOperationException($"The customer has only {stats.PointsAvailable} points.");

        // FirstAsync throws if the customer is absent.
        var customer = await _context.Customers
            .FirstAsync(x => x.Id == customerId && x.RestaurantId == restaurantId);

        customer.LoyaltyPointsUsed += points;
        customer.UpdatedAtUtc = DateTime.UtcNow;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// ExecuteUpdateAsync writes straight to the database, bypassing the change tracker. A
    /// Restaurant already tracked by this context would keep the old value, so the block below
    /// patches it. Zero is accepted and turns off earning in GetStatsAsync.
    /// </summary>
    public async Task SetLoyaltyRuleAsync(Guid restaurantId, decimal amountPerPoint)
    {
        _authorization.RequirePermission(AppPermission.CustomersManage);
        _authorization.RequireRestaurant(restaurantId);
        if (amountPerPoint < 0)
            throw new ArgumentOutOfRangeException(nameof(amountPerPoint));

        await _context.Restaurants
            .Where(r => r.Id == restaurantId)
            .ExecuteUpdateAsync(set => set
                .SetProperty(r => r.LoyaltyAmountPerPoint, decimal.Round(amountPerPoint, 2)));

        var cached = _context.ChangeTracker
            .Entries<Restaurant>()
            .FirstOrDefault(e => e.Entity.Id == restaurantId);

        if (cached is not null)
        {
            cached.Entity.LoyaltyAmountPerPoint = decimal.Round(amountPerPoint, 2);
            // Marking the entry Unchanged stops a later SaveChangesAsync from writing the value
            // that was already stored.
            cached.State = EntityState.Unchanged;
        }
    }

    /// <summary>
    /// Copies only the contact fields that SaveAsync normalizes.
    /// </summary>
    private static void CopyEditableFields(Customer target, Customer source)
    {
        target.Phone = source.Phone;
        target.FullName = source.FullName;
        target.Email = source.Email;
        target.Street = source.Street;
        target.HouseNumber = source.HouseNumber;
        target.PostalCode = source.PostalCode;
        target.City = source.City;
        target.Notes = source.Notes;
    }

    /// <summary>
    /// Keeps digits only. For example, "+49 151-234" becomes "49151234", and null or whitespace
    /// becomes an empty string.
    /// </summary>
    private static string NormalizePhone(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return string.Empty;

        return new string(phone.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Maps null or whitespace to null and trims everything else.
    /// </summary>
    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
