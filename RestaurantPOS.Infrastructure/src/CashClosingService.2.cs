/*
 * Records closings of a restaurant's cash register and serves the reports tied to them.
 * CreateNextAsync takes the end of the register's latest closing as the next period start and
 * hands off to CreateAsync. CreateAsync validates the input, checks for overlaps and picks the
 * next number inside a serializable transaction, then stores a JSON report snapshot built by
 * CashReportSnapshotBuilder. GetReportAsync returns that stored snapshot, or rebuilds one flagged
 * Reconstructed when none was stored. Every DateTime argument must carry DateTimeKind.Utc.
 */
using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Creates and reads cash closings; a stored closing is never updated or
/// deleted by this service.
/// </summary>
public sealed class CashClosingService : ICashClosingService
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Optional; when it is absent, the snapshot's Operator is an empty string.
    /// </summary>
    private readonly ICurrentUserContext? _user;
    private readonly IAuthorizationService _authorization;

    public CashClosingService(
        AppDbContext context,
        IAuthorizationService authorization,
        ICurrentUserContext? user = null)
    {
        _context = context;
        _user = user;
        _authorization = authorization;
    }

    /// <inheritdoc />
    public async Task<CashClosing?> GetByIdAsync(Guid id)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("Cash closing is required.", nameof(id));
        // The permission is checked before the lookup, but the restaurant can only be checked once
        // the record is loaded. An unknown id returns null without any restaurant check.
        _authorization.RequirePermission(AppPermission.ViewReports);

        var closing = await _context.CashClosings.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id);

        if (closing == null)
            return null;

        _authorization.RequireRestaurant(closing.RestaurantId);

        return closing;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<CashClosing>> GetByRestaurantAndDateRangeAsync(
        Guid restaurantId, DateTime fromUtc, DateTime toUtc)
    {
        ValidateRestaurantId(restaurantId);
        _authorization.RequirePermission(AppPermission.ViewReports);
        _authorization.RequireRestaurant(restaurantId);
        EnsureUtc(fromUtc, nameof(fromUtc));
        EnsureUtc(toUtc, nameof(toUtc));

        // Equal bounds are rejected as well, because the range would be empty.
        if (fromUtc >= toUtc)
            throw new ArgumentException("The start date must be earlier than the end date.");

        // Closings are selected by end time only, over the half-open range [fromUtc, toUtc). A
        // closing ending exactly at toUtc is excluded, one ending at fromUtc is included, and one
        // that started before fromUtc still counts if it ends inside the range.
        return await _context.CashClosings.AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId
                     && x.PeriodEndUtc >= fromUtc
                     && x.PeriodEndUtc < toUtc)
            .OrderBy(x => x.PeriodEndUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Closes everything since the end of the register's last recorded
    /// period (or since <paramref name="firstPeriodStartUtc"/> for the very
    /// first closing). Periods therefore form a continuous, gap-free chain.
    /// </summary>
    public async Task<CashClosing> CreateNextAsync(
        Guid restaurantId,
        Guid cashRegisterId,
        DateTime firstPeriodStartUtc,
        DateTime periodEndUtc,
        CashCountInput? cashCount = null)
    {
        _authorization.RequirePermission(AppPermission.CloseCashRegister);
        ValidateRestaurantId(restaurantId);
        if (cashRegisterId == Guid.Empty)
            throw new ArgumentException("Cash register is required.", nameof(cashRegisterId));
        _authorization.RequireRestaurant(restaurantId);

        EnsureUtc(firstPeriodStartUtc, nameof(firstPeriodStartUtc));
        EnsureUtc(periodEndUtc, nameof(periodEndUtc));

        // Finds the latest-ending closing of this register within this restaurant; that closing
        // decides where the new period starts.
        var last = await _context.CashClosings.AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && x.CashRegisterId == cashRegisterId)
            .OrderByDescending(x => x.PeriodEndUtc)
            .FirstOrDefaultAsync();

        // Once any closing exists, firstPeriodStartUtc is ignored. If the last closing ended at
        // 18:00 and periodEndUtc is 23:00, the new period is 18:00 to 23:00. SpecifyKind relabels
        // the stored end as UTC without converting it, so EnsureUtc in CreateAsync accepts it.
        var periodStartUtc = last == null
            ? firstPeriodStartUtc
            : DateTime.SpecifyKind(last.PeriodEndUtc, DateTimeKind.Utc);

        // Thrown when periodEndUtc is not after the previous closing's end, for example when the
        // same end time is sent twice.
        if (periodStartUtc >= periodEndUtc)
            throw new InvalidOperationException(
                "There is no new period to close.");

        return await CreateAsync(
            restaurantId, cashRegisterId, periodStartUtc, periodEndUtc, cashCount);
    }

    /// <inheritdoc />
    public async Task<CashClosing> CreateAsync(
        Guid restaurantId, Guid cashRegisterId,
        DateTime periodStartUtc, DateTime periodEndUtc,
        CashCountInput? cashCount = null)
    {
        _authorization.RequirePermission(AppPermission.CloseCashRegister);
        ValidateRestaurantId(restaurantId);
        if (cashRegisterId == Guid.Empty)
            throw new ArgumentException("Cash register is required.", nameof(cashRegisterId));
        _authorization.RequireRestaurant(restaurantId);
        EnsureUtc(periodStartUtc, nameof(periodStartUtc));
        EnsureUtc(periodEndUtc, nameof(periodEndUtc));

        if (periodStartUtc >= periodEndUtc)
            throw new InvalidOperationException(
                "Cash closing period start must be earlier than the end.");

        // Each of the four amounts must be non-negative with at most two decimals. For example,
        // 12.345 rounds to 12.35 and is rejected, while 12.30 passes.
        if (cashCount != null && new[] {
                cashCount.OpeningCash, cashCount.CashIn,
                cashCount.CashOut, cashCount.CountedCash }
            .Any(v => v < 0 || decimal.Round(v, 2) != v))
            throw new ArgumentException(
                "Cash amounts must be non-negative with at most two decimal places.");

        // The register must belong to this restaurant and be active. Its serial number is copied
        // into the closing and the snapshot.
        var register = await _context.CashRegisterIdentities.FirstOrDefaultAsync(x =>
            x.Id == cashRegisterId &&
            x.RestaurantId == restaurantId &&
            x.IsActive);

        if (register == null)
            throw new InvalidOperationException("Active cash register identity was not found.");

        // The transaction is opened at Serializable isolation, so the overlap check, the number
        // lookup and the insert all run inside it.
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);

        // Intervals are treated as half-open: an existing closing overlaps only if it starts
        // before the new end and ends after the new start. A closing that ends exactly at the new
        // start does not count, so the back-to-back periods from CreateNextAsync are allowed. The
        // check is scoped by register only.
        var overlaps = await _context.CashClosings.AnyAsync(x =>
            x.CashRegisterId == cashRegisterId &&
            x.PeriodStartUtc < periodEndUtc &&
            x.PeriodEndUtc > periodStartUtc);

        if (overlaps)
            throw new InvalidOperationException(
                "The cash closing period overlaps an existing closing.");

        try
        {
            // Closing numbers count per register, starting at 1 when the register has no closings.
            var lastClosingNumber = await _context.CashClosings
                .Where(x => x.CashRegisterId == cashRegisterId)
                .MaxAsync(x => (long?)x.ClosingNumber) ?? 0;

            // Guards the +1 below, which would otherwise overflow.
            if (lastClosingNumber == long.MaxValue)
                throw new InvalidOperationException("The maximum cash closing number has been reached.");

            var closing = new CashClosing
            {
                RestaurantId = restaurantId,
                CashRegisterId = cashRegisterId,
                ClosingNumber = lastClosingNumber + 1,
                PeriodStartUtc = periodStartUtc,
                PeriodEndUtc = periodEndUtc,
                CashRegisterSerialNumber = register.SerialNumber,
                CreatedAtUtc = DateTime.UtcNow
            };

            // The builder receives only the restaurant and the period, not the register.
            var snapshot = await CashReportSnapshotBuilder.BuildAsync(
                _context, restaurantId, periodStartUtc, periodEndUtc);
            snapshot.CashCount = cashCount;
            snapshot.ClosingNumber = closing.ClosingNumber;
            snapshot.RegisterSerial = register.SerialNumber;
            snapshot.Operator = _user?.User?.FullName ?? "";
            // The report is frozen as JSON at creation, so later reads return it exactly as it was
            // at the moment of closing.
            closing.ReportSnapshotJson = JsonSerializer.Serialize(snapshot);

            await _context.CashClosings.AddAsync(closing);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
            return closing;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<CashReportSnapshot> PreviewReportAsync(
        Guid restaurantId, DateTime fromUtc, DateTime toUtc)
    {
        _authorization.RequirePermission(AppPermission.ViewReports);
        _authorization.RequireRestaurant(restaurantId);
        EnsureUtc(fromUtc, nameof(fromUtc));
        EnsureUtc(toUtc, nameof(toUtc));

        if (fromUtc >= toUtc)
            throw new ArgumentException("Invalid report period.");

        return await CashReportSnapshotBuilder.BuildAsync(
            _context, restaurantId, fromUtc, toUtc);
    }

    /// <inheritdoc />
    public async Task<CashReportSnapshot?> GetReportAsync(Guid closingId)
    {
        _authorization.RequirePermission(AppPermission.ViewReports);
        // GetByIdAsync repeats the permission check and adds the restaurant check. A null result
        // becomes an exception here instead of being returned.
        var closing = await GetByIdAsync(closingId);
        if (closing == null)
            throw new InvalidOperationException("Cash closing was not found.");

        // The report as it was at the moment the closing was made.
        if (!string.IsNullOrWhiteSpace(closing.ReportSnapshotJson))
            return JsonSerializer.Deserialize<CashReportSnapshot>(closing.ReportSnapshotJson);

        // Closing without a stored snapshot: rebuild from the stored data
        // (flagged as reconstructed).
        var snapshot = await CashReportSnapshotBuilder.BuildAsync(
            _context, closing.RestaurantId,
            DateTime.SpecifyKind(closing.PeriodStartUtc, DateTimeKind.Utc),
            DateTime.SpecifyKind(closing.PeriodEndUtc, DateTimeKind.Utc));
        snapshot.Reconstructed = true;
        snapshot.ClosingNumber = closing.ClosingNumber;
        snapshot.RegisterSerial = closing.CashRegisterSerialNumber;
        return snapshot;
    }

    private static void ValidateRestaurantId(Guid restaurantId)
    {
        if (restaurantId == Guid.Empty)
            throw new ArgumentException("Restaurant is required.", nameof(restaurantId));
    }

    /// <summary>
    /// Only Kind is inspected, so Local or Unspecified values are rejected even when their clock
    /// value is already UTC.
    /// </summary>
    private static void EnsureUtc(DateTime value, string parameterName)
    {
        if (value.Kind != DateTimeKind.Utc)
            throw new ArgumentException("The date and time must be UTC.", parameterName);
    }
}
