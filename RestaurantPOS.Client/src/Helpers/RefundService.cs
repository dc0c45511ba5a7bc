/*
 * Refunds all or part of a paid order and lists how much of each line can still be refunded.
 * GetRefundableItemsAsync and ProcessRefundAsync both price lines through CalculateNetLineTotals,
 * so the unit amounts shown to a user match the amounts charged back. RefundItemsAsync validates
 * the input, ensures the schemas and runs ProcessRefundAsync inside the EF execution strategy.
 * Inside one serializable transaction, ProcessRefundAsync checks the order, authorizer, register
 * and quantities, splits the amount across cash, card and transfer, restores stock, inserts the
 * Refunds and RefundItems rows and adds a negative cash drawer movement. Raw ADO commands share
 * the RestaurantDbContext connection and must be enlisted in its open transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace RestaurantPOS.Client.Helpers;

/// <summary>Devuelve una venta pagada sustituyendo su cobro por una salida de dinero y un movimiento de caja.</summary>
public sealed class RefundService : IRefundService
{
    /// <summary>
    /// The context whose connection every raw command here reuses, so raw SQL and EF changes commit
    /// or roll back together.
    /// </summary>
    private readonly RestaurantDbContext _db;
    private readonly TerminalContext _terminalContext;
    private readonly IRestaurantOperationsService _operations;

    public RefundService(RestaurantDbContext db, TerminalContext terminalContext, IRestaurantOperationsService operations)
    { _db = db; _terminalContext = terminalContext; _operations = operations; }

    /// <summary>
    /// Called before any raw query reads dbo.Refunds or dbo.RefundItems, both when listing and when
    /// processing.
    /// </summary>
    public Task EnsureSchemaAsync() => RefundSchema.EnsureAsync(_db);

    /// <summary>
    /// Returns one entry per non-cancelled line with its sold quantity, refunded quantity and
    /// rounded unit net price. An unknown order gives an empty list, and an order whose history
    /// holds a refund without item rows throws instead.
    /// </summary>
    public async Task<List<RefundableItem>> GetRefundableItemsAsync(int orderId)
    {
        await EnsureSchemaAsync();
        // Read without tracking, because this path only builds a list; products give names and
        // extras feed the gross amounts.
        var order = await _db.Orders.AsNoTracking().Include(o => o.OrderItems).ThenInclude(i => i.Product)
            .Include(o => o.OrderItems).ThenInclude(i => i.Extras).FirstOrDefaultAsync(o => o.Id == orderId);
        if (order == null) return new List<RefundableItem>();
        // No transaction is passed here, so the helper opens and closes the connection itself when
        // it finds it closed.
        if (await HasUnattributedRefundHistoryAsync(orderId))
            throw new InvalidOperationException(
                "Existe un reembolso histórico sin detalle por producto ni cantidad. " +
                "Un administrador debe revisar el historial antes de procesar otra devolución.");
        var netLineTotals = CalculateNetLineTotals(order);
        var refunded = new Dictionary<int, int>();
        // Sums the quantities already refunded per order item across every refund of this order,
        // outside any transaction.
        var connection = _db.Database.GetDbConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT ri.OrderItemId,
                   SUM(ri.Quantity)
            FROM dbo.RefundItems ri
            INNER JOIN dbo.Refunds r ON r.Id = ri.RefundId
            WHERE r.OrderId = @orderId
            GROUP BY ri.OrderItemId
            """;
        AddParameter(command, "@orderId", orderId);
        // The reader needs an open connection; the connection is opened only when it is not
        // already open.
        if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) refunded[reader.GetInt32(0)] = reader.GetInt32(1);
        return order.OrderItems.Where(i => i.Status != ItemStatus.Cancelled).Select(item =>
        {
            // The net line total is divided by units and rounded to cents away from zero, and
            // Math.Max guards a zero quantity. For example, 10.00 over 3 units gives 3.33.
            var unitNet = decimal.Round(
                netLineTotals.GetValueOrDefault(item.Id) / Math.Max(1, item.Quantity),
                2, MidpointRounding.AwayFromZero);
            // Falls back to a generated label when the product was not loaded, matching the name
            // stored in RefundItems.
            return new RefundableItem(item.Id, item.ProductId, item.Product?.Name ?? $"Producto #{item.ProductId}", item.Quantity,
                refunded.GetValueOrDefault(item.Id), unitNet);
        }).ToList();
    }

    /// <summary>
    /// Spreads the order-level reduction over active lines in proportion to their gross and returns
    /// gross minus share per line id. Cancelled lines get no entry, so lookups for them yield 0.
    /// </summary>
    private static Dictionary<int, decimal> CalculateNetLineTotals(Order order)
    {
        var activeItems = order.OrderItems.Where(item => item.Status != ItemStatus.Cancelled).ToList();
        var grossByItem = activeItems.ToDictionary(
            item => item.Id,
            item =>
            {
                // Gross is unit price times quantity plus every extra's price times quantity,
                // floored at zero per line.
                var productAmount = item.UnitPrice * item.Quantity;
                var extrasAmount = item.Extras?.Sum(extra => extra.UnitPrice * extra.Quantity) ?? 0m;
                return Math.Max(0, productAmount + extrasAmount);
            });
        var grossTotal = grossByItem.Values.Sum();
        // With no positive gross there is nothing to spread over, so the gross values are returned
        // as they are.
        if (grossTotal <= 0) return grossByItem;

        // Un total persistido no puede superar su mercancía ni ser inferior a los descuentos registrados.
        // Esto permite reconstruir la venta incluso si un cálculo anterior ya distribuyó correctamente
        // el descuento, pero guardó un subtotal inconsistente.
        var discount = Math.Max(0, order.PromotionDiscountAmount) + Math.Max(0, order.DiscountAmount);
        // netTotal holds the reduction to take off the lines. It is at least the recorded
        // discounts and at least gross minus Total, and at most gross. For example, gross 100,
        // discounts 10 and Total 85 give max(10, 15) = 15.
        var netTotal = Math.Min(grossTotal, Math.Max(discount, grossTotal - Math.Max(0, order.Total)));
        // A zero reduction leaves every line at its gross.
        if (netTotal <= 0) return grossByItem;

        var result = new Dictionary<int, decimal>();
        var allocated = 0m;
        for (var index = 0; index < activeItems.Count; index++)
        {
            var item = activeItems[index];
            var gross = grossByItem[item.Id];
            // Each line but the last gets its rounded proportional share, and the last takes the
            // remainder so the cents add up. For example, a reduction of 10 over gross lines of
            // 30, 30 and 40 gives 3.00, 3.00 and 4.00.
            var share = index == activeItems.Count - 1
                ? netTotal - allocated
                : decimal.Round(netTotal * gross / grossTotal, 2, MidpointRounding.AwayFromZero);
            // The clamp keeps a share within the line's gross and what is left to allocate, so no
            // line's net turns negative.
            share = Math.Clamp(share, 0, Math.Min(gross, netTotal - allocated));
            allocated += share;
            result[item.Id] = gross - share;
        }
        return result;
    }


    /// <summary>Compatibilidad: anula la cantidad completamente disponible de cada partida activa.</summary>
    public async Task<RefundResult> RefundFullOrderAsync(int orderId, int authorizedByUserId, string reason)
    {
        // Requests every line with AvailableQuantity above zero. When none remain,
        // RefundItemsAsync returns its "select a product" failure, and an exception from
        // GetRefundableItemsAsync reaches the caller.
        var items = await GetRefundableItemsAsync(orderId);
        var requests = items.Where(i => i.AvailableQuantity > 0)
            .Select(i => new RefundItemRequest(i.OrderItemId, i.AvailableQuantity)).ToList();
        return await RefundItemsAsync(orderId, requests, authorizedByUserId, reason);
    }

    public async Task<RefundResult> RefundItemsAsync(
        int orderId,
        IReadOnlyCollection<RefundItemRequest> requests,
        int authorizedByUserId,
        string reason)
    {
        // A null reason counts as empty, and trimming happens before the length check, so "  ab  "
        // is rejected.
        reason = (reason ?? string.Empty).Trim();
        if (reason.Length < 5) return new RefundResult(false, "Escribe un motivo de al menos 5 caracteres.", null, 0, 0, 0, 0);
        // A request set made only of zero or negative quantities counts as empty.
        if (requests.Count == 0 || requests.All(x => x.Quantity <= 0))
            return new RefundResult(false, "Selecciona al menos un producto para devolver.", null, 0, 0, 0, 0);
        await EnsureSchemaAsync();
        await _operations.EnsureSchemaAsync();
        // The transaction is begun inside the delegate, as a retrying execution strategy requires,
        // so each attempt starts a fresh transaction.
        var strategy = _db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () => await ProcessRefundAsync(orderId, requests, authorizedByUserId, reason));
    }

    /// <summary>
    /// Adds up what the order was paid in each tender across all its payments, with negative fields
    /// read as zero.
    /// </summary>
    private static (decimal Cash, decimal Card, decimal Transfer) GetOriginalTenderTotals(IEnumerable<Payment> payments)
    {
        decimal cash = 0m, card = 0m, transfer = 0m;
        foreach (var p in payments)
        {
            var paymentAmount = Math.Max(0, p.Amount);
            var paymentCash = Math.Max(0, p.CashAmount);
            var paymentCard = Math.Max(0, p.CardAmount);
            var paymentTransfer = Math.Max(0, p.TransferAmount);
            var split = paymentCash + paymentCard + paymentTransfer;

            // Sólo los cobros antiguos sin desglose son inferidos. Un pago actual
            // con desglose parcial o inconsistente debe bloquear el reembolso para evitar
            // crear una salida de caja sobre medios que el cliente nunca pagó.
            if (split == 0 && paymentAmount > 0)
            {
                // Only a payment with no split at all is inferred from its method name, and
                // English and Spanish spellings are accepted. Any other name throws, which
                // ProcessRefundAsync's catch turns into a rolled-back failure.
                switch ((p.PaymentMethod ?? string.Empty).Trim().ToUpperInvariant())
                {
                    case "CASH":
                    case "EFECTIVO": paymentCash = paymentAmount; break;
                    case "CARD":
                    case "TARJETA": paymentCard = paymentAmount; break;
                    case "TRANSFER":
                    case "TRANSFERENCIA": paymentTransfer = paymentAmount; break;
                    default: throw new InvalidOperationException("Un pago histórico no contiene desglose suficiente para identificar sus medios originales.");
                }
            }
            else if (split != paymentAmount)
            {
                throw new InvalidOperationException("El desglose de un pago no coincide con su importe; requiere revisión antes de devolver.");
            }
            cash += paymentCash; card += paymentCard; transfer += paymentTransfer;
        }
        return (cash, card, transfer);
    }

    /// <summary>
    /// Sums the tender amounts of earlier refunds for the order and flags rows with a positive
    /// Amount but a NULL TransferAmount. SUM skips NULLs and COALESCE turns an empty set into
    /// zeros.
    /// </summary>
    private static async Task<(decimal Cash, decimal Card, decimal Transfer, bool HasUnknownTransferLegacy)> LoadRefundedTenderTotalsAsync(int orderId, IDbContextTransaction transaction)
    {
        // The command uses the transaction's own connection and is attached to that transaction,
        // because a command on a connection with a pending local transaction must carry it.
        await using var command = transaction.GetDbTransaction().Connection!.CreateCommand();
        command.Transaction = transaction.GetDbTransaction();
        command.CommandText = """
            SELECT COALESCE(SUM(CashAmount),0), COALESCE(SUM(CardAmount),0), COALESCE(SUM(TransferAmount),0),
                   COUNT(CASE WHEN TransferAmount IS NULL AND Amount > 0 THEN 1 END)
            FROM dbo.Refunds WHERE OrderId = @orderId
            """;
        AddParameter(command, "@orderId", orderId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return (0, 0, 0, false);
        return (reader.GetDecimal(0), reader.GetDecimal(1), reader.GetDecimal(2), reader.GetInt32(3) > 0);
    }

    /// <summary>
    /// Any exception from the terminal lookup falls back to an unsaved Terminal built from settings
    /// with no Id assigned. Callers then test Id &gt; 0 to choose between matching by id or only by
    /// code.
    /// </summary>
    private Terminal ResolveCurrentTerminal()
    {
        try { return _terminalContext.GetCurrentTerminal(_db); }
        catch
        {
            var settings = _terminalContext.GetSettings();
            return new Terminal { Code = settings.Code, Name = settings.Name };
        }
    }

    /// <summary>
    /// Finds a register with no ClosedAt that matches the terminal id or its code snapshot, or only
    /// the code when there is no positive id. The most recently opened one wins.
    /// </summary>
    private async Task<CashRegister?> FindOpenRegisterAsync(int terminalId, string terminalCode)
    {
        var query = _db.CashRegisters.Where(c => c.ClosedAt == null);
        query = terminalId > 0
            ? query.Where(c => c.TerminalId == terminalId || c.TerminalCodeSnapshot == terminalCode)
            : query.Where(c => c.TerminalCodeSnapshot == terminalCode);
        return await query.OrderByDescending(c => c.OpenedAt).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Computes stock to put back per line and inventory item, and records each amount as an
    /// Adjustment transaction. It returns the snapshot cost of the refunded units. Changes are only
    /// tracked here and are saved by ProcessRefundAsync.
    /// </summary>
    private async Task<decimal> RestoreInventoryAsync(int orderId, List<(OrderItem Item, int Quantity, decimal Amount)> selected)
    {
        // Loads the order's Type 0 transactions, which are then split by whether they carry an
        // OrderItemId.
        var saleTransactions = await _db.InventoryTransactions.AsNoTracking()
            .Where(t => t.Type == 0 && t.ReferenceId == orderId)
            .ToListAsync();
        var sales = saleTransactions
            .Where(t => t.OrderItemId.HasValue)
            .GroupBy(t => t.OrderItemId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());
        var hasUnattributedTransactions = saleTransactions.Any(t => !t.OrderItemId.HasValue);
        var productIds = selected.Select(x => x.Item.ProductId).Distinct().ToList();
        var extraIds = selected.SelectMany(x => x.Item.Extras).Select(x => x.ExtraId).Distinct().ToList();
        // All producto and extra recipe rows are loaded, then filtered in memory by the product
        // and extra ids being refunded.
        var recipes = (await _db.RecipeDetails.AsNoTracking()
            .Where(r => r.Type == "producto" || r.Type == "extra")
            .ToListAsync())
            .Where(r => r.Type == "producto" && productIds.Contains(r.ReferenceId)
                || r.Type == "extra" && extraIds.Contains(r.ReferenceId))
            .ToList();
        var additions = new Dictionary<(int Line, int Inventory), decimal>();
        foreach (var row in selected)
        {
            var item = row.Item;
            if (sales.TryGetValue(item.Id, out var derivedSales))
            {
                // Recorded rows are reversed in proportion to the refunded units. For example,
                // refunding 1 of 3 units against a row with Quantity -6 adds 6 × 1/3 = 2.
                var itemRatio = (decimal)row.Quantity / Math.Max(1, item.Quantity);
                foreach (var transaction in derivedSales)
                    Add(additions, item.Id, transaction.InventoryItemId, -transaction.Quantity * itemRatio);
                continue;
            }
            // A line with no recorded rows is rebuilt from recipes only when the order has
            // unattributed sale rows; otherwise it restores nothing.
            if (!hasUnattributedTransactions) continue;
            // A direct product returns the refunded units to its own stock item, and any other
            // product returns its recipe quantities times the refunded units.
            if (item.Product?.InventoryType == InventoryType.Direct
                && item.Product.StockInventoryItemId.HasValue)
            {
                Add(additions, item.Id, item.Product.StockInventoryItemId.Value, row.Quantity);
            }
            else
            {
                foreach (var detail in recipes.Where(r => r.Type == "producto" && r.ReferenceId == item.ProductId))
                    Add(additions, item.Id, detail.InventoryItemId, detail.Quantity * row.Quantity);
            }
            // Extras are restored for both product kinds, scaled by the extra's quantity and the
            // refunded share. For example, detail 0.5, extra quantity 2, refund 1 of 4 units gives
            // 0.5 × 2 × 1 / 4 = 0.25.
            foreach (var extra in item.Extras)
            {
                foreach (var detail in recipes.Where(r => r.Type == "extra" && r.ReferenceId == extra.ExtraId))
                    Add(additions, item.Id, detail.InventoryItemId, detail.Quantity * extra.Quantity * row.Quantity /
                        Math.Max(1, item.Quantity));
            }
        }
        // FindAsync returns tracked entities, so stock changes below are picked up by
        // SaveChangesAsync, and ids it cannot find are skipped.
        var inventory = new Dictionary<int, InventoryItem?>();
        foreach (var inventoryId in additions.Keys.Select(key => key.Inventory).Distinct())
            inventory[inventoryId] = await _db.InventoryItems.FindAsync(inventoryId);
        var recipeCost = await LoadHistoricalRefundCostAsync(selected);
        foreach (var entry in additions)
        {
            if (!inventory.TryGetValue(entry.Key.Inventory, out var inventoryItem) || inventoryItem == null) continue;
            var quantity = entry.Value;
            // The tracked stock rises by the signed amount, and a matching Adjustment row
            // referencing the order and line is queued.
            inventoryItem.CurrentStock += quantity;
            inventoryItem.LastUpdated = DateTime.Now;
            _db.InventoryTransactions.Add(new InventoryTransaction
            {
                InventoryItemId = inventoryItem.Id, Type = TransactionType.Adjustment, Quantity = quantity,
                ReferenceId = orderId, OrderItemId = entry.Key.Line,
                Note = $"Restauración por devolución de venta #{orderId}", Date = DateTime.Now
            });
        }
        return recipeCost;
    }

    /// <summary>
    /// Runs one query per refunded line inside the current transaction, and multiplies the snapshot
    /// unit cost by the refunded units. A line without a snapshot adds zero.
    /// </summary>
    private async Task<decimal> LoadHistoricalRefundCostAsync(List<(OrderItem Item, int Quantity, decimal Amount)> selected)
    {
        decimal total = 0m;
        var transaction = _db.Database.CurrentTransaction;
        foreach (var row in selected)
        {
            await using var command = _db.Database.GetDbConnection().CreateCommand();
            command.Transaction = transaction?.GetDbTransaction();
            command.CommandText = "SELECT UnitCost FROM dbo.OrderItemCostSnapshots WHERE OrderItemId=@id";
            AddParameter(command, "@id", row.Item.Id);
            var result = await command.ExecuteScalarAsync();
            var unitCost = result == null || result == DBNull.Value ? 0m : Convert.ToDecimal(result);
            total += unitCost * row.Quantity;
        }
        return total;
    }

    /// <summary>
    /// Accumulates amounts per (order item, inventory item) key, so several sources for one key add
    /// up.
    /// </summary>
    private static void Add(IDictionary<(int, int), decimal> values, int orderItemId, int inventoryItemId, decimal quantity)
    {
        var key = (orderItemId, inventoryItemId);
        values[key] = values.TryGetValue(key, out var current) ? current + quantity : quantity;
    }

    /// <summary>
    /// Same per-line sum of refunded quantities as the listing query, but read inside the
    /// serializable transaction so it holds until commit.
    /// </summary>
    private async Task<Dictionary<int, int>> GetRefundableQuantitiesAsync(int orderId, IDbContextTransaction transaction)
    {
        var result = new Dictionary<int, int>();
        await using var command = CreateCommand(transaction, """
            SELECT ri.OrderItemId,
                   SUM(ri.Quantity)
            FROM dbo.RefundItems ri
            INNER JOIN dbo.Refunds r ON r.Id = ri.RefundId
            WHERE r.OrderId = @orderId
            GROUP BY ri.OrderItemId
            """);
        AddParameter(command, "@orderId", orderId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result[reader.GetInt32(0)] = reader.GetInt32(1);
        return result;
    }

    /// <summary>
    /// True when the order has a refund with a positive Amount and no RefundItems rows, which makes
    /// per-line availability unknowable.
    /// </summary>
    private async Task<bool> HasUnattributedRefundHistoryAsync(int orderId, IDbContextTransaction? transaction = null)
    {
        await using var command = _db.Database.GetDbConnection().CreateCommand();
        command.CommandText = """
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM dbo.Refunds r
                WHERE r.OrderId = @orderId AND r.Amount > 0
                  AND NOT EXISTS (SELECT 1 FROM dbo.RefundItems ri WHERE ri.RefundId = r.Id)
            ) THEN 1 ELSE 0 END
            """;
        if (transaction != null) command.Transaction = transaction.GetDbTransaction();
        AddParameter(command, "@orderId", orderId);

        var connection = command.Connection!;
        // Decided before opening, so the connection is closed only when this call opened it
        // outside a transaction.
        var closeConnection = transaction == null && connection.State != System.Data.ConnectionState.Open;
        if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync();
        try
        {
            var value = await command.ExecuteScalarAsync();
            return Convert.ToInt32(value) != 0;
        }
        finally
        {
            if (closeConnection) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Inserts the refund header and reads the new Id back through OUTPUT INSERTED.Id. A
    /// non-positive terminal id is stored as NULL and the time is taken from the server.
    /// </summary>
    private async Task<int> InsertRefundAsync(
        Order order,
        Payment payment,
        CashRegister register,
        Terminal terminal,
        int userId,
        string reason,
        RefundKind kind,
        decimal amount,
        decimal cash,
        decimal card,
        decimal transfer,
        decimal cost,
        IDbContextTransaction transaction)
    {
        await using var command = CreateCommand(transaction, """
            INSERT INTO dbo.Refunds
                (OrderId, PaymentId, CashRegisterId, TerminalId, TerminalCodeSnapshot, Kind, Amount, CashAmount, CardAmount, TransferAmount, CostAmount, Reason, AuthorizedByUserId, CreatedAt)
                OUTPUT INSERTED.Id
                VALUES (@orderId, @paymentId, @registerId, @terminalId, @terminalCode, @kind, @amount, @cash, @card, @transfer, @cost, @reason, @userId, GETDATE())
            """);
        AddParameter(command, "@orderId", order.Id);
        AddParameter(command, "@paymentId", payment.Id);
        AddParameter(command, "@registerId", register.Id);
        AddParameter(command, "@terminalId", terminal.Id > 0 ? terminal.Id : DBNull.Value);
        AddParameter(command, "@terminalCode", terminal.Code ?? string.Empty);
        AddParameter(command, "@kind", (int)kind);
        AddParameter(command, "@amount", amount);
        AddParameter(command, "@cash", cash);
        AddParameter(command, "@card", card);
        AddParameter(command, "@transfer", transfer);
        AddParameter(command, "@cost", cost);
        AddParameter(command, "@reason", reason);
        AddParameter(command, "@userId", userId);
        var value = await command.ExecuteScalarAsync();
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// One row per selected line stores the refunded quantity and amount, which later availability
    /// queries sum.
    /// </summary>
    private async Task InsertRefundItemsAsync(int refundId, IEnumerable<(OrderItem Item, int Quantity, decimal Amount)> selected, IDbContextTransaction transaction)
    {
        foreach (var row in selected)
        {
            await using var command = CreateCommand(transaction, """
                INSERT INTO dbo.RefundItems (RefundId, OrderItemId, ProductId, ProductName, Quantity, Amount)
                VALUES (@refundId, @orderItemId, @productId, @productName, @quantity, @amount)
                """);
            AddParameter(command, "@refundId", refundId);
            AddParameter(command, "@orderItemId", row.Item.Id);
            AddParameter(command, "@productId", row.Item.ProductId);
            AddParameter(command, "@productName", row.Item.Product?.Name ?? $"Producto #{row.Item.ProductId}");
            AddParameter(command, "@quantity", row.Quantity);
            AddParameter(command, "@amount", row.Amount);
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Every check ends with a rollback and a failure message, and any exception rolls back, clears
    /// tracked changes and returns a failure. Serializable isolation keeps the refund history read
    /// here from changing until commit.
    /// </summary>
    private async Task<RefundResult> ProcessRefundAsync(
        int orderId,
        IReadOnlyCollection<RefundItemRequest> requests,
        int authorizedByUserId,
        string reason)
    {
        await using var transaction = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            // Loaded with tracking, together with payments and their registers, which decide the
            // refund kind.
            var order = await _db.Orders.Include(o => o.Payments).ThenInclude(p => p.CashRegister)
                .Include(o => o.OrderItems).ThenInclude(i => i.Product).Include(o => o.OrderItems).ThenInclude(i => i.Extras).ThenInclude(e => e.Extra)
                .FirstOrDefaultAsync(o => o.Id == orderId);
            if (order == null) return await RollbackAsync(transaction, "Venta no encontrada.");
            if (order.Status != OrderStatus.Paid) return await RollbackAsync(transaction, "Sólo se pueden devolver ventas pagadas.");
            if (await HasUnattributedRefundHistoryAsync(orderId, transaction))
                return await RollbackAsync(transaction,
                    "Existe un reembolso histórico sin detalle por producto ni cantidad. " +
                    "Un administrador debe revisar el historial antes de procesar otra devolución.");
            // The latest payment supplies the PaymentId, while tender totals come from every
            // payment.
            var payment = order.Payments.OrderByDescending(p => p.CreatedAt).FirstOrDefault();
            if (payment == null) return await RollbackAsync(transaction, "La venta no tiene un pago registrado.");
            var authorizer = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == authorizedByUserId && u.IsActive);
            // The property pattern also rejects a missing or inactive user.
            if (authorizer is not { Role: UserRole.Admin })
                return await RollbackAsync(transaction, "Se requiere autorización de administrador.");
            // A payment whose register is already closed becomes a Refund, otherwise a Void,
            // including when the payment has no register.
            var wasClosed = payment.CashRegister?.ClosedAt != null;
            var kind = wasClosed ? RefundKind.Refund : RefundKind.Void;
            var terminal = ResolveCurrentTerminal();
            // Money leaves the register open now on this terminal, not the register that took the
            // payment.
            var register = await FindOpenRegisterAsync(terminal.Id, terminal.Code);
            if (register == null)
                return await RollbackAsync(transaction, "Debe existir un turno abierto en la caja actual para registrar la salida de dinero.");
            var refundedQuantities = await GetRefundableQuantitiesAsync(orderId, transaction);
            var netLineTotals = CalculateNetLineTotals(order);
            var selected = new List<(OrderItem Item, int Quantity, decimal Amount)>();
            foreach (var request in requests.Where(x => x.Quantity > 0).GroupBy(x => x.OrderItemId)
                         .Select(group => new RefundItemRequest(group.Key, group.Sum(item => item.Quantity))))
            {
                var item = order.OrderItems.FirstOrDefault(x => x.Id == request.OrderItemId);
                // One unknown line aborts the whole refund. A cancelled line passes this lookup
                // but has no net total, so its amount comes out as zero.
                if (item == null) return await RollbackAsync(transaction, $"La partida #{request.OrderItemId} no existe.");
                var alreadyRefunded = refundedQuantities.GetValueOrDefault(item.Id);
                var available = item.Quantity - alreadyRefunded;
                if (request.Quantity > available)
                    return await RollbackAsync(transaction, $"Sólo quedan {available} unidades disponibles de {item.Product?.Name}.");
                var lineNet = netLineTotals.GetValueOrDefault(item.Id);
                // Amount is the rounded cumulative value after the refund minus the value before
                // it. For example, net 10.00 over 3 units, 1 already refunded and 1 requested
                // gives 6.67 - 3.33 = 3.34, and the last unit gives 10.00 - 6.67 = 3.33, totalling
                // 10.00.
                var percentageAlreadyRefunded = decimal.Round(
                    lineNet * alreadyRefunded / Math.Max(1, item.Quantity), 2, MidpointRounding.AwayFromZero);
                var percentageAfterRefund = decimal.Round(
                    lineNet * (alreadyRefunded + request.Quantity) / Math.Max(1, item.Quantity), 2, MidpointRounding.AwayFromZero);
                // Acumular porcentajes evita diferencias acumuladas y permite devolver exactamente todo.
                selected.Add((item, request.Quantity,
                    Math.Max(0, percentageAfterRefund - percentageAlreadyRefunded)));
            }
            var refunded = selected.Sum(x => x.Amount);
            var originalTenders = GetOriginalTenderTotals(order.Payments);
            var priorTenders = await LoadRefundedTenderTotalsAsync(orderId, transaction);
            // When the order had transfer money, legacy refund rows without a transfer figure make
            // the remaining transfer balance unknowable.
            if (originalTenders.Transfer > 0 && priorTenders.HasUnknownTransferLegacy)
                return await RollbackAsync(transaction,
                    "Hay devoluciones históricas sin desglose de transferencia; un administrador debe revisar esos registros antes de continuar.");
            // What each tender can still return is what was paid in it minus what earlier refunds
            // already took.
            var remaining = (
                originalTenders.Cash - priorTenders.Cash,
                originalTenders.Card - priorTenders.Card,
                originalTenders.Transfer - priorTenders.Transfer);
            if (remaining.Item1 < 0 || remaining.Item2 < 0 || remaining.Item3 < 0)
                return await RollbackAsync(transaction,
                    "El historial de reembolsos excede los importes originales por método; requiere revisión administrativa.");
            RefundTenderAllocation allocation;
            try
            {
                // An ArgumentException from the allocation policy becomes a rolled-back failure
                // that carries its message.
                allocation = RefundTenderAllocationPolicy.Allocate(
                    refunded,
                    remaining.Item1 + remaining.Item2 + remaining.Item3,
                    remaining.Item1, remaining.Item2, remaining.Item3);
            }
            catch (ArgumentException ex)
            {
                return await RollbackAsync(transaction, $"No se puede distribuir el reembolso con seguridad: {ex.Message}");
            }
            var cashPart = allocation.CashAmount;
            var cardPart = allocation.CardAmount;
            var transferPart = allocation.TransferAmount;
            // Stock changes are only tracked here, while the raw inserts below run immediately in
            // the transaction; SaveChangesAsync writes the tracked part before commit.
            var cost = await RestoreInventoryAsync(orderId, selected);
            var refundId = await InsertRefundAsync(order, payment, register, terminal, authorizedByUserId, reason, kind, refunded, cashPart, cardPart, transferPart, cost, transaction);
            await InsertRefundItemsAsync(refundId, selected, transaction);
            // Only the cash part becomes a negative drawer movement on the current register; card
            // and transfer parts are recorded only on the refund row.
            if (cashPart > 0)
            {
                _db.CashDrawerMovements.Add(new CashDrawerMovement
                {
                    TerminalId = terminal.Id > 0 ? terminal.Id : null,
                    TerminalCodeSnapshot = terminal.Code, CashRegisterId = register.Id,
                    Type = CashDrawerMovementType.Adjustment, Amount = -cashPart,
                    Reason = $"{(kind == RefundKind.Void ? "Anulación" : "Reembolso")} venta #{order.Id}: {reason}",
                    CreatedByUserId = authorizedByUserId, AuthorizedByUserId = authorizedByUserId,
                    CreatedAt = DateTime.Now
                });
            }
            // SaveChangesAsync runs in the transaction already begun on this context, so stock,
            // inventory rows and the movement commit with the raw inserts.
            await _db.SaveChangesAsync();
            await transaction.CommitAsync();
            // Auditing runs after commit, so a failing audit call is ignored here because the refund
            // has already been saved.
            try
            {
                // authorizer is non-null here because the admin check above returned otherwise.
                await _operations.AuditAsync("Refund", kind.ToString(), order.Id.ToString(), authorizedByUserId, authorizer.FullName,
                    $"Total {refunded:C}; efectivo {cashPart:C}; tarjeta {cardPart:C}; transferencia {transferPart:C}; {reason}");
            }
            catch (Exception)
            {
                // The committed refund stays valid even when its audit entry cannot be written.
            }
            return new RefundResult(true, kind == RefundKind.Void ? "Anulación registrada correctamente." : "Reembolso registrado correctamente.", kind, refunded, cashPart, cardPart, transferPart);
        }
        catch (Exception ex)
        {
            // Clearing the tracker discards queued stock changes and movements, so a later save on
            // the same context does not write them.
            await transaction.RollbackAsync();
            _db.ChangeTracker.Clear();
            return new RefundResult(false, $"No se pudo registrar la devolución: {ex.GetBaseException().Message}", null, 0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Builds a command on the context connection enlisted in the given transaction; the connection
    /// is already open from BeginTransactionAsync.
    /// </summary>
    private DbCommand CreateCommand(IDbContextTransaction transaction, string sql)
    {
        var command = _db.Database.GetDbConnection().CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction.GetDbTransaction();
        return command;
    }

    /// <summary>
    /// The provider infers the parameter type from the value, and DBNull.Value is sent as SQL NULL.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Every early return that uses this comes before any inventory or drawer change is tracked, so
    /// there is nothing to clear.
    /// </summary>
    private static async Task<RefundResult> RollbackAsync(IDbContextTransaction transaction, string message)
    {
        await transaction.RollbackAsync();
        return new RefundResult(false, message, null, 0, 0, 0, 0);
    }
}
