/*
 * Records per-restaurant cash book entries, lets them be reversed, and lists or totals them over a
 * time window. Every public method reaches Authorize, GetTotalsAsync through GetAsync, so each one
 * needs the ManageCashBook permission and access to the restaurant. Both write paths build an
 * entry and hand it to SaveAsync. SaveAsync stamps the user and time and assigns the restaurant's
 * next sequential Number inside a serializable transaction.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed class CashBookService : ICashBookService
{
    /// <summary>
    /// A longer reason is cut to this length rather than rejected.
    /// </summary>
    public const int ReasonMaxLength = 300;
    /// <summary>
    /// This limit is inclusive, so exactly 100,000,000 is accepted.
    /// </summary>
    public static readonly decimal MaxAmount = 100_000_000m;
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;
    public CashBookService(AppDbContext context, IAuthorizationService authorization) { _context = context; _authorization = authorization; }

    private void Authorize(Guid restaurantId)
    {
        _authorization.RequirePermission(AppPermission.ManageCashBook);
        _authorization.RequireRestaurant(restaurantId);
    }

    public async Task<IReadOnlyList<CashBookEntry>> GetAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc)
    {
        Authorize(restaurantId);
        // The window is half-open: an entry stamped exactly at toUtc falls into the next window.
        // Results come back in Number order.
        return await _context.CashBookEntries.AsNoTracking().Where(x => x.RestaurantId == restaurantId && x.CreatedAtUtc >= fromUtc && x.CreatedAtUtc < toUtc).OrderBy(x => x.Number).ToListAsync();
    }

    public async Task<CashBookEntry> AddAsync(Guid restaurantId, CashBookKind kind, decimal amount, string reason)
    {
        Authorize(restaurantId);
        // Enum.IsDefined also rejects integers cast to the enum that match none of its declared
        // values.
        if (!Enum.IsDefined(kind)) throw new InvalidOperationException("Unknown cash book entry type.");
        // The amount must be above zero, no more than MaxAmount, and have at most two decimal
        // places. 12.345 fails because rounding changes it; 12.30 passes.
        if (amount <= 0 || amount > MaxAmount || decimal.Round(amount, 2) != amount) throw new InvalidOperationException("The amount must be greater than zero.");
        return await SaveAsync(new CashBookEntry { RestaurantId = restaurantId, Kind = kind, Amount = amount, Reason = CleanReason(reason) });
    }

    public async Task<CashBookEntry> ReverseAsync(Guid restaurantId, Guid entryId, string reason)
    {
        Authorize(restaurantId);
        // Filtering by restaurant makes an id belonging to another restaurant report as not found.
        var original = await _context.CashBookEntries.AsNoTracking().FirstOrDefaultAsync(x => x.Id == entryId && x.RestaurantId == restaurantId) ?? throw new InvalidOperationException("Cash book entry was not found.");
        // Reversal entries cannot themselves be reversed. The next check allows each original to
        // be reversed only once.
        if (original.ReversalOfId.HasValue) throw new InvalidOperationException("A reversal cannot be reversed.");
        if (await _context.CashBookEntries.AnyAsync(x => x.ReversalOfId == entryId)) throw new InvalidOperationException("This entry has already been reversed.");
        // The reversal copies the original's kind and amount. Only ReversalOfId marks it as a
        // reversal.
        return await SaveAsync(new CashBookEntry { RestaurantId = restaurantId, Kind = original.Kind, Amount = original.Amount, ReversalOfId = original.Id, Reason = CleanReason(reason) });
    }

    public async Task<CashBookTotals> GetTotalsAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc)
    {
        var entries = await GetAsync(restaurantId, fromUtc, toUtc);
        var incoming = entries.Where(x => CashBookKinds.IsIncoming(x.Kind)).Sum(x => x.SignedAmount);
        // The sum over the non-incoming entries is negated, so the total reported as outgoing is
        // positive when their SignedAmount values are negative.
        var outgoing = -entries.Where(x => !CashBookKinds.IsIncoming(x.Kind)).Sum(x => x.SignedAmount);
        return new CashBookTotals(incoming, outgoing, entries.Count);
    }

    private static string CleanReason(string? reason)
    {
        var cleaned = (reason ?? string.Empty).Trim();
        if (cleaned.Length == 0) throw new InvalidOperationException("A reason is required.");
        // For example, 350 characters after trimming keep only the first 300. Whitespace-only
        // input throws on the line above.
        return cleaned.Length <= ReasonMaxLength ? cleaned : cleaned[..ReasonMaxLength];
    }

    private async Task<CashBookEntry> SaveAsync(CashBookEntry entry)
    {
        entry.CreatedByName = _authorization.CurrentUserName;
        entry.CreatedAtUtc = DateTime.UtcNow;
        await using var transaction = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        // Returns null when the restaurant has no entries, so numbering starts at 1. The read and
        // the insert share the serializable transaction.
        var current = await _context.CashBookEntries.Where(x => x.RestaurantId == entry.RestaurantId).MaxAsync(x => (long?)x.Number) ?? 0;
        entry.Number = current + 1;
        _context.CashBookEntries.Add(entry);
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
        // Detaching the entry means later changes to the returned object are not tracked by this
        // context.
        _context.Entry(entry).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
        return entry;
    }
}
