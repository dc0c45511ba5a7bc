/*
 * Records cash closings for a restaurant's cash register and serves their reports. Each public
 * method checks a permission and the caller's access to the restaurant, and requires UTC times.
 * CreateNextAsync finds where the register's last closing ended and passes the resulting period to
 * CreateAsync. CreateAsync works inside a serializable transaction: it rejects overlapping
 * periods, assigns the next closing number for the register, and stores a report snapshot as JSON
 * on the row. GetReportAsync returns that stored snapshot, or rebuilds one from current data when
 * none was stored.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using System.Data;
using System.Text.Json;
namespace RestaurantPOS.Infrastructure;
public sealed class CashClosingService : ICashClosingService
{
    private readonly AppDbContext _context;
    private readonly ICurrentUserContext _user;
    private readonly IAuthorizationService _authorization;
    /// <summary>
    /// The user context defaults to null, in which case CreateAsync records an empty operator name
    /// in the snapshot.
    /// </summary>
    public CashClosingService(AppDbContext context, IAuthorizationService authorization, ICurrentUserContext user = null!)
    {
        _context = context;
        _user = user;
        _authorization = authorization;
    }
    public async Task<CashClosing?> GetByIdAsync(Guid id)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("Cash closing is required.", nameof(id));
        _authorization.RequirePermission(AppPermission.CashReportView);
        var closing = await _context.CashClosings
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id);
        if (closing is null)
            return null;
        // The restaurant check runs only after loading, because the id alone does not reveal which
        // restaurant owns the closing. A missing closing returns null without this check.
        _authorization.RequireRestaurant(closing.RestaurantId);
        return closing;
    }
    public async Task<IEnumerable<CashClosing>> GetByRestaurantAndDateRangeAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc)
    {
        ValidateRestaurantId(restaurantId);
        _authorization.RequirePermission(AppPermission.CashReportView);
        _authorization.RequireRestaurant(restaurantId);
        EnsureUtc(fromUtc, nameof(fromUtc));
        EnsureUtc(toUtc, nameof(toUtc));
        if (fromUtc >= toUtc)
            throw new ArgumentException("The start date must be earlier than the end date.");
        return await _context.CashClosings
            .AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && x.PeriodEndUtc >= fromUtc && x.PeriodEndUtc < toUtc)
            .OrderBy(x => x.PeriodEndUtc)
            .ToListAsync();
    }
    public async Task<CashClosing> CreateNextAsync(Guid restaurantId, Guid cashRegisterId, DateTime firstPeriodStartUtc, DateTime periodEndUtc, CashCountInput cashCount = null!, string comment = null!)
    {
        _authorization.RequirePermission(AppPermission.CashClosingCreate);
        ValidateRestaurantId(restaurantId);
        if (cashRegisterId == Guid.Empty)
            throw new ArgumentException("Cash register is required.", nameof(cashRegisterId));
        _authorization.RequireRestaurant(restaurantId);
        EnsureUtc(firstPeriodStartUtc, nameof(firstPeriodStartUtc));
        EnsureUtc(periodEndUtc, nameof(periodEndUtc));
        var last = await _context.CashClosings
            .AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && x.CashRegisterId == cashRegisterId)
            .OrderByDescending(x => x.PeriodEndUtc)
            .FirstOrDefaultAsync();
        // The next period starts where the last one ended, so closings chain without gaps;
        // firstPeriodStartUtc is used only for a register's first closing. SpecifyKind marks the
        // loaded time as UTC so that CreateAsync's EnsureUtc check accepts it.
        var start = last is null ? firstPeriodStartUtc : DateTime.SpecifyKind(last.PeriodEndUtc, DateTimeKind.Utc);
        // Example: if the last closing ended at 18:00 and periodEndUtc is 18:00 or earlier, there
        // is nothing left to close.
        if (start >= periodEndUtc)
            throw new InvalidOperationException("There is no new period to close.");
        return await CreateAsync(restaurantId, cashRegisterId, start, periodEndUtc, cashCount, comment);
    }
    public async Task<CashClosing> CreateAsync(Guid restaurantId, Guid cashRegisterId, DateTime periodStartUtc, DateTime periodEndUtc, CashCountInput cashCount = null!, string comment = null!)
    {
        _authorization.RequirePermission(AppPermission.CashClosingCreate);
        ValidateRestaurantId(restaurantId);
        if (cashRegisterId == Guid.Empty)
            throw new ArgumentException("Cash register is required.", nameof(cashRegisterId));
        _authorization.RequireRestaurant(restaurantId);
        EnsureUtc(periodStartUtc, nameof(periodStartUtc));
        EnsureUtc(periodEndUtc, nameof(periodEndUtc));
        if (periodStartUtc >= periodEndUtc)
            throw new InvalidOperationException("Cash closing period start must be earlier than the end.");
        if (cashCount is not null)
        {
            var values = new[] { cashCount.OpeningCash, cashCount.CashIn, cashCount.CashOut, cashCount.CountedCash };
            // Each amount must be zero or positive with at most two decimals. 12.50 passes, while
            // 12.505 rounds to a different value and is rejected.
            if (values.Any(v => v < 0 || decimal.Round(v, 2) != v))
                throw new ArgumentException("Cash amounts must be non-negative with at most two decimal places.");
        }
        // The register must belong to this restaurant and be active. Its serial number is copied
        // onto both the closing and the snapshot.
        var register = await _context.CashRegisterIdentities
            .FirstOrDefaultAsync(x => x.Id == cashRegisterId && x.RestaurantId == restaurantId && x.IsActive);
        if (register is null)
            throw new InvalidOperationException("Active cash register identity was not found.");
        // Serializable isolation keeps the overlap check and the closing-number read consistent
        // with the insert when other closings on the same register run at the same time.
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        // Periods are half-open, so touching periods do not overlap. For an existing 08:00–12:00
        // and a new 12:00–16:00, 08:00 < 16:00 holds but 12:00 > 12:00 does not.
        var overlaps = await _context.CashClosings
            .AnyAsync(x => x.CashRegisterId == cashRegisterId && x.PeriodStartUtc < periodEndUtc && x.PeriodEndUtc > periodStartUtc);
        if (overlaps)
            throw new InvalidOperationException("The cash closing period overlaps an existing closing.");
        try
        {
            // Closing numbers run per register. With no closings the nullable max is null and
            // becomes 0, so the first closing gets number 1.
            var lastClosingNumber = await _context.CashClosings
                .Where(x => x.CashRegisterId == cashRegisterId)
                .MaxAsync(x => (long?)x.ClosingNumber) ?? 0;
            // Guards the + 1 below against overflow.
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
            // The snapshot is built from the restaurant's data for the period, then stamped with
            // this closing's number, register serial, operator and close time.
            var snapshot = await CashReportSnapshotBuilder.BuildAsync(_context, restaurantId, periodStartUtc, periodEndUtc);
            snapshot.CashCount = cashCount;
            snapshot.ClosingNumber = closing.ClosingNumber;
            snapshot.RegisterSerial = register.SerialNumber;
            snapshot.Operator = _user?.User?.FullName ?? string.Empty;
            snapshot.ClosedAtUtc = closing.CreatedAtUtc;
            // A non-blank comment argument takes priority and is trimmed. Otherwise the cash
            // count's comment is used, or an empty string if there is none.
            snapshot.Comment = !string.IsNullOrWhiteSpace(comment) ? comment.Trim() : (cashCount?.Comment ?? string.Empty);
            // Storing the serialized snapshot fixes the report, so later data changes do not alter
            // what GetReportAsync returns.
            closing.ReportSnapshotJson = JsonSerializer.Serialize(snapshot);
            await _context.CashClosings.AddAsync(closing);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
            return closing;
        }
        catch
        {
            // Any failure while numbering, building or saving undoes the transaction before the
            // exception is rethrown.
            await transaction.RollbackAsync();
            throw;
        }
    }
    public async Task<CashReportSnapshot> PreviewReportAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc)
    {
        _authorization.RequirePermission(AppPermission.CashReportView);
        _authorization.RequireRestaurant(restaurantId);
        EnsureUtc(fromUtc, nameof(fromUtc));
        EnsureUtc(toUtc, nameof(toUtc));
        if (fromUtc >= toUtc)
            throw new ArgumentException("Invalid report period.");
        return await CashReportSnapshotBuilder.BuildAsync(_context, restaurantId, fromUtc, toUtc);
    }
    public async Task<CashReportSnapshot> GetReportAsync(Guid closingId)
    {
        _authorization.RequirePermission(AppPermission.CashReportView);
        // GetByIdAsync also rejects an empty id and applies the restaurant check.
        var closing = await GetByIdAsync(closingId) ?? throw new InvalidOperationException("Cash closing was not found.");
        if (!string.IsNullOrWhiteSpace(closing.ReportSnapshotJson))
        {
            var snapshot = JsonSerializer.Deserialize<CashReportSnapshot>(closing.ReportSnapshotJson)!;
            // Fills in the close time from the row when the stored JSON did not carry it.
            snapshot.ClosedAtUtc ??= DateTime.SpecifyKind(closing.CreatedAtUtc, DateTimeKind.Utc);
            return snapshot;
        }
        // Without a stored snapshot, the report is rebuilt from current data and flagged
        // Reconstructed. A rebuilt report has no cash count, operator or comment.
        var report = await CashReportSnapshotBuilder.BuildAsync(
            _context,
            closing.RestaurantId,
            DateTime.SpecifyKind(closing.PeriodStartUtc, DateTimeKind.Utc),
            DateTime.SpecifyKind(closing.PeriodEndUtc, DateTimeKind.Utc));
        report.Reconstructed = true;
        report.ClosedAtUtc = DateTime.SpecifyKind(closing.CreatedAtUtc, DateTimeKind.Utc);
        report.ClosingNumber = closing.ClosingNumber;
        report.RegisterSerial = closing.CashRegisterSerialNumber;
        return report;
    }
    private static void ValidateRestaurantId(Guid restaurantId)
    {
        if (restaurantId == Guid.Empty)
            throw new ArgumentException("Restaurant is required.", nameof(restaurantId));
    }
    private static void EnsureUtc(DateTime value, string parameterName)
    {
        // Both Local and Unspecified kinds are rejected, so callers must convert times or mark
        // them as UTC explicitly.
        if (value.Kind != DateTimeKind.Utc)
            throw new ArgumentException("The date and time must be UTC.", parameterName);
    }
}
