/*
 * Manages a restaurant's orders through an Entity Framework Core context: reading orders and
 * history rows, opening an order with its first item, editing items, restoring, discarding,
 * cancelling, setting the ready time and applying a discount. Each public operation asks the
 * authorization service for a permission and the restaurant scope, where that is called, before it
 * reads or writes. Write operations load what they need, check that the order is still open,
 * change tracked entities, and finish with one SaveChangesAsync. The two price helpers and the
 * variant resolver are shared by order creation and item adding, so both build item prices the
 * same way. All methods share one context and its change tracker, so SetReadyTimeAsync and
 * ApplyDiscountAsync take care with entities that an earlier call may still be tracking.
 */
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;

using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class OrderService : IOrderService
{
    /// <summary>
    /// Every query and save goes through this one context, so entities loaded by one call stay
    /// tracked for later calls on the same service instance.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Supplies the permission and restaurant-scope checks used before each operation, and the
    /// current user's name stored as the order's creator.
    /// </summary>
    private readonly IAuthorizationService _authorization;

    public OrderService(
        AppDbContext context,
        IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// Returns null for an unknown id before any check runs; for a found order, the restaurant
    /// check runs only after loading, because the restaurant id comes from the row itself.
    /// </summary>
    public async Task<Order?> GetByIdAsync(Guid id)
    {
        Order? order = await _context.Orders
            .AsNoTracking()
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == id);

        if (order is null)
        {
            return null;
        }

        _authorization.RequireRestaurant(order.RestaurantId);
        return order;
    }

    /// <summary>
    /// Loads several orders with their items in one query; ids that match no row are simply absent
    /// from the result.
    /// </summary>
    public async Task<IEnumerable<Order>> GetByIdsAsync(
        IEnumerable<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Duplicates are dropped before the query, so {A, A, B} sends two ids; an empty list
        // returns at once without touching the database.
        List<Guid> orderIds = ids.Distinct().ToList();

        if (orderIds.Count == 0)
        {
            return [];
        }

        List<Order> orders = await _context.Orders
            .AsNoTracking()
            .Include(o => o.Items)
            .Where(o => orderIds.Contains(o.Id))
            .ToListAsync();

        // The restaurant check runs per loaded order, so a single order from another scope stops
        // the whole call before anything is returned.
        foreach (Order order in orders)
        {
            _authorization.RequireRestaurant(order.RestaurantId);
        }

        return orders;
    }

    /// <summary>
    /// Open orders of one restaurant, newest first, with items loaded; the permission check comes
    /// before the restaurant check.
    /// </summary>
    public async Task<IEnumerable<Order>> GetActiveOrdersByRestaurantAsync(
        Guid restaurantId)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);
        _authorization.RequireRestaurant(restaurantId);

        return await _context.Orders
            .AsNoTracking()
            .Include(o => o.Items)
            .Where(o =>
                o.RestaurantId == restaurantId &&
                o.Status == OrderStatus.Open)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Builds one flat history row per paid or cancelled order created in the half-open range
    /// [fromUtc, toUtc), joining payments, table numbers and delivery customers from separate
    /// queries in memory.
    /// </summary>
    public async Task<IReadOnlyList<OrderHistoryRow>> GetHistoryRowsAsync(
        Guid restaurantId,
        DateTime fromUtc,
        DateTime toUtc)
    {
        _authorization.RequirePermission(AppPermission.ViewOrderHistory);
        _authorization.RequireRestaurant(restaurantId);

        // The upper bound is exclusive, so a range from midnight to the next midnight takes each
        // order of that day once, and adjacent ranges never share an order.
        List<Order> orders = await _context.Orders
            .AsNoTracking()
            .Include(o => o.Items)
            .Where(o =>
                o.RestaurantId == restaurantId &&
                (o.Status == OrderStatus.Paid ||
                    o.Status == OrderStatus.Cancelled) &&
                o.CreatedAt >= fromUtc &&
                o.CreatedAt < toUtc)
            .ToListAsync();

        List<Guid> ids = orders.Select(o => o.Id).ToList();

        // A lookup returns an empty sequence for an order with no payments, so the later sums give
        // 0 instead of failing.
        ILookup<Guid, Payment> payments = (await _context.Payments
            .AsNoTracking()
            .Where(p => ids.Contains(p.OrderId))
            .ToListAsync())
            .ToLookup(p => p.OrderId);

        // All tables of the restaurant are loaded as id to number, used only when the order itself
        // did not store a table number.
        var tableNumbers = await _context.Tables
            .AsNoTracking()
            .Where(t => t.RestaurantId == restaurantId)
            .ToDictionaryAsync(t => t.Id, t => t.TableNumber);

        // Grouping by order id keeps the first delivery record's customer name for each order, so
        // several delivery rows for one order cannot cause a duplicate-key error in ToDictionary.
        var customers = (await _context.DeliveryOrders
            .AsNoTracking()
            .Where(d => ids.Contains(d.OrderId))
            .Select(d => new { d.OrderId, d.CustomerFullName })
            .ToListAsync())
            .GroupBy(d => d.OrderId)
            .ToDictionary(g => g.Key, g => g.First().CustomerFullName);

        // Sorting happens in memory after all joins, newest order first.
        return orders
            .OrderByDescending(o => o.CreatedAt)
            .Select(o =>
            {
                var orderPayments = payments[o.Id].ToList();
                // The fallback creator name is taken from the most recent payment by PaidAt whose
                // recorder name is not blank; for payments named "", "Ana" (older) and "Ben"
                // (newer) it yields "Ben".
                string? paymentRecorder = orderPayments
                    .OrderByDescending(p => p.PaidAt)
                    .Select(p => p.CreatedByName)
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));

                // The cash-period number wins over the restaurant-wide order number when set; the
                // table number comes from the order, else from the table lookup, else null; tips
                // and cash and card amounts are summed per payment method; quantity is the sum
                // over all items.
                return new OrderHistoryRow(
                    o.Id,
                    o.CashPeriodOrderNumber ?? o.OrderNumber,
                    o.CreatedAt,
                    o.Type,
                    o.Status,
                    o.TableNumber ??
                        (o.TableId.HasValue &&
                         tableNumbers.TryGetValue(o.TableId.Value, out int n)
                            ? n
                            : null),
                    customers.TryGetValue(o.Id, out string? customer)
                        ? customer
                        : null,
                    o.CreatedByName ?? paymentRecorder,
                    o.TotalAmount,
                    orderPayments.Sum(p => p.TipAmount),
                    orderPayments
                        .Where(p => p.Method == PaymentMethod.Cash)
                        .Sum(p => p.Amount),
                    orderPayments
                        .Where(p => p.Method == PaymentMethod.Card)
                        .Sum(p => p.Amount),
                    o.Items.Sum(i => i.Quantity));
            })
            .ToList();
    }

    /// <summary>
    /// Like GetHistoryRowsAsync but without a date range, returning the full entities instead of
    /// rows.
    /// </summary>
    public async Task<IEnumerable<Order>> GetOrderHistoryByRestaurantAsync(
        Guid restaurantId)
    {
        _authorization.RequirePermission(AppPermission.ViewOrderHistory);
        _authorization.RequireRestaurant(restaurantId);

        return await _context.Orders
            .AsNoTracking()
            .Include(o => o.Items)
            .Where(o =>
                o.RestaurantId == restaurantId &&
                (o.Status == OrderStatus.Paid ||
                    o.Status == OrderStatus.Cancelled))
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Opens a new order with its first item. Checks run in order: permission, null arguments,
    /// restaurant scope, quantity, active restaurant, table, product and variant; only then are
    /// numbers, timestamps and the item set, all saved in one SaveChangesAsync.
    /// </summary>
    public async Task CreateOrderWithFirstItemAsync(Order order, OrderItem item)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(item);
        _authorization.RequireRestaurant(order.RestaurantId);

        // Zero or negative quantities are rejected before any database query.
        if (item.Quantity <= 0)
        {
            throw new InvalidOperationException(
                "Item quantity must be greater than zero.");
        }

        bool restaurantExists = await _context.Restaurants.AnyAsync(r =>
            r.Id == order.RestaurantId && r.IsActive);

        if (!restaurantExists)
        {
            throw new InvalidOperationException(
                "Restaurant was not found.");
        }

        Table? openingTable = null;

        if (order.TableId.HasValue)
        {
            openingTable = await _context.Tables.FirstOrDefaultAsync(t =>
                t.Id == order.TableId.Value &&
                t.RestaurantId == order.RestaurantId);

            // Fails both when no table matched (null is not equal to false) and when the table is
            // soft-deleted; only an existing, not deleted table passes.
            if (openingTable?.IsDeleted != false)
            {
                throw new InvalidOperationException(
                    "Table was not found for this restaurant.");
            }

            // A table may carry only one open order at a time; the check runs against stored
            // orders, so the new order is not counted.
            bool tableAlreadyHasOpenOrder = await _context.Orders.AnyAsync(o =>
                o.RestaurantId == order.RestaurantId &&
                o.TableId == order.TableId.Value &&
                o.Status == OrderStatus.Open);

            if (tableAlreadyHasOpenOrder)
            {
                throw new InvalidOperationException(
                    "This table already has an open order.");
            }
        }

        Product? product = await _context.Products.FirstOrDefaultAsync(p =>
            p.Id == item.ProductId &&
            p.RestaurantId == order.RestaurantId);

        if (product is null)
        {
            throw new InvalidOperationException(
                "Product was not found for this restaurant.");
        }

        if (!product.IsAvailable)
        {
            throw new InvalidOperationException(
                "This product is currently unavailable.");
        }

        // Returns null when no variant was chosen, which makes the item fall back to the product's
        // own prices below.
        ProductPriceVariant? selectedVariant =
            await ResolvePriceVariantAsync(
                product,
                item.ProductPriceVariantId);

        // The nullable cast makes MaxAsync return null instead of throwing when the restaurant has
        // no orders yet, so the first order gets number 0 + 1 = 1.
        int currentMax = await _context.Orders
            .Where(o => o.RestaurantId == order.RestaurantId)
            .MaxAsync(o => (int?)o.OrderNumber) ?? 0;

        // Guards the increment below from overflowing int.
        if (currentMax == int.MaxValue)
        {
            throw new InvalidOperationException(
                "The maximum order number has been reached.");
        }

        order.OrderNumber = currentMax + 1;
        order.CreatedAt = DateTime.UtcNow;
        // Take-away orders also get a number that restarts after each cash closing.
        if (order.Type == OrderType.TakeAway)
        {
            // The latest closing period end marks where the current cash period began; null means
            // the restaurant has never closed, so every earlier take-away order counts.
            DateTime? currentCashPeriodStartUtc = await _context
                .CashClosings
                .Where(c => c.RestaurantId == order.RestaurantId)
                .MaxAsync(c => (DateTime?)c.PeriodEndUtc);

            // With take-away numbers 1 to 7 created after the last closing end, the next order
            // gets 8; right after a new closing no order qualifies, so the count restarts at 1.
            int currentCashOrderMax = await _context
                .Orders
                .Where(o =>
                    o.RestaurantId == order.RestaurantId &&
                    o.Type == OrderType.TakeAway &&
                    o.CashPeriodOrderNumber.HasValue &&
                    (!currentCashPeriodStartUtc.HasValue ||
                     o.CreatedAt >= currentCashPeriodStartUtc.Value))
                .MaxAsync(o => (int?)o.CashPeriodOrderNumber) ?? 0;

            if (currentCashOrderMax == int.MaxValue)
            {
                throw new InvalidOperationException(
                    "The maximum take away cash-period order number has been reached.");
            }
            order.CashPeriodOrderNumber = currentCashOrderMax + 1;
        }
        // Status, cancel time and table number are set here whatever the caller passed, so a
        // reused object cannot open as cancelled or with a stale table number.
        order.CancelledAt = null;
        order.TableNumber = openingTable?.TableNumber;
        order.Status = OrderStatus.Open;

        // The add-on text and extra price come from this call and are added to the item's price
        // and stored with the item.
        AddOnSelection addOns = await AddOnService.ResolveAsync(
            _context, product.Id, item.AddOnOptionIds);

        // The item is rebuilt from the stored product and variant, so the caller's item supplies
        // only product, variant, add-on ids and quantity. Example: a take-away order of a variant
        // priced 4.50 with add-ons adding 0.50 gives UnitPrice 5.00.
        var firstItem = new OrderItem
        {
            ProductId = product.Id,
            ProductPriceVariantId = selectedVariant?.Id,
            VariantLabel = selectedVariant?.Label ?? string.Empty,
            AddOns = addOns.Text,
            ProductNumber = product.ProductNumber?.ToString()
                ?? string.Empty,
            ProductName = product.Name,
            Quantity = item.Quantity,
            UnitPrice = (selectedVariant is null
                ? GetSellingPrice(product, order.Type)
                : GetSellingPrice(selectedVariant, order.Type))
                + addOns.ExtraPrice,
            TaxRate = product.TaxRate,
            OrderId = order.Id
        };

        // OrderId takes order.Id as the caller set it, since the item is created before the order
        // is added to the context.
        order.Items.Add(firstItem);
        // A creator name already set by the caller is kept; the current user's name fills it only
        // when it is null.
        order.CreatedByName ??= _authorization.CurrentUserName;
        await _context.Orders.AddAsync(order);

        // Marking the table occupied before the single SaveChangesAsync writes the order, its item
        // and the table change together.
        if (openingTable is not null)
        {
            openingTable.IsOccupied = true;
        }

        await _context.SaveChangesAsync();
    }
    /// <summary>
    /// Adds an item to an open order, merging it into an existing line when product, variant and
    /// add-on text all match; otherwise it inserts a new line.
    /// </summary>
    public async Task AddItemToOrderAsync(Guid orderId, OrderItem item)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);
        ArgumentNullException.ThrowIfNull(item);
        Order? order = await _context.Orders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        // The scope check follows the load because the restaurant id is read from the order.
        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be modified.");
        }

        if (item.Quantity <= 0)
        {
            throw new InvalidOperationException(
                "Item quantity must be greater than zero.");
        }

        // The product must belong to the order's restaurant, not just exist.
        Product? product = await _context.Products.FirstOrDefaultAsync(p =>
            p.Id == item.ProductId &&
            p.RestaurantId == order.RestaurantId);

        if (product is null)
        {
            throw new InvalidOperationException(
                "Product was not found for this restaurant.");
        }

        if (!product.IsAvailable)
        {
            throw new InvalidOperationException(
                "This product is currently unavailable.");
        }

        ProductPriceVariant? selectedVariant =
            await ResolvePriceVariantAsync(
                product,
                item.ProductPriceVariantId);

        AddOnSelection addOns = await AddOnService.ResolveAsync(
            _context, product.Id, item.AddOnOptionIds);

        // Lines merge only when all three keys match; a null variant matches only another line
        // with no variant, and add-ons are compared by their resolved text.
        OrderItem? existingItem = order.Items.FirstOrDefault(i =>
            i.ProductId == product.Id &&
            i.ProductPriceVariantId == selectedVariant?.Id &&
            i.AddOns == addOns.Text);

        if (existingItem is not null)
        {
            // Checks the sum without overflowing: with an existing quantity of 2, any added
            // quantity above int.MaxValue - 2 is rejected.
            if (item.Quantity > int.MaxValue - existingItem.Quantity)
            {
                throw new InvalidOperationException(
                    "The item quantity is too large.");
            }

            // Merging keeps the existing line's unit price, even if the current product price is
            // now different.
            existingItem.Quantity += item.Quantity;
        }
        else
        {
            var newItem = new OrderItem
            {
                ProductId = product.Id,
                ProductPriceVariantId = selectedVariant?.Id,
                VariantLabel = selectedVariant?.Label ?? string.Empty,
                AddOns = addOns.Text,
                ProductNumber = product.ProductNumber?.ToString()
                    ?? string.Empty,
                ProductName = product.Name,
                Quantity = item.Quantity,
                UnitPrice = (selectedVariant is null
                    ? GetSellingPrice(product, order.Type)
                    : GetSellingPrice(selectedVariant, order.Type))
                    + addOns.ExtraPrice,
                TaxRate = product.TaxRate,
                OrderId = orderId
            };

            // The new line goes through the OrderItems set with its OrderId rather than into
            // order.Items; the save persists it either way.
            await _context.OrderItems.AddAsync(newItem);
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Adds one unit to the line found by order and product id; the methods taking an order item id
    /// address one specific line instead.
    /// </summary>
    public async Task IncreaseItemQuantityAsync(
        Guid orderId,
        Guid productId)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        Order? order = await _context.Orders.FirstOrDefaultAsync(o =>
            o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be modified.");
        }

        OrderItem? orderItem = await _context.OrderItems.FirstOrDefaultAsync(i =>
            i.OrderId == orderId &&
            i.ProductId == productId);

        if (orderItem is null)
        {
            throw new InvalidOperationException(
                "Order item was not found.");
        }

        // The product must still be available in the order's restaurant, so a unit cannot be added
        // to a product taken off sale after it was ordered.
        bool productIsAvailable = await _context.Products.AnyAsync(p =>
            p.Id == productId &&
            p.RestaurantId == order.RestaurantId &&
            p.IsAvailable);

        if (!productIsAvailable)
        {
            throw new InvalidOperationException(
                "This product is currently unavailable.");
        }

        if (orderItem.Quantity == int.MaxValue)
        {
            throw new InvalidOperationException(
                "The item quantity is too large.");
        }

        orderItem.Quantity++;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Lowers a line by one, or removes it when it is at 1. Example: quantity 3 becomes 2; quantity
    /// 1 is removed only if the order has another line, else the call fails.
    /// </summary>
    public async Task DecreaseItemQuantityAsync(
        Guid orderId,
        Guid productId)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        Order? order = await _context.Orders
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be modified.");
        }

        OrderItem? orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i =>
                i.OrderId == orderId &&
                i.ProductId == productId);

        if (orderItem is null)
        {
            throw new InvalidOperationException(
                "Order item was not found.");
        }

        if (orderItem.Quantity > 1)
        {
            orderItem.Quantity--;
        }
        else
        {
            // The count is read from the database, so it includes this line; a count of 1 means
            // this is the only line, and an open order must keep at least one item.
            int itemCount = await _context.OrderItems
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
    /// Sets a manual unit price on the line found by order and product id, accepting 0 up to
    /// 1,000,000 inclusive.
    /// </summary>
    public async Task UpdateItemUnitPriceAsync(
        Guid orderId,
        Guid productId,
        decimal unitPrice)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        if (unitPrice < 0)
        {
            throw new InvalidOperationException(
                "Item price cannot be negative.");
        }

        if (unitPrice > 1000000m)
        {
            throw new InvalidOperationException(
                "Item price is too large.");
        }

        // Rounding happens after the range checks, so the checks apply to the unrounded input.
        unitPrice = MoneyRounding.Round(unitPrice);

        Order? order = await _context.Orders
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be modified.");
        }

        OrderItem? orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i =>
                i.OrderId == orderId &&
                i.ProductId == productId);

        if (orderItem is null)
        {
            throw new InvalidOperationException(
                "Order item was not found.");
        }

        orderItem.UnitPrice = unitPrice;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Removes the line found by order and product id unless it is the order's only line.
    /// </summary>
    public async Task RemoveItemFromOrderAsync(
        Guid orderId,
        Guid productId)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        Order? order = await _context.Orders.FirstOrDefaultAsync(o =>
            o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be modified.");
        }

        OrderItem? orderItem = await _context.OrderItems.FirstOrDefaultAsync(i =>
            i.OrderId == orderId &&
            i.ProductId == productId);

        if (orderItem is null)
        {
            throw new InvalidOperationException(
                "Order item was not found.");
        }

        int itemCount = await _context.OrderItems
            .CountAsync(i => i.OrderId == orderId);

        if (itemCount <= 1)
        {
            throw new InvalidOperationException(
                "The last item cannot be removed from an open order. Cancel the order instead.");
        }

        _context.OrderItems.Remove(orderItem);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Same as IncreaseItemQuantityAsync but finds the line by its own id, still required to belong
    /// to the given order.
    /// </summary>
    public async Task IncreaseOrderItemQuantityAsync(
        Guid orderId,
        Guid orderItemId)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        Order? order = await _context.Orders.FirstOrDefaultAsync(o =>
            o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be modified.");
        }

        OrderItem? orderItem = await _context.OrderItems.FirstOrDefaultAsync(i =>
            i.Id == orderItemId &&
            i.OrderId == orderId);

        if (orderItem is null)
        {
            throw new InvalidOperationException(
                "Order item was not found.");
        }

        // Availability is checked against the product stored on the line, within the order's
        // restaurant.
        bool productIsAvailable = await _context.Products.AnyAsync(p =>
            p.Id == orderItem.ProductId &&
            p.RestaurantId == order.RestaurantId &&
            p.IsAvailable);

        if (!productIsAvailable)
        {
            throw new InvalidOperationException(
                "This product is currently unavailable.");
        }

        if (orderItem.Quantity == int.MaxValue)
        {
            throw new InvalidOperationException(
                "The item quantity is too large.");
        }

        orderItem.Quantity++;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Same rules as DecreaseItemQuantityAsync for a line found by its own id: above 1 it
    /// decrements, at 1 it removes the line unless it is the only one.
    /// </summary>
    public async Task DecreaseOrderItemQuantityAsync(
        Guid orderId,
        Guid orderItemId)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        Order? order = await _context.Orders
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be modified.");
        }

        OrderItem? orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i =>
                i.Id == orderItemId &&
                i.OrderId == orderId);

        if (orderItem is null)
        {
            throw new InvalidOperationException(
                "Order item was not found.");
        }

        if (orderItem.Quantity > 1)
        {
            orderItem.Quantity--;
        }
        else
        {
            int itemCount = await _context.OrderItems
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
    /// Same range checks and rounding as UpdateItemUnitPriceAsync for a line found by its own id.
    /// </summary>
    public async Task UpdateOrderItemUnitPriceAsync(
        Guid orderId,
        Guid orderItemId,
        decimal unitPrice)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        if (unitPrice < 0)
        {
            throw new InvalidOperationException(
                "Item price cannot be negative.");
        }

        if (unitPrice > 1000000m)
        {
            throw new InvalidOperationException(
                "Item price is too large.");
        }

        unitPrice = MoneyRounding.Round(unitPrice);

        Order? order = await _context.Orders
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be modified.");
        }

        OrderItem? orderItem = await _context.OrderItems
            .FirstOrDefaultAsync(i =>
                i.Id == orderItemId &&
                i.OrderId == orderId);

        if (orderItem is null)
        {
            throw new InvalidOperationException(
                "Order item was not found.");
        }

        orderItem.UnitPrice = unitPrice;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Removes a single line by its id, refusing when it is the order's only line.
    /// </summary>
    public async Task RemoveOrderItemAsync(
        Guid orderId,
        Guid orderItemId)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        Order? order = await _context.Orders.FirstOrDefaultAsync(o =>
            o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be modified.");
        }

        OrderItem? orderItem = await _context.OrderItems.FirstOrDefaultAsync(i =>
            i.Id == orderItemId &&
            i.OrderId == orderId);

        if (orderItem is null)
        {
            throw new InvalidOperationException(
                "Order item was not found.");
        }

        int itemCount = await _context.OrderItems
            .CountAsync(i => i.OrderId == orderId);

        if (itemCount <= 1)
        {
            throw new InvalidOperationException(
                "The last item cannot be removed from an open order. Cancel the order instead.");
        }

        _context.OrderItems.Remove(orderItem);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Puts an open order back to the state in a snapshot: discount, table id, table number and the
    /// full item list are replaced, while status and the other order fields stay as stored.
    /// </summary>
    public async Task RestoreOpenOrderAsync(Order snapshot)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);
        ArgumentNullException.ThrowIfNull(snapshot);
        // Checked once for the restaurant claimed by the snapshot and again below for the
        // restaurant of the stored row, so both must be in scope.
        _authorization.RequireRestaurant(snapshot.RestaurantId);

        Order? order = await _context.Orders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == snapshot.Id);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only an open order can be restored.");
        }

        order.DiscountPercentage = snapshot.DiscountPercentage;
        order.TableId = snapshot.TableId;
        order.TableNumber = snapshot.TableNumber;

        // All current lines are marked deleted and the navigation is cleared before the snapshot
        // lines are added as new entities.
        _context.OrderItems.RemoveRange(order.Items);
        order.Items.Clear();

        foreach (OrderItem item in snapshot.Items)
        {
            // Copies keep the snapshot's item ids, but OrderId is set to the loaded order so no
            // line can be attached elsewhere.
            order.Items.Add(new OrderItem
            {
                Id = item.Id,
                ProductId = item.ProductId,
                ProductPriceVariantId = item.ProductPriceVariantId,
                VariantLabel = item.VariantLabel,
                AddOns = item.AddOns,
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
    /// Deletes an open order and its items outright, unlike CancelOrderAsync, which keeps the order
    /// as cancelled so it still shows in history.
    /// </summary>
    public async Task DiscardOpenOrderAsync(Guid orderId)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        Order? order = await _context.Orders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
        {
            // Already gone - treat as discarded.
            return;
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        // A missing order returns quietly, but a paid or cancelled one throws, so stored history
        // is never deleted here.
        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only an open order can be discarded.");
        }

        Table? table = null;

        // The table is looked up only to update its occupied flag; a missing table does not stop
        // the discard.
        if (order.TableId.HasValue)
        {
            table = await _context.Tables.FirstOrDefaultAsync(t =>
                t.Id == order.TableId.Value &&
                t.RestaurantId == order.RestaurantId);
        }

        if (order.Items.Count > 0)
        {
            _context.OrderItems.RemoveRange(order.Items);
        }

        _context.Orders.Remove(order);

        if (table is not null)
        {
            // The query reads the database, where this order still exists until the save, so it is
            // excluded by id; the flag is cleared only when no other open order uses the table.
            bool stillOccupied = await _context.Orders.AnyAsync(o =>
                o.Id != orderId &&
                o.RestaurantId == order.RestaurantId &&
                o.TableId == table.Id &&
                o.Status == OrderStatus.Open);

            if (!stillOccupied)
            {
                table.IsOccupied = false;
            }
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Marks an open order cancelled with the current UTC time and releases its table; the row
    /// stays and counts in history queries.
    /// </summary>
    public async Task CancelOrderAsync(Guid orderId)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        Order? order = await _context.Orders.FirstOrDefaultAsync(o =>
            o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be cancelled.");
        }

        Table? table = null;

        if (order.TableId.HasValue)
        {
            table = await _context.Tables.FirstOrDefaultAsync(t =>
                t.Id == order.TableId.Value &&
                t.RestaurantId == order.RestaurantId);

            // Unlike discarding, cancelling fails when the order's table is missing or
            // soft-deleted.
            if (table is null || table.IsDeleted)
            {
                throw new InvalidOperationException(
                    "The order table was not found.");
            }
        }

        order.Status = OrderStatus.Cancelled;
        order.CancelledAt = DateTime.UtcNow;

        if (table is not null)
        {
            // Runs before the final save, so pending changes it makes through the shared context
            // are written together with the status change.
            await TableMergeReleaseHelper.ReleaseAsync(
                _context,
                table.Id,
                order.RestaurantId);
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Returns null when no variant id was given; otherwise the variant must belong to the product
    /// and be active, or the call throws.
    /// </summary>
    private async Task<ProductPriceVariant?> ResolvePriceVariantAsync(
        Product product,
        Guid? productPriceVariantId)
    {
        if (productPriceVariantId is null)
        {
            return null;
        }

        ProductPriceVariant? variant =
            await _context.ProductPriceVariants.AsNoTracking().FirstOrDefaultAsync(v =>
                v.Id == productPriceVariantId.Value &&
                v.ProductId == product.Id &&
                v.IsActive);

        if (variant is null)
        {
            throw new InvalidOperationException(
                "The selected size or unit is not available for this product.");
        }

        return variant;
    }

    /// <summary>
    /// Picks the variant's price for the order type; any other enum value throws rather than
    /// pricing the item at zero.
    /// </summary>
    private static decimal GetSellingPrice(
        ProductPriceVariant variant,
        OrderType orderType)
    {
        return orderType switch
        {
            OrderType.Restaurant => variant.RestaurantPrice,
            OrderType.TakeAway => variant.TakeAwayPrice,
            OrderType.Delivery => variant.DeliveryPrice,
            _ => throw new InvalidOperationException(
                "Unsupported order type.")
        };
    }

    /// <summary>
    /// Product-level counterpart of the variant price lookup, used when no variant was selected.
    /// </summary>
    private static decimal GetSellingPrice(
        Product product,
        OrderType orderType)
    {
        return orderType switch
        {
            OrderType.Restaurant => product.Price,
            OrderType.TakeAway => product.TakeAwayPrice,
            OrderType.Delivery => product.DeliveryPrice,
            _ => throw new InvalidOperationException(
                "Unsupported order type.")
        };
    }

    /// <summary>
    /// Sets ready time and pre-order flag with a direct database update that touches only these two
    /// columns, and only for an open order.
    /// </summary>
    public async Task SetReadyTimeAsync(
        Guid orderId,
        DateTime? readyAtUtc,
        bool isPreOrder)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        // SpecifyKind only relabels the value as UTC; the clock time itself is not converted.
        DateTime? readyAt = readyAtUtc.HasValue
            ? DateTime.SpecifyKind(readyAtUtc.Value, DateTimeKind.Utc)
            : null;

        // A pre-order needs a ready time, so passing true with a null time stores false.
        bool preOrder = isPreOrder && readyAt.HasValue;

        // Reads only the restaurant id; when the order does not exist the check is skipped and the
        // update below matches no row.
        Guid? orderRestaurantId = await _context.Orders
            .AsNoTracking()
            .Where(o => o.Id == orderId)
            .Select(o => (Guid?)o.RestaurantId)
            .FirstOrDefaultAsync();

        // A non-open order passes this check but is left unchanged, since the update filters on
        // the open status and then reports 0 rows.
        if (orderRestaurantId.HasValue)
        {
            _authorization.RequireRestaurant(orderRestaurantId.Value);
        }

        // Update the DB directly for an open order so this cannot clobber a
        // concurrently-applied cart update.
        int updated = await _context.Orders
            .Where(o => o.Id == orderId && o.Status == OrderStatus.Open)
            .ExecuteUpdateAsync(set => set
                .SetProperty(o => o.ReadyAt, readyAt)
                .SetProperty(o => o.IsPreOrder, preOrder));

        // Reflect the change in the tracked instance, if any.
        Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<Order>? entry =
            _context.ChangeTracker.Entries<Order>()
                .FirstOrDefault(e => e.Entity.Id == orderId);

        // ExecuteUpdateAsync writes straight to the database and bypasses the change tracker, so a
        // tracked copy would keep the old ready time. Its original values are updated too, so the
        // next SaveChanges does not write these properties again.
        if (entry is not null && updated > 0)
        {
            // Current and original values match and the properties are unmarked, so the tracked
            // entity shows the new values without appearing changed.
            entry.Property(o => o.ReadyAt).OriginalValue = readyAt;
            entry.Property(o => o.ReadyAt).CurrentValue = readyAt;
            entry.Property(o => o.ReadyAt).IsModified = false;
            entry.Property(o => o.IsPreOrder).OriginalValue = preOrder;
            entry.Property(o => o.IsPreOrder).CurrentValue = preOrder;
            entry.Property(o => o.IsPreOrder).IsModified = false;
        }
    }
    /// <summary>
    /// Sets an order-level discount percentage, accepted from 0 to 100 inclusive before rounding,
    /// on an open order.
    /// </summary>
    public async Task ApplyDiscountAsync(
        Guid orderId,
        decimal discountPercentage)
    {
        _authorization.RequirePermission(AppPermission.OperateOrders);

        if (discountPercentage < 0 || discountPercentage > 100)
        {
            throw new InvalidOperationException(
                "Discount percentage must be between 0 and 100.");
        }

        // Rounding after the range check keeps the stored value inside 0 to 100, since values at
        // the bounds round to themselves.
        discountPercentage = MoneyRounding.Round(discountPercentage);

        // Detach any tracked instance of this order and its items so a
        // possibly stale tracked snapshot is not committed with the discount.
        Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<Order>? tracked =
            _context.ChangeTracker.Entries<Order>()
                .FirstOrDefault(e => e.Entity.Id == orderId);

        if (tracked is not null)
        {
            tracked.State = EntityState.Detached;
        }

        // Items are detached too, since the Include below would otherwise reuse tracked item
        // instances; ToList copies the entries before their states change.
        foreach (var item in _context.ChangeTracker.Entries<OrderItem>()
            .Where(e => e.Entity.OrderId == orderId)
            .ToList())
        {
            item.State = EntityState.Detached;
        }

        // With nothing tracked for this order, the query builds fresh instances from the database
        // instead of returning the old tracked ones.
        Order? order = await _context.Orders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        _authorization.RequireRestaurant(order.RestaurantId);

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException(
                "Only open orders can be modified.");
        }

        // Only the discount changes on the reloaded order, so the save writes that one column.
        order.DiscountPercentage = discountPercentage;
        await _context.SaveChangesAsync();
    }
}
