/*
 * Keeps the fiscal transactions of orders in the EF Core context and moves each row through
 * PendingStart, Started, and then Finished or Cancelled. There are two ways to reach Started.
 * SaveStartedAsync inserts a Started row directly. CreatePendingStartAsync keeps the intent under
 * an operation id before the provider is called, and PromotePendingStartAsync later adds the
 * provider's reference. SaveCompletedAsync finds the Started row by provider and reference and
 * copies the signature data onto it. The query methods filter by order or restaurant and by state,
 * and they rank by CreatedAtUtc.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// The fiscal transactions of orders in the POS database: a pending start (the intent, kept before
/// the provider is called), then started, then finished or cancelled with the provider's signature
/// data.
/// </summary>
public sealed class FiscalTransactionStore : IFiscalTransactionStore, IFiscalStartIntentStore
{
    private readonly AppDbContext _context;

    public FiscalTransactionStore(AppDbContext context)
    {
        _context = context;
    }

    public async Task<FiscalTransaction> SaveStartedAsync(Guid orderId, Guid restaurantId, FiscalTransactionStarted started, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(started);
        RequireIds(orderId, restaurantId);
        // Provider and reference are stored trimmed. StartedAtUtc comes from the provider, while
        // CreatedAtUtc is this server's clock and is the value the query methods order by.
        var transaction = new FiscalTransaction
        {
            OrderId = orderId,
            RestaurantId = restaurantId,
            Provider = RequireText(started.Provider, "provider"),
            TransactionReference = RequireText(started.TransactionReference, "transaction reference"),
            Status = FiscalTransactionStatus.Started,
            StartedAtUtc = started.StartedAtUtc,
            CreatedAtUtc = DateTime.UtcNow,
        };
        _context.FiscalTransactions.Add(transaction);
        await _context.SaveChangesAsync(cancellationToken);
        return transaction;
    }

    /// <summary>Completes the started transaction with the same provider and reference.</summary>
    public async Task<FiscalTransaction> SaveCompletedAsync(FiscalTransactionCompleted completed, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(completed);
        // Passing Started or PendingStart here throws.
        if (completed.Status is not (FiscalTransactionStatus.Finished or FiscalTransactionStatus.Cancelled))
            throw new InvalidOperationException("Only a finished or cancelled fiscal transaction can be saved as completed.");
        var provider = RequireText(completed.Provider, "provider");
        var reference = RequireText(completed.TransactionReference, "transaction reference");
        // Only a Started row matches. A second completion of the same reference therefore gets the
        // not-found error, and two Started rows with the same provider and reference make
        // SingleOrDefaultAsync throw.
        var transaction = await _context.FiscalTransactions.SingleOrDefaultAsync(
                x => x.Provider == provider && x.TransactionReference == reference && x.Status == FiscalTransactionStatus.Started,
                cancellationToken)
            ?? throw new InvalidOperationException("No started fiscal transaction has this reference.");

        // Every signature field is overwritten with what the provider returned, including nulls.
        transaction.Status = completed.Status;
        transaction.CompletedAtUtc = completed.CompletedAtUtc;
        transaction.TransactionNumber = completed.TransactionNumber;
        transaction.SignatureCounter = completed.SignatureCounter;
        transaction.SignatureValue = completed.SignatureValue;
        transaction.RecordingSystemSerialNumber = completed.RecordingSystemSerialNumber;
        transaction.TseSerialNumber = completed.TseSerialNumber;
        await _context.SaveChangesAsync(cancellationToken);
        return transaction;
    }

    /// <summary>The order's newest fiscal transaction, whatever its state.</summary>
    public Task<FiscalTransaction?> GetByOrderIdAsync(Guid orderId, CancellationToken cancellationToken = default) =>
        Newest(x => x.OrderId == orderId, cancellationToken);

    /// <summary>
    /// Open means Started only; pending starts have their own methods.
    /// </summary>
    public Task<FiscalTransaction?> GetOpenByOrderIdAsync(Guid orderId, CancellationToken cancellationToken = default) =>
        Newest(x => x.OrderId == orderId && x.Status == FiscalTransactionStatus.Started, cancellationToken);

    public Task<IReadOnlyList<FiscalTransaction>> GetOpenByRestaurantIdAsync(Guid restaurantId, CancellationToken cancellationToken = default) =>
        OldestFirst(restaurantId, FiscalTransactionStatus.Started, cancellationToken);

    /// <summary>A repeated call with the same operation id returns the intent already kept.</summary>
    public async Task<FiscalTransaction> CreatePendingStartAsync(Guid orderId, Guid restaurantId, string provider, Guid operationId, DateTime requestedAtUtc, CancellationToken cancellationToken = default)
    {
        RequireIds(orderId, restaurantId);
        // The operation id is the key that makes a repeated call return the same row, so an empty
        // one is refused.
        if (operationId == Guid.Empty)
            throw new ArgumentException("Operation id is required.", nameof(operationId));
        // The lookup ignores state, so a repeat after promotion or completion returns that later
        // row.
        var existing = await _context.FiscalTransactions.SingleOrDefaultAsync(x => x.OperationId == operationId, cancellationToken);
        if (existing is not null)
        {
            // Only the order is compared. A repeat naming a different restaurant or provider still
            // gets the stored row unchanged.
            if (existing.OrderId != orderId)
                throw new InvalidOperationException("The operation id belongs to another order.");
            return existing;
        }

        // There is no TransactionReference yet. StartedAtUtc holds the request time until
        // PromotePendingStartAsync replaces it with the provider's start time.
        var transaction = new FiscalTransaction
        {
            OrderId = orderId,
            RestaurantId = restaurantId,
            Provider = RequireText(provider, "provider"),
            OperationId = operationId,
            Status = FiscalTransactionStatus.PendingStart,
            StartedAtUtc = requestedAtUtc,
            CreatedAtUtc = DateTime.UtcNow,
        };
        _context.FiscalTransactions.Add(transaction);
        await _context.SaveChangesAsync(cancellationToken);
        return transaction;
    }

    public async Task<FiscalTransaction> PromotePendingStartAsync(Guid operationId, FiscalTransactionStarted started, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(started);
        // Filtering on PendingStart makes a second promotion of the same operation id throw
        // instead of overwriting.
        var transaction = await _context.FiscalTransactions.SingleOrDefaultAsync(
                x => x.OperationId == operationId && x.Status == FiscalTransactionStatus.PendingStart, cancellationToken)
            ?? throw new InvalidOperationException("No pending fiscal start has this operation id.");
        // The stored provider is already trimmed, so only the incoming one is trimmed. The match
        // is ordinal: "Fiskaly " matches "Fiskaly", but "fiskaly" does not.
        if (!string.Equals(transaction.Provider, started.Provider?.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("The started transaction belongs to another provider.");

        transaction.TransactionReference = RequireText(started.TransactionReference, "transaction reference");
        transaction.StartedAtUtc = started.StartedAtUtc;
        transaction.Status = FiscalTransactionStatus.Started;
        await _context.SaveChangesAsync(cancellationToken);
        return transaction;
    }

    public Task<FiscalTransaction?> GetPendingStartByOrderIdAsync(Guid orderId, CancellationToken cancellationToken = default) =>
        Newest(x => x.OrderId == orderId && x.Status == FiscalTransactionStatus.PendingStart, cancellationToken);

    public Task<IReadOnlyList<FiscalTransaction>> GetPendingStartsByRestaurantIdAsync(Guid restaurantId, CancellationToken cancellationToken = default) =>
        OldestFirst(restaurantId, FiscalTransactionStatus.PendingStart, cancellationToken);

    /// <summary>
    /// Ranks by CreatedAtUtc descending and takes the first row, or null when none match.
    /// </summary>
    private Task<FiscalTransaction?> Newest(System.Linq.Expressions.Expression<Func<FiscalTransaction, bool>> filter, CancellationToken cancellationToken) =>
        _context.FiscalTransactions.Where(filter).OrderByDescending(x => x.CreatedAtUtc).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Ranks by CreatedAtUtc ascending, so the longest-waiting rows come first.
    /// </summary>
    private async Task<IReadOnlyList<FiscalTransaction>> OldestFirst(Guid restaurantId, FiscalTransactionStatus status, CancellationToken cancellationToken) =>
        await _context.FiscalTransactions
            .Where(x => x.RestaurantId == restaurantId && x.Status == status)
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync(cancellationToken);

    private static void RequireIds(Guid orderId, Guid restaurantId)
    {
        // Empty ids throw ArgumentException, while missing provider text throws
        // InvalidOperationException from RequireText.
        if (orderId == Guid.Empty) throw new ArgumentException("Order id is required.", nameof(orderId));
        if (restaurantId == Guid.Empty) throw new ArgumentException("Restaurant id is required.", nameof(restaurantId));
    }

    /// <summary>
    /// Null, empty or whitespace-only text throws; any other text comes back trimmed.
    /// </summary>
    private static string RequireText(string? value, string what) =>
        string.IsNullOrWhiteSpace(value) ? throw new InvalidOperationException($"The fiscal {what} is missing.") : value.Trim();
}
