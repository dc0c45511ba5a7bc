/*
 * Keeps restaurant accounts (orders) in step with the tables they occupy. It opens bar accounts
 * with no table, hands an account to another user, moves an account to a table, joins tables into
 * one account, merges two accounts, and splits a joined table off into its own account. Table
 * membership is stored as OrderTableLink rows flagged IsActive and IsPrimary, and Order.TableId is
 * the fallback when an order has no active links. The moving, joining and splitting methods each
 * run in a serializable transaction inside an EF execution strategy and share the same load, link
 * and merge helpers. Every change adds an OrderAccountEvent row with "from" and "to" labels.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System.Data;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// One instance works against one context. The transactional methods clear the change tracker
/// first, so any unsaved change left by SetLinkedTableStatusAsync is discarded if one of them runs
/// before that change is saved.
/// </summary>
public sealed class OpenAccountService
{
    /// <summary>
    /// Shared by every method. The private helpers only stage changes here, and the public method
    /// that called them does the saving.
    /// </summary>
    private readonly RestaurantDbContext _db;

    public OpenAccountService(RestaurantDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Creates a table-less BarAccount order. A null label becomes empty and other labels are
    /// trimmed.
    /// </summary>
    public async Task<Order> OpenBarAccountAsync(int userId, string label, CancellationToken cancellationToken = default)
    {
        var order = new Order
        {
            TableId = null,
            ServiceMode = OrderServiceMode.BarAccount,
            AccountLabel = NormalizeLabel(label),
            UserId = userId,
            Status = OrderStatus.Open,
            CreatedAt = DateTime.Now,
        };

        _db.Orders.Add(order);
        // The order is saved first so its generated Id exists before the event row points at it.
        // As a result, the order and its event are written in two separate saves.
        await _db.SaveChangesAsync(cancellationToken);
        // Location supplies the "to" label. A blank label yields "Cuenta de bar #<Id>", for
        // example "Cuenta de bar #12".
        _db.OrderAccountEvents.Add(CreateEvent(order.Id, userId, "Apertura", "", Location(order), "Cuenta de bar abierta."));
        await _db.SaveChangesAsync(cancellationToken);
        return order;
    }

    /// <summary>
    /// Runs without an explicit transaction. LoadActiveOrderAsync throws for a missing, merged,
    /// cancelled or paid account before anything changes.
    /// </summary>
    public async Task TransferResponsibilityAsync(int orderId, int newUserId, int actorUserId, CancellationToken cancellationToken = default)
    {
        var order = await LoadActiveOrderAsync(orderId, cancellationToken);
        // If the current owner has no user row, the previous owner shows as the numeric id, for
        // example "7".
        var from = await _db.Users.AsNoTracking()
            .Where(user => user.Id == order.UserId)
            .Select(user => user.FullName)
            .FirstOrDefaultAsync(cancellationToken) ?? order.UserId.ToString();
        // An unknown new owner throws here, before the order is touched.
        var to = await _db.Users.AsNoTracking()
            .Where(user => user.Id == newUserId)
            .Select(user => user.FullName)
            .FirstOrDefaultAsync(cancellationToken) ?? throw new InvalidOperationException("No se encontró el nuevo responsable.");

        // The order is tracked from LoadActiveOrderAsync, so this assignment and the event are
        // stored by the single save below.
        order.UserId = newUserId;
        _db.OrderAccountEvents.Add(CreateEvent(order.Id, actorUserId, "Transferencia", from, to, "Responsable de la cuenta actualizado."));
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns quietly when the order does not exist and does not check whether the order is still
    /// open. The status changes are only tracked; they reach the database on a later
    /// SaveChangesAsync on this context.
    /// </summary>
    public async Task SetLinkedTableStatusAsync(int orderId, TableStatus status, CancellationToken cancellationToken = default)
    {
        var order = await _db.Orders.FirstOrDefaultAsync(value => value.Id == orderId, cancellationToken);
        if (order is null)
        {
            return;
        }

        // Gets the active linked tables, or just Order.TableId when the order has no active links.
        var tableIds = await GetLinkedTableIdsAsync(order, cancellationToken);
        foreach (var tableId in tableIds)
        {
            // FindAsync returns a tracked table, so setting its status is enough. Ids whose table
            // row is missing are skipped.
            var table = await _db.Tables.FindAsync([tableId], cancellationToken);
            if (table is not null)
            {
                table.Status = status;
            }
        }
    }

    /// <summary>
    /// When the target table holds a different active account, this account is merged into that
    /// one. Otherwise the account is moved to the target table alone.
    /// </summary>
    public async Task MoveToTableAsync(int orderId, int targetTableId, int actorUserId, CancellationToken cancellationToken = default)
    {
        // The execution strategy may rerun the whole delegate, so the transaction has to begin
        // inside it.
        await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // Clearing the tracker makes a retry reload fresh rows instead of reusing entities a
            // failed attempt had already changed.
            _db.ChangeTracker.Clear();
            // Serializable isolation makes the occupancy reads and the writes that depend on them
            // behave as if no other transaction ran in between.
            var transaction = await _db.Database.BeginTransactionAsync(
                IsolationLevel.Serializable,
                cancellationToken);
            try
            {
                var order = await LoadActiveOrderAsync(orderId, cancellationToken);
                var targetTable = await _db.Tables.FirstOrDefaultAsync(table => table.Id == targetTableId, cancellationToken) ?? throw new InvalidOperationException("No se encontró la mesa destino.");
                // Rejects the two pseudo-tables by exact name match.
                if (targetTable.Name is "TAKEAWAY_INTERNAL" or "PARA LLEVAR")
                {
                    throw new InvalidOperationException("Elige una mesa física para mover la cuenta.");
                }

                // If the target table already belongs to this same order, the occupied branch is
                // skipped and the move path runs.
                var occupiedOrderId = await FindActiveOrderForTableAsync(targetTableId, cancellationToken);
                var sourceLabel = Location(order);
                // The moving account is the merge source. The existing account absorbs it, and the
                // target table becomes that account's primary table.
                if (occupiedOrderId is not null && occupiedOrderId.Value != order.Id)
                {
                    var target = await LoadActiveOrderAsync(occupiedOrderId.Value, cancellationToken);
                    await MergeIntoAsync(order, target, targetTable, actorUserId, sourceLabel, cancellationToken);
                }
                else
                {
                    // Every previously linked table except the destination is marked Free.
                    var allLinkedTableIds = await GetLinkedTableIdsAsync(order, cancellationToken);
                    foreach (var linkedTableId in allLinkedTableIds.Where(id => id != targetTableId))
                    {
                        var linkedTable = await _db.Tables.FindAsync([linkedTableId], cancellationToken);
                        if (linkedTable is not null)
                        {
                            linkedTable.Status = TableStatus.Free;
                        }
                    }

                    // All links are deactivated first. ActivateTableLinkAsync then reactivates the
                    // matching row or creates one for the destination, leaving exactly that table
                    // linked.
                    var allLinks = await _db.OrderTableLinks
                        .Where(link => link.OrderId == order.Id && link.IsActive)
                        .ToListAsync(cancellationToken);
                    foreach (var link in allLinks)
                    {
                        link.IsActive = false;
                    }

                    order.TableId = targetTableId;
                    order.ServiceMode = OrderServiceMode.Table;
                    // A single-table account carries no joined label, and any bar label is
                    // dropped.
                    order.AccountLabel = string.Empty;
                    targetTable.Status = TableStatus.Occupied;
                    await ActivateTableLinkAsync(order.Id, targetTable, actorUserId, isPrimary: true, cancellationToken);
                    _db.OrderAccountEvents.Add(CreateEvent(order.Id, actorUserId, "Movimiento", sourceLabel, targetTable.Name, "La cuenta cambió de ubicación."));
                }

                // One save writes every tracked change, and then the commit follows. If anything
                // throws first, disposing the uncommitted transaction rolls it back.
                await _db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                if (transaction is not null) await transaction.DisposeAsync();
            }
        });
    }

    /// <summary>
    /// The source table must be the primary table of an open account. A free target table is joined
    /// as a secondary table. A target that holds another account has that account folded into the
    /// source table's account, and the source table stays primary.
    /// </summary>
    public async Task MergeTablesAsync(
        int sourceTableId,
        int targetTableId,
        int actorUserId,
        CancellationToken cancellationToken = default)
    {
        // Rejected before any database work happens.
        if (sourceTableId == targetTableId)
        {
            throw new InvalidOperationException("Selecciona dos mesas diferentes.");
        }

        await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            _db.ChangeTracker.Clear();
            var transaction = await _db.Database.BeginTransactionAsync(
                IsolationLevel.Serializable,
                cancellationToken);
            try
            {
                var sourceOrderId = await FindActiveOrderForTableAsync(sourceTableId, cancellationToken)
                    ?? throw new InvalidOperationException("La mesa de origen ya no tiene una cuenta abierta.");
                var targetOrderId = await FindActiveOrderForTableAsync(targetTableId, cancellationToken);
                var source = await LoadActiveOrderAsync(sourceOrderId, cancellationToken);
                var sourceTable = await _db.Tables.FindAsync([sourceTableId], cancellationToken)
                    ?? throw new InvalidOperationException("No se encontró la mesa de origen.");
                // Starting from a secondary table of a joined account fails here, because only the
                // primary table matches Order.TableId.
                if (source.TableId != sourceTableId)
                {
                    throw new InvalidOperationException("Inicia la unión desde la mesa principal de la cuenta.");
                }

                var targetTable = await _db.Tables.FindAsync([targetTableId], cancellationToken)
                    ?? throw new InvalidOperationException("No se encontró la mesa destino.");
                // No account on the target, so the target table is simply attached to the source
                // account.
                if (targetOrderId is null)
                {
                    await JoinFreeTableWithinTransactionAsync(source, sourceTable, targetTable, actorUserId, cancellationToken);
                }
                else
                {
                    if (targetOrderId.Value == sourceOrderId)
                    {
                        throw new InvalidOperationException("Las mesas ya pertenecen a la misma cuenta.");
                    }

                    var target = await LoadActiveOrderAsync(targetOrderId.Value, cancellationToken);
                    // The arguments are deliberately swapped: the target table's order is absorbed
                    // into the source order, and the target table's name becomes the merge event's
                    // "from" label.
                    await MergeIntoAsync(target, source, sourceTable, actorUserId, targetTable.Name, cancellationToken);
                }

                await _db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                if (transaction is not null) await transaction.DisposeAsync();
            }
        });
    }

    /// <summary>
    /// Moves the items stamped with the chosen secondary table into a new account for that table,
    /// and reduces the original account's totals.
    /// </summary>
    public async Task SeparateTableAsync(
        int orderId,
        int tableId,
        int actorUserId,
        CancellationToken cancellationToken = default)
    {
        await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            _db.ChangeTracker.Clear();
            var transaction = await _db.Database.BeginTransactionAsync(
                IsolationLevel.Serializable,
                cancellationToken);
            try
            {
                var order = await LoadActiveOrderAsync(orderId, cancellationToken);
                var links = await _db.OrderTableLinks
                    .Where(link => link.OrderId == order.Id && link.IsActive)
                    .ToListAsync(cancellationToken);
                // Splitting needs at least two active links: the primary table and one secondary
                // table.
                if (links.Count < 2)
                {
                    throw new InvalidOperationException("La cuenta no tiene mesas unidas.");
                }

                // Any payment blocks the split, whatever its amount.
                var hasPayments = await _db.Payments.AnyAsync(
                    payment => payment.OrderId == order.Id,
                    cancellationToken);
                if (hasPayments)
                {
                    throw new InvalidOperationException(
                        "No se puede separar después de registrar pagos. Primero debe quedar el saldo sin pagos para conservar la asignación de importes.");
                }
                // The table must be an active non-primary link of this account. The primary table
                // can never be split off.
                if (!links.Any(link => link.TableId == tableId && !link.IsPrimary))
                {
                    throw new InvalidOperationException("Solo se puede separar una mesa secundaria de la cuenta.");
                }
                // Any positive order discount, promotion or tax blocks the split.
                if (order.DiscountAmount > 0 || order.PromotionDiscountAmount > 0 || order.Tax > 0)
                {
                    throw new InvalidOperationException(
                        "No se puede separar esta cuenta porque sus descuentos, promociones o impuestos deben mantenerse juntos.");
                }

                var sourceTable = await _db.Tables.FindAsync([tableId], cancellationToken)
                    ?? throw new InvalidOperationException("No se encontró la mesa.");
                // Extras are loaded because they enter the new subtotal.
                var movedItems = await _db.OrderItems
                    .Include(item => item.Extras)
                    .Where(item => item.OrderId == order.Id && item.OriginTableId == tableId)
                    .ToListAsync(cancellationToken);
                if (movedItems.Count == 0)
                {
                    throw new InvalidOperationException(
                        "No hay productos identificados como originarios de esta mesa; no se separó para evitar asignar consumos incorrectamente.");
                }

                // The new account inherits the owner and the status of the original account.
                var newOrder = new Order
                {
                    TableId = tableId,
                    ServiceMode = OrderServiceMode.Table,
                    UserId = order.UserId,
                    Status = order.Status,
                    CreatedAt = DateTime.Now
                };

                _db.Orders.Add(newOrder);
                // This save gives the new order its Id before the items and the link are pointed
                // at it.
                await _db.SaveChangesAsync(cancellationToken);
                foreach (var item in movedItems)
                {
                    item.OrderId = newOrder.Id;
                    // The origin stamp is cleared because the moved items now belong to a
                    // single-table account.
                    item.OriginTableId = null;
                }
                // The Any check above ensures a match. Single still throws if two active links
                // exist for this table.
                links.Single(link => link.TableId == tableId).IsActive = false;
                // No link exists yet for the new order, so a primary link is created for it.
                await ActivateTableLinkAsync(newOrder.Id, sourceTable, actorUserId, isPrimary: true, cancellationToken);
                // For example, an item at 10 with quantity 2 and one extra at 1.5 with quantity 2
                // gives (10 + 3) × 2 = 26.
                newOrder.Subtotal = movedItems.Sum(item =>
                    (item.UnitPrice + item.Extras.Sum(extra => extra.UnitPrice * extra.Quantity)) * item.Quantity);
                newOrder.Total = newOrder.Subtotal;
                // The result is clamped at zero. A subtotal of 20 minus 26 is stored as 0, not -6.
                order.Subtotal = Math.Max(0, order.Subtotal - newOrder.Subtotal);
                order.Total = Math.Max(0, order.Total - newOrder.Total);
                sourceTable.Status = TableStatus.Occupied;
                // The event is recorded on the original account, not on the new one.
                _db.OrderAccountEvents.Add(CreateEvent(
                    order.Id,
                    actorUserId,
                    "Separación",
                    Location(order),
                    sourceTable.Name,
                    $"Se reabrió una cuenta para la mesa {sourceTable.Name}."));
                await _db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                if (transaction is not null) await transaction.DisposeAsync();
            }
        });
    }

    /// <summary>
    /// Attaches a free table as a secondary link and does not save. The caller's save commits the
    /// changes.
    /// </summary>
    private async Task JoinFreeTableWithinTransactionAsync(
        Order order,
        Table primaryTable,
        Table joinedTable,
        int actorUserId,
        CancellationToken cancellationToken)
    {
        // Loading the order's links into the tracker lets the ChangeTracker query below see the
        // existing links together with newly added ones.
        await _db.OrderTableLinks.Where(link => link.OrderId == order.Id).LoadAsync(cancellationToken);
        // Items with no origin are stamped with the primary table so that a later split can tell
        // them apart from items ordered at the joined table.
        var itemsWithoutOrigin = await _db.OrderItems
            .Where(item => item.OrderId == order.Id && item.OriginTableId == null)
            .ToListAsync(cancellationToken);
        foreach (var item in itemsWithoutOrigin)
        {
            item.OriginTableId = primaryTable.Id;
        }

        await ActivateTableLinkAsync(order.Id, primaryTable, actorUserId, isPrimary: true, cancellationToken);
        await ActivateTableLinkAsync(order.Id, joinedTable, actorUserId, isPrimary: false, cancellationToken);

        // This reads tracked entities, not the database, so it includes the unsaved link just
        // added. There is one entry per table.
        var links = _db.ChangeTracker.Entries<OrderTableLink>()
            .Select(entry => entry.Entity)
            .Where(link => link.OrderId == order.Id && link.IsActive)
            .DistinctBy(link => link.TableId)
            .ToList();
        foreach (var link in links)
        {
            link.IsPrimary = link.TableId == primaryTable.Id;
        }

        order.TableId = primaryTable.Id;
        order.ServiceMode = OrderServiceMode.Table;
        // The primary table's name comes first. For example, "Mesa 3" primary with "Mesa 5" gives
        // "Mesa 3:5".
        var names = links
            .OrderByDescending(link => link.IsPrimary)
            .Select(link => link.TableNameSnapshot)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .ToList();
        // An account with only one distinct name keeps an empty label.
        order.AccountLabel = names.Count > 1 ? FormatTableLabel(names) : string.Empty;
        primaryTable.Status = TableStatus.Occupied;
        joinedTable.Status = TableStatus.Occupied;
        _db.OrderAccountEvents.Add(CreateEvent(order.Id, actorUserId, "Unión", primaryTable.Name, order.AccountLabel, $"Se agregó {joinedTable.Name} a la cuenta."));
    }

    /// <summary>
    /// Moves the items, payments and tables of the source order onto the target order, adds up the
    /// amounts, and closes the source as cancelled. The primaryTable passed in becomes the target's
    /// primary table. Nothing is saved here.
    /// </summary>
    private async Task MergeIntoAsync(
        Order source,
        Order target,
        Table primaryTable,
        int actorUserId,
        string sourceLabel,
        CancellationToken cancellationToken)
    {
        // A merged account can never take part in another merge.
        if (source.MergedIntoOrderId is not null || target.MergedIntoOrderId is not null)
        {
            throw new InvalidOperationException("Una de las cuentas ya fue combinada. Recarga el mapa e inténtalo de nuevo.");
        }

        var items = await _db.OrderItems.Where(item => item.OrderId == source.Id).ToListAsync(cancellationToken);
        foreach (var item in items)
        {
            // Each item keeps any existing origin, otherwise it takes the source's table.
            // Bar-account items stay null.
            item.OriginTableId ??= source.TableId;
            item.OrderId = target.Id;
        }

        // Payments are moved rather than dropped, so amounts already paid count toward the target.
        var payments = await _db.Payments.Where(payment => payment.OrderId == source.Id).ToListAsync(cancellationToken);
        foreach (var payment in payments)
        {
            payment.OrderId = target.Id;
        }

        var sourceLinks = await _db.OrderTableLinks
            .Where(link => link.OrderId == source.Id && link.IsActive)
            .ToListAsync(cancellationToken);
        var sourceTableIds = sourceLinks.Select(link => link.TableId).Distinct().ToList();
        // An order with no active links still brings its own TableId.
        if (sourceTableIds.Count == 0 && source.TableId is not null)
        {
            sourceTableIds.Add(source.TableId.Value);
        }
        foreach (var link in sourceLinks)
        {
            link.IsActive = false;
        }

        // This loads the target's existing links into the tracker for the Entries query below. The
        // list itself is replaced there.
        var targetLinks = await _db.OrderTableLinks.Where(link => link.OrderId == target.Id).ToListAsync(cancellationToken);
        foreach (var tableId in sourceTableIds)
        {
            var table = await _db.Tables.FindAsync([tableId], cancellationToken);
            if (table is not null)
            {
                // Only the row for primaryTable is flagged primary. Rows whose table no longer
                // exists are skipped.
                await ActivateTableLinkAsync(target.Id, table, actorUserId, tableId == primaryTable.Id, cancellationToken);
            }
        }

        targetLinks = _db.ChangeTracker.Entries<OrderTableLink>()
            .Select(entry => entry.Entity)
            .Where(link => link.OrderId == target.Id && link.IsActive)
            .DistinctBy(link => link.TableId)
            .ToList();
        // Re-flagging every active link demotes the target's former primary table unless it is
        // primaryTable.
        foreach (var link in targetLinks)
        {
            link.IsPrimary = link.TableId == primaryTable.Id;
        }

        target.TableId = primaryTable.Id;
        target.ServiceMode = OrderServiceMode.Table;
        var names = targetLinks
            .OrderByDescending(link => link.IsPrimary)
            .Select(link => link.TableNameSnapshot)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .ToList();
        target.AccountLabel = names.Count > 1 ? FormatTableLabel(names) : string.Empty;
        // All monetary fields are summed, for example subtotals of 40 and 25 give 65.
        target.Subtotal += source.Subtotal;
        target.Total += source.Total;
        target.Tax += source.Tax;
        target.PromotionDiscountAmount += source.PromotionDiscountAmount;
        target.DiscountAmount += source.DiscountAmount;
        // Summed discounts become a fixed amount. Discounts of 5 and 3 are stored as FixedAmount
        // with a value of 8, replacing any percentage type.
        if (target.DiscountAmount > 0)
        {
            target.DiscountType = OrderDiscountType.FixedAmount;
            target.DiscountValue = target.DiscountAmount;
        }
        // An Open target takes the source's status. Any other target status is kept.
        target.Status = target.Status == OrderStatus.Open ? source.Status : target.Status;
        target.ClosedAt = null;
        primaryTable.Status = TableStatus.Occupied;

        // These four assignments make LoadActiveOrderAsync and FindActiveOrderForTableAsync ignore
        // the source from now on.
        source.MergedIntoOrderId = target.Id;
        source.Status = OrderStatus.Cancelled;
        source.ClosedAt = DateTime.Now;
        source.TableId = null;
        // Events are written on both orders. The "to" label falls back to the primary table name
        // when there is no joined label.
        _db.OrderAccountEvents.Add(CreateEvent(target.Id, actorUserId, "Unión", sourceLabel, target.AccountLabel.Length == 0 ? primaryTable.Name : target.AccountLabel, "Cuenta combinada; los pagos existentes se conservaron."));
        _db.OrderAccountEvents.Add(CreateEvent(source.Id, actorUserId, "CombinadaEn", sourceLabel, Location(target), $"La cuenta se combinó en la orden {target.Id}."));
    }

    /// <summary>
    /// Returns a tracked order. It throws for a missing, merged, cancelled or paid order.
    /// </summary>
    private async Task<Order> LoadActiveOrderAsync(int orderId, CancellationToken cancellationToken)
    {
        var order = await _db.Orders.FirstOrDefaultAsync(value => value.Id == orderId, cancellationToken)
            ?? throw new InvalidOperationException("No se encontró la cuenta.");
        if (order.MergedIntoOrderId is not null || order.Status is OrderStatus.Cancelled or OrderStatus.Paid or OrderStatus.Cancelled)
        {
            throw new InvalidOperationException("La cuenta ya no está abierta.");
        }

        return order;
    }

    /// <summary>
    /// Active links are checked first and Order.TableId second. The result is null when no open,
    /// unmerged account uses the table.
    /// </summary>
    private async Task<int?> FindActiveOrderForTableAsync(int tableId, CancellationToken cancellationToken)
    {
        var linkedOrderId = await _db.OrderTableLinks
            .AsNoTracking()
            .Where(link =>
                link.IsActive &&
                link.TableId == tableId &&
                link.Order.MergedIntoOrderId == null &&
                link.Order.Status != OrderStatus.Cancelled &&
                link.Order.Status != OrderStatus.Paid &&
                link.Order.Status != OrderStatus.Cancelled)
            .Select(link => (int?)link.OrderId)
            .FirstOrDefaultAsync(cancellationToken);
        if (linkedOrderId is not null) return linkedOrderId;

        return await _db.Orders
            .AsNoTracking()
            .Where(order =>
                order.TableId == tableId &&
                order.MergedIntoOrderId == null &&
                order.Status != OrderStatus.Cancelled &&
                order.Status != OrderStatus.Paid &&
                order.Status != OrderStatus.Cancelled)
            .Select(order => (int?)order.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Reads without tracking. When there are no active links, it falls back to the order's
    /// TableId. It may return an empty list.
    /// </summary>
    private async Task<List<int>> GetLinkedTableIdsAsync(Order order, CancellationToken cancellationToken)
    {
        var ids = await _db.OrderTableLinks
            .AsNoTracking()
            .Where(link => link.OrderId == order.Id && link.IsActive)
            .Select(link => link.TableId)
            .ToListAsync(cancellationToken);
        if (ids.Count == 0 && order.TableId is not null)
        {
            ids.Add(order.TableId.Value);
        }

        return ids;
    }

    /// <summary>
    /// Reuses the order's row for this table whether it is active or not, and creates one only when
    /// none exists in the database. It stages the change without saving.
    /// </summary>
    private async Task ActivateTableLinkAsync(
        int orderId,
        Table table,
        int actorUserId,
        bool isPrimary,
        CancellationToken cancellationToken)
    {
        var link = await _db.OrderTableLinks.FirstOrDefaultAsync(
            value => value.OrderId == orderId && value.TableId == table.Id,
            cancellationToken);
        if (link is null)
        {
            link = new OrderTableLink { OrderId = orderId, TableId = table.Id };
            _db.OrderTableLinks.Add(link);
        }

        link.IsActive = true;
        link.IsPrimary = isPrimary;
        link.LinkedByUserId = actorUserId;
        link.LinkedAt = DateTime.Now;
        // The table name is recorded at link time and used to build the joined label.
        link.TableNameSnapshot = table.Name;
    }

    /// <summary>
    /// A null label becomes empty, and other labels are trimmed.
    /// </summary>
    private static string NormalizeLabel(string label) => (label ?? string.Empty).Trim();

    private static string FormatTableLabel(IReadOnlyCollection<string> names)
    {
        // The "Mesa " prefix is stripped case-insensitively before joining with ":". For example,
        // ["Mesa 2", "Terraza"] gives "Mesa 2:Terraza".
        var compact = names.Select(name => name.StartsWith("Mesa ", StringComparison.OrdinalIgnoreCase) ? name[5..] : name);
        return $"Mesa {string.Join(":", compact)}";
    }

    /// <summary>
    /// The checks run in order: merged, bar account, loaded table name, then the id. For example,
    /// with the Table navigation not loaded and TableId 4, the result is "Mesa 4".
    /// </summary>
    public static string Location(Order order)
    {
        if (order.MergedIntoOrderId is not null)
        {
            return "Cuenta combinada";
        }

        if (order.ServiceMode == OrderServiceMode.BarAccount)
        {
            return string.IsNullOrWhiteSpace(order.AccountLabel)
                ? $"Cuenta de bar #{order.Id}"
                : order.AccountLabel;
        }

        return order.Table?.Name ?? (order.TableId is null ? "Cuenta sin mesa" : $"Mesa {order.TableId}");
    }

    /// <summary>
    /// Builds an audit row stamped with local time. The user may be null, and the row is only
    /// returned, not added to the context.
    /// </summary>
    private static OrderAccountEvent CreateEvent(
        int orderId,
        int? userId,
        string type,
        string from,
        string to,
        string details)
    {
        return new OrderAccountEvent
        {
            OrderId = orderId,
            UserId = userId,
            EventType = type,
            FromLabel = from,
            ToLabel = to,
            Details = details,
            CreatedAt = DateTime.Now,
        };
    }
}
