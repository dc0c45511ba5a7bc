/*
 * Manages restaurant orders and their item lines with Entity Framework Core, from opening an order
 * with its first item, through editing lines, prices and discount, to discarding, restoring or
 * cancelling it. Before returning or changing any order, the public methods pass its restaurant id
 * to the injected authorization service, and most also require a permission first. Reads use
 * no-tracking queries, while changing methods load tracked entities so the change tracker can
 * persist the edits, and each ends with one SaveChangesAsync call. When a line is created, its
 * unit price, tax rate, name and variant label are copied from the product or its price variant.
 * The price is picked by order type through the private GetSellingPrice overloads, so stored lines
 * keep those values after the catalog changes.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Lines can be addressed two ways: by product id, where the first line of that product in the
/// order is used, or by order item id, which targets one exact line even when a product appears
/// with several variants.
/// </summary>
public class OrderService(AppDbContext context, global::RestaurantPOS.Application.IAuthorizationService authorization) : RestaurantPOS.Application.IOrderService
{
    private readonly AppDbContext _context = context;
    private readonly global::RestaurantPOS.Application.IAuthorizationService _authorization = authorization;

    /// <summary>
    /// Returns null for an unknown id without calling the authorization service. Because the query
    /// is no-tracking, edits made to the returned order are not saved by a later SaveChangesAsync
    /// on this context.
    /// </summary>
    public async Task<Order?> GetByIdAsync(Guid id)
    {
        var order = await _context.Orders
            .AsNoTracking()
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == id);

        if (order is null)
            return null;

        // Runs after loading because the restaurant id is only known from the stored order.
        _authorization.RequireRestaurant(order.RestaurantId);
        return order;
    }

    public async Task<IEnumerable<Order>> GetByIdsAsync(IEnumerable<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);

        // Duplicate ids are collapsed so that the Contains filter sends each id once; ids with no
        // matching order are simply absent from the result.
        var orderIds = ids.Distinct().ToList();
        if (orderIds.Count == 0)
            return [];

        var orders = await _context.Orders
            .AsNoTracking()
            .Include(o => o.Items)
            .Where(o => orderIds.Contains(o.Id))
            .ToListAsync();

        // Every returned order is checked, so one order from another restaurant makes the
        // authorization call decide for the whole batch.
        foreach (var order in orders)
            _authorization.RequireRestaurant(order.RestaurantId);

        return orders;
    }

    /// <summary>
    /// Open orders only, newest first, with their items loaded.
    /// </summary>
    public async Task<IEnumerable<Order>> GetActiveOrdersByRestaurantAsync(Guid restaurantId)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);
        _authorization.RequireRestaurant(restaurantId);

        return await _context.Orders
            .AsNoTracking()
            .Include(o => o.Items)
            .Where(o => o.RestaurantId == restaurantId && o.Status == OrderStatus.Open)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// History is limited to finished orders, meaning Paid or Cancelled; open orders never appear
    /// here.
    /// </summary>
    public async Task<IEnumerable<Order>> GetOrderHistoryByRestaurantAsync(Guid restaurantId)
    {
        _authorization.RequirePermission(AppPermission.ReportsAndHistory);
        _authorization.RequireRestaurant(restaurantId);

        return await _context.Orders
            .AsNoTracking()
            .Include(o => o.Items)
            .Where(o => o.RestaurantId == restaurantId
                        && (o.Status == OrderStatus.Paid || o.Status == OrderStatus.Cancelled))
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Validates in a fixed order: permission, null arguments, restaurant access, quantity, an
    /// active restaurant, an existing non-deleted free table when one is given, then an available
    /// product and optional variant. Nothing is written until all of these pass.
    /// </summary>
    public async Task CreateOrderWithFirstItemAsync(Order order, OrderItem item)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(item);

        _authorization.RequireRestaurant(order.RestaurantId);

        // Zero and negative quantities are rejected, so every line starts with at least 1.
        if (item.Quantity <= 0)
            throw new InvalidOperationException("Item quantity must be greater than zero.");

        var restaurantExists = await _context.Restaurants
            .AnyAsync(r => r.Id == order.RestaurantId && r.IsActive);

        if (!restaurantExists)
            throw new InvalidOperationException("Restaurant was not found.");

        Table? table = null;

        // Orders without a table, such as take-away, skip the table checks completely, and
        // TableNumber ends up null.
        if (order.TableId is not null)
        {
            table = await _context.Tables
                .FirstOrDefaultAsync(t => t.Id == order.TableId && t.RestaurantId == order.RestaurantId);

            if (table is null || table.IsDeleted)
                throw new InvalidOperationException("Table was not found for this restaurant.");

            // Only one open order per table is allowed; a paid or cancelled order on the same
            // table does not block a new one.
            var tableAlreadyInUse = await _context.Orders
                .AnyAsync(o => o.RestaurantId == order.RestaurantId
                               && o.TableId == order.TableId
                               && o.Status == OrderStatus.Open);

            if (tableAlreadyInUse)
                throw new InvalidOperationException("This table already has an open order.");
        }

        var product = await _context.Products
            .FirstOrDefaultAsync(p => p.Id == item.ProductId && p.RestaurantId == order.RestaurantId);

        if (product is null)
            throw new InvalidOperationException("Product was not found for this restaurant.");

        if (!product.IsAvailable)
            throw new InvalidOperationException("This product is currently unavailable.");

        // Returns null when no variant was requested, and then the product's own prices are used
        // below.
        var selectedVariant = await ResolvePriceVariantAsync(product, item.ProductPriceVariantId);

        // Restaurant-unique visible sales number (atomic inside OrdersSaveChangesInterceptor).
        order.OrderNumber = 0;
        // The creation time is set here in UTC, so any value passed in by the caller is
        // overwritten; the take-away period query below compares against it.
        order.CreatedAt = DateTime.UtcNow;

        // Take-away orders get a second counter that restarts after each cash closing. The period
        // starts at the latest PeriodEndUtc of this restaurant's closings; with no closings, all
        // take-away orders count. Example: last closing ends at T, and take-away orders created at
        // or after T have a highest number of 7, so this order gets 8; with no such orders the
        // maximum is null and the order gets 1.
        if (order.Type == OrderType.TakeAway)
        {
            var currentCashPeriodStartUtc = await _context.CashClosings
                .Where(c => c.RestaurantId == order.RestaurantId)
                .MaxAsync(c => (DateTime?)c.PeriodEndUtc);

            var query = _context.Orders.Where(o =>
                o.RestaurantId == order.RestaurantId &&
                o.Type == OrderType.TakeAway);

            if (currentCashPeriodStartUtc.HasValue)
            {
                query = query.Where(o => o.CreatedAt >= currentCashPeriodStartUtc.Value);
            }

            var lastCashPeriodOrderNumber = await query
                .MaxAsync(o => (int?)o.CashPeriodOrderNumber);

            var nextCashPeriodOrderNumber = (lastCashPeriodOrderNumber ?? 0) + 1;

            // The limit check makes int.MaxValue - 1 the highest number that can be assigned.
            if (nextCashPeriodOrderNumber == int.MaxValue)
                throw new InvalidOperationException("The maximum take away cash-period order number has been reached.");

            order.CashPeriodOrderNumber = nextCashPeriodOrderNumber;
        }
        // Status and cancellation time are forced to a fresh open state whatever the caller
        // supplied.
        order.CancelledAt = null;
        order.TableNumber = table?.TableNumber;
        order.Status = OrderStatus.Open;

        // The caller's item gives only the product, variant and quantity; every other field is
        // read from the catalog rows loaded above.
        var orderItem = new OrderItem
        {
            ProductId = product.Id,
            ProductPriceVariantId = selectedVariant?.Id,
            VariantLabel = selectedVariant?.Label ?? string.Empty,
            ProductNumber = product.ProductNumber?.ToString() ?? string.Empty,
            ProductName = product.Name,
            Quantity = item.Quantity,
            UnitPrice = selectedVariant is null
                ? GetSellingPrice(product, order.Type)
                : GetSellingPrice(selectedVariant, order.Type),
            TaxRate = product.TaxRate,
            OrderId = order.Id
        };

        order.Items.Add(orderItem);

        await _context.Orders.AddAsync(order);

        // The table is a tracked entity from the query above, so marking it occupied is saved
        // together with the new order in the single SaveChangesAsync below.
        if (table is not null)
            table.IsOccupied = true;

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Adds a product to an existing open order. A line with the same product and the same variant
    /// gets its quantity raised; otherwise a new line is created with current catalog prices.
    /// </summary>
    public async Task AddItemToOrderAsync(Guid orderId, OrderItem item)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        ArgumentNullException.ThrowIfNull(item);

        var order = await _context.Orders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be modified.");

        if (item.Quantity <= 0)
            throw new InvalidOperationException("Item quantity must be greater than zero.");

        var product = await _context.Products
            .FirstOrDefaultAsync(p => p.Id == item.ProductId && p.RestaurantId == order.RestaurantId);

        if (product is null)
            throw new InvalidOperationException("Product was not found for this restaurant.");

        if (!product.IsAvailable)
            throw new InvalidOperationException("This product is currently unavailable.");

        var selectedVariant = await ResolvePriceVariantAsync(product, item.ProductPriceVariantId);

        // Variant ids are compared as nullable values, so two lines without a variant match each
        // other, while the same product with a different size becomes a separate line.
        var existingItem = order.Items.FirstOrDefault(i =>
            i.ProductId == product.Id &&
            i.ProductPriceVariantId == selectedVariant?.Id);

        if (existingItem is not null)
        {
            // Overflow check written so that it cannot itself overflow. Example: existing quantity
            // 5 and added 3 gives 8; with existing int.MaxValue - 2, adding 3 is refused.
            if (item.Quantity > int.MaxValue - existingItem.Quantity)
                throw new InvalidOperationException("The item quantity is too large.");

            existingItem.Quantity += item.Quantity;
        }
        else
        {
            var orderItem = new OrderItem
            {
                ProductId = product.Id,
                ProductPriceVariantId = selectedVariant?.Id,
                VariantLabel = selectedVariant?.Label ?? string.Empty,
                ProductNumber = product.ProductNumber?.ToString() ?? string.Empty,
                ProductName = product.Name,
                Quantity = item.Quantity,
                UnitPrice = selectedVariant is null
                    ? GetSellingPrice(product, order.Type)
                    : GetSellingPrice(selectedVariant, order.Type),
                TaxRate = product.TaxRate,
                OrderId = orderId
            };

            // Added through the OrderItems set with OrderId set, not through order.Items; either
            // way the new row is inserted by SaveChangesAsync.
            await _context.OrderItems.AddAsync(orderItem);
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Raises by one the first line of this product in the order. The product must still belong to
    /// the restaurant and be available, so a product marked unavailable after it was ordered can no
    /// longer be increased.
    /// </summary>
    public async Task IncreaseItemQuantityAsync(Guid orderId, Guid productId)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        var order = await _context.Orders.FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be modified.");

        var orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i => i.OrderId == orderId && i.ProductId == productId);

        if (orderItem is null)
            throw new InvalidOperationException("Order item was not found.");

        var productExists = await _context.Products
            .AnyAsync(p => p.Id == productId && p.RestaurantId == order.RestaurantId && p.IsAvailable);

        if (!productExists)
            throw new InvalidOperationException("This product is currently unavailable.");

        // Stops at int.MaxValue so the increment below cannot wrap to a negative number.
        if (orderItem.Quantity == int.MaxValue)
            throw new InvalidOperationException("The item quantity is too large.");

        orderItem.Quantity++;

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Lowers by one the first line of this product; at quantity 1 the line is removed instead.
    /// Availability is not checked here, so unavailable products can still be reduced.
    /// </summary>
    public async Task DecreaseItemQuantityAsync(Guid orderId, Guid productId)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        var order = await _context.Orders.FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be modified.");

        var orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i => i.OrderId == orderId && i.ProductId == productId);

        if (orderItem is null)
            throw new InvalidOperationException("Order item was not found.");

        if (orderItem.Quantity > 1)
        {
            orderItem.Quantity--;
        }
        else
        {
            // Counts lines, not units. Example: an order with one line of quantity 1 throws, while
            // an order with two lines loses this line.
            var itemCount = await _context.OrderItems
                .CountAsync(i => i.OrderId == orderId);

            if (itemCount <= 1)
            {
                throw new InvalidOperationException(
                    "The last item cannot be removed from an open order. Cancel the order instead.");
            }

            _context.OrderItems.Remove(orderItem);
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Sets a manual unit price on the first line of this product. The price must lie from 0 to
    /// 1,000,000 inclusive, and the range is checked before rounding.
    /// </summary>
    public async Task UpdateItemUnitPriceAsync(Guid orderId, Guid productId, decimal unitPrice)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        if (unitPrice < 0)
            throw new InvalidOperationException("Item price cannot be negative.");

        if (unitPrice > 1_000_000)
            throw new InvalidOperationException("Item price is too large.");

        // Rounding happens before the order is loaded, so the stored price is always the rounded
        // value.
        unitPrice = MoneyRounding.Round(unitPrice);

        var order = await _context.Orders.FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be modified.");

        var orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i => i.OrderId == orderId && i.ProductId == productId);

        if (orderItem is null)
            throw new InvalidOperationException("Order item was not found.");

        orderItem.UnitPrice = unitPrice;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Deletes the first line of this product whatever its quantity, but refuses when it is the
    /// order's only line, because an open order must keep at least one line.
    /// </summary>
    public async Task RemoveItemFromOrderAsync(Guid orderId, Guid productId)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        var order = await _context.Orders.FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be modified.");

        var orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i => i.OrderId == orderId && i.ProductId == productId);

        if (orderItem is null)
            throw new InvalidOperationException("Order item was not found.");

        var itemCount = await _context.OrderItems
            .CountAsync(i => i.OrderId == orderId);

        if (itemCount <= 1)
            throw new InvalidOperationException("The last item cannot be removed from an open order. Cancel the order instead.");

        _context.OrderItems.Remove(orderItem);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Same rules as IncreaseItemQuantityAsync, but the line is found by its own id, which must
    /// also belong to the given order.
    /// </summary>
    public async Task IncreaseOrderItemQuantityAsync(Guid orderId, Guid orderItemId)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        var order = await _context.Orders.FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be modified.");

        var orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i => i.Id == orderItemId && i.OrderId == orderId);

        if (orderItem is null)
            throw new InvalidOperationException("Order item was not found.");

        var productExists = await _context.Products
            .AnyAsync(p => p.Id == orderItem.ProductId && p.RestaurantId == order.RestaurantId && p.IsAvailable);

        if (!productExists)
            throw new InvalidOperationException("This product is currently unavailable.");

        // Stops at int.MaxValue so the increment cannot overflow.
        if (orderItem.Quantity == int.MaxValue)
            throw new InvalidOperationException("The item quantity is too large.");

        orderItem.Quantity++;

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Same as DecreaseItemQuantityAsync, but it targets one exact line by id within the given
    /// order.
    /// </summary>
    public async Task DecreaseOrderItemQuantityAsync(Guid orderId, Guid orderItemId)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        var order = await _context.Orders.FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be modified.");

        var orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i => i.Id == orderItemId && i.OrderId == orderId);

        if (orderItem is null)
            throw new InvalidOperationException("Order item was not found.");

        if (orderItem.Quantity > 1)
        {
            orderItem.Quantity--;
        }
        else
        {
            var itemCount = await _context.OrderItems
                .CountAsync(i => i.OrderId == orderId);

            // The last remaining line of the order cannot be removed; the order has to be
            // cancelled instead.
            if (itemCount <= 1)
            {
                throw new InvalidOperationException(
                    "The last item cannot be removed from an open order. Cancel the order instead.");
            }

            _context.OrderItems.Remove(orderItem);
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Same price range and rounding as UpdateItemUnitPriceAsync, applied to one exact line by id.
    /// </summary>
    public async Task UpdateOrderItemUnitPriceAsync(Guid orderId, Guid orderItemId, decimal unitPrice)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        if (unitPrice < 0)
            throw new InvalidOperationException("Item price cannot be negative.");

        if (unitPrice > 1_000_000)
            throw new InvalidOperationException("Item price is too large.");
        unitPrice = MoneyRounding.Round(unitPrice);

        var order = await _context.Orders.FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be modified.");

        var orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i => i.Id == orderItemId && i.OrderId == orderId);

        if (orderItem is null)
            throw new InvalidOperationException("Order item was not found.");

        orderItem.UnitPrice = unitPrice;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Deletes one exact line by id, with the same rule that the order's last line cannot be
    /// removed.
    /// </summary>
    public async Task RemoveOrderItemAsync(Guid orderId, Guid orderItemId)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        var order = await _context.Orders.FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be modified.");

        var orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i => i.Id == orderItemId && i.OrderId == orderId);

        if (orderItem is null)
            throw new InvalidOperationException("Order item was not found.");

        var itemCount = await _context.OrderItems
            .CountAsync(i => i.OrderId == orderId);

        if (itemCount <= 1)
            throw new InvalidOperationException("The last item cannot be removed from an open order. Cancel the order instead.");

        _context.OrderItems.Remove(orderItem);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// The percentage must be between 0 and 100 inclusive before rounding and is stored on the
    /// order as is; this method does not change any line prices.
    /// </summary>
    public async Task ApplyDiscountAsync(Guid orderId, decimal discountPercentage)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        if (discountPercentage < 0 || discountPercentage > 100)
            throw new InvalidOperationException("Discount percentage must be between 0 and 100.");
        discountPercentage = MoneyRounding.Round(discountPercentage);

        // Detaching any tracked copy of the order and its lines makes the query below read fresh
        // rows from the database. If they stayed tracked, EF Core would return the existing
        // instances with their in-memory values, and pending edits on them could also be saved
        // along with the discount.
        var tracked = _context.ChangeTracker
            .Entries<Order>()
            .FirstOrDefault(entry => entry.Entity.Id == orderId);

        if (tracked is not null)
            tracked.State = EntityState.Detached;

        foreach (var itemEntry in _context.ChangeTracker
            .Entries<OrderItem>()
            .Where(entry => entry.Entity.OrderId == orderId)
            .ToList())
        {
            itemEntry.State = EntityState.Detached;
        }

        var order = await _context.Orders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be modified.");

        order.DiscountPercentage = discountPercentage;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Overwrites an open order's discount, table and full set of lines with the values held in the
    /// snapshot. Prices and quantities come from the snapshot as stored, with no catalog lookup.
    /// </summary>
    public async Task RestoreOpenOrderAsync(Order snapshot)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        ArgumentNullException.ThrowIfNull(snapshot);
        // Both the snapshot's restaurant and the stored order's restaurant are checked, because
        // the snapshot might name a different restaurant than the row loaded by its id.
        _authorization.RequireRestaurant(snapshot.RestaurantId);

        var order = await _context.Orders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == snapshot.Id);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only an open order can be restored.");

        // Restore the order-level values captured before duplicate-product stacking.
        order.DiscountPercentage = snapshot.DiscountPercentage;
        order.TableId = snapshot.TableId;
        order.TableNumber = snapshot.TableNumber;

        // All current lines are deleted and rebuilt with the snapshot's ids, so lines that were
        // stacked or removed since the snapshot come back as they were.
        _context.OrderItems.RemoveRange(order.Items);
        order.Items.Clear();

        foreach (var item in snapshot.Items)
        {
            order.Items.Add(new OrderItem
            {
                Id = item.Id,
                ProductId = item.ProductId,
                ProductPriceVariantId = item.ProductPriceVariantId,
                VariantLabel = item.VariantLabel,
                ProductNumber = item.ProductNumber,
                ProductName = item.ProductName,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                TaxRate = item.TaxRate,
                OrderId = order.Id
            });
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Deletes an open order and its lines outright instead of marking it cancelled. An unknown id
    /// is a silent no-op, unlike CancelOrderAsync, which throws.
    /// </summary>
    public async Task DiscardOpenOrderAsync(Guid orderId)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        var order = await _context.Orders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            return;

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only an open order can be discarded.");

        Table? table = null;
        if (order.TableId is not null)
        {
            // A missing table is tolerated here; then only the order is deleted and no table state
            // changes.
            table = await _context.Tables.FirstOrDefaultAsync(t =>
                t.Id == order.TableId.Value &&
                t.RestaurantId == order.RestaurantId);
        }

        if (order.Items.Count > 0)
            _context.OrderItems.RemoveRange(order.Items);

        _context.Orders.Remove(order);

        if (table is not null)
        {
            // The order being discarded is excluded by id because its removal is not saved yet.
            // The table stays occupied when another open order still uses it.
            var anotherOpenOrderExists = await _context.Orders.AnyAsync(o =>
                o.Id != orderId &&
                o.RestaurantId == order.RestaurantId &&
                o.TableId == table.Id &&
                o.Status == OrderStatus.Open);

            if (!anotherOpenOrderExists)
                table.IsOccupied = false;
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Marks an open order Cancelled with a UTC time and keeps it for history. Unlike discarding,
    /// the order's table must still exist and not be deleted, or cancelling fails.
    /// </summary>
    public async Task CancelOrderAsync(Guid orderId)
    {
        _authorization.RequirePermission(AppPermission.RegisterAccess);

        var order = await _context.Orders.FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            throw new InvalidOperationException("Order was not found.");

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
            throw new InvalidOperationException("Only open orders can be cancelled.");

        Table? table = null;

        if (order.TableId is not null)
        {
            table = await _context.Tables.FirstOrDefaultAsync(t =>
                t.Id == order.TableId &&
                t.RestaurantId == order.RestaurantId);

            if (table is null || table.IsDeleted)
                throw new InvalidOperationException("The order table was not found.");
        }

        order.Status = OrderStatus.Cancelled;
        order.CancelledAt = DateTime.UtcNow;

        if (table is not null)
            await TableMergeReleaseHelper.ReleaseAsync(_context, table.Id, order.RestaurantId);

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// A null variant id means the base product price applies. Otherwise the variant must belong to
    /// this product and be active, or the add is refused.
    /// </summary>
    private async Task<ProductPriceVariant?> ResolvePriceVariantAsync(Product product, Guid? productPriceVariantId)
    {
        if (productPriceVariantId is null)
            return null;

        var variant = await _context.ProductPriceVariants
            .AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == productPriceVariantId.Value && v.ProductId == product.Id && v.IsActive);

        if (variant is null)
            throw new InvalidOperationException("The selected size or unit is not available for this product.");

        return variant;
    }

    /// <summary>
    /// Maps the order type to one of the variant's three price columns; any other order type
    /// throws, so the line is never created with an unknown price.
    /// </summary>
    private static decimal GetSellingPrice(ProductPriceVariant variant, OrderType orderType)
    {
        return orderType switch
        {
            OrderType.Restaurant => variant.RestaurantPrice,
            OrderType.TakeAway => variant.TakeAwayPrice,
            OrderType.Delivery => variant.DeliveryPrice,
            _ => throw new InvalidOperationException("Unsupported order type.")
        };
    }

    /// <summary>
    /// Same mapping as the variant overload, using the product's own price columns when no variant
    /// was selected.
    /// </summary>
    private static decimal GetSellingPrice(Product product, OrderType orderType)
    {
        return orderType switch
        {
            OrderType.Restaurant => product.Price,
            OrderType.TakeAway => product.TakeAwayPrice,
            OrderType.Delivery => product.DeliveryPrice,
            _ => throw new InvalidOperationException("Unsupported order type.")
        };
    }
}
