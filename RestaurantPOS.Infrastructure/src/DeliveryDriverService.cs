/*
 * Manages a restaurant's delivery drivers and reconciles the cash they bring back. Every public
 * method first checks the sales-overview permission and the restaurant scope through Authorize.
 * The day, settle and collect methods also require the take-delivery permission. GetDayAsync
 * builds each driver's rows for one local day from delivery orders, orders and payments.
 * SettleAsync and CollectAsync both rebuild that same day view, record a DriverSettlement, and
 * stamp the cash deliveries as collected. Drivers are never removed from the database; deleting
 * one only sets flags on it.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using Microsoft.EntityFrameworkCore;

namespace RestaurantPOS.Infrastructure;

public class DeliveryDriverService : IDeliveryDriverService
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Provides the permission checks and the CurrentUserName that is written onto settlements and
    /// collection stamps.
    /// </summary>
    private readonly RestaurantPOS.Application.IAuthorizationService _authorization;

    public DeliveryDriverService(AppDbContext context, RestaurantPOS.Application.IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    public async Task<IEnumerable<DeliveryDriver>> GetAllAsync(Guid restaurantId, bool includeDeleted = false)
    {
        Authorize(restaurantId);

        // Sorting by IsActive descending puts active drivers before inactive ones, and each group
        // is sorted by name.
        return await _context.DeliveryDrivers
            .AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && (includeDeleted || !x.IsDeleted))
            .OrderByDescending(x => x.IsActive)
            .ThenBy(x => x.Name)
            .ToListAsync();
    }

    public async Task<IEnumerable<DeliveryDriver>> GetActiveAsync(Guid restaurantId)
    {
        Authorize(restaurantId);

        return await _context.DeliveryDrivers
            .AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && x.IsActive && !x.IsDeleted)
            .OrderBy(x => x.Name)
            .ToListAsync();
    }

    public async Task<DeliveryDriver?> GetByIdAsync(Guid restaurantId, Guid driverId)
    {
        Authorize(restaurantId);

        // This lookup does not filter out soft-deleted drivers, so a deleted driver is still
        // returned by id.
        return await _context.DeliveryDrivers
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == driverId && x.RestaurantId == restaurantId);
    }

    public async Task<DeliveryDriver> SaveAsync(DeliveryDriver driver)
    {
        ArgumentNullException.ThrowIfNull(driver);
        Authorize(driver.RestaurantId);

        // The name is trimmed before the check, so a name of only spaces becomes empty and is
        // rejected.
        driver.Name = driver.Name.Trim();
        if (string.IsNullOrWhiteSpace(driver.Name))
        {
            throw new InvalidOperationException("Driver name is required.");
        }

        // This is an upsert keyed on both Id and RestaurantId. When a match is found, only Name
        // and IsActive are copied onto the tracked entity. Otherwise the incoming object is
        // inserted as a new driver.
        var existing = await _context.DeliveryDrivers
            .FirstOrDefaultAsync(x => x.Id == driver.Id && x.RestaurantId == driver.RestaurantId);

        if (existing is not null)
        {
            if (existing.IsDeleted)
            {
                throw new InvalidOperationException("Deleted drivers cannot be edited.");
            }

            existing.Name = driver.Name;
            existing.IsActive = driver.IsActive;
            await _context.SaveChangesAsync();
            return existing;
        }

        driver.CreatedAtUtc = DateTime.UtcNow;
        _context.DeliveryDrivers.Add(driver);
        await _context.SaveChangesAsync();
        return driver;
    }

    public async Task SetActiveAsync(Guid restaurantId, Guid driverId, bool isActive)
    {
        Authorize(restaurantId);

        var driver = await _context.DeliveryDrivers
            .FirstOrDefaultAsync(x => x.Id == driverId && x.RestaurantId == restaurantId);

        // A soft-deleted driver is reported as not found, so it cannot be reactivated through this
        // method.
        if (driver is null || driver.IsDeleted)
        {
            throw new InvalidOperationException("Delivery driver was not found.");
        }

        driver.IsActive = isActive;
        await _context.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid restaurantId, Guid driverId)
    {
        Authorize(restaurantId);

        var driver = await _context.DeliveryDrivers
            .FirstOrDefaultAsync(x => x.Id == driverId && x.RestaurantId == restaurantId);

        if (driver is null)
        {
            throw new InvalidOperationException("Delivery driver was not found.");
        }

        // Clearing IsActive as well keeps the deleted driver out of GetActiveAsync. It also stops
        // GetDayAsync from listing the driver unless they have rows or settlements on that day.
        driver.IsDeleted = true;
        driver.IsActive = false;
        await _context.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<DriverDay>> GetDayAsync(Guid restaurantId, DateOnly day)
    {
        Authorize(restaurantId);
        RestaurantPOS.Application.AuthorizationExtensions.RequirePermission(_authorization, AppPermission.TakeDelivery);

        // The day boundaries are taken in the server's local zone and then converted to UTC. In a
        // zone at UTC+2, for example, the window runs from 22:00 UTC on the previous day up to,
        // but not including, 22:00 UTC on the day itself.
        var fromUtc = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        var toUtc = day.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        var isToday = day == DateOnly.FromDateTime(DateTime.Now);

        // The database filter is only coarse. Delivered orders have no upper bound here, and open
        // OutForDelivery orders are included only when the requested day is today. The exact time
        // window is applied in memory further down.
        var dispatchedDeliveries = await _context.DeliveryOrders.AsNoTracking()
            .Where(d => d.RestaurantId == restaurantId
                        && d.DriverId != null
                        && (d.Status == DeliveryStatus.Delivered && d.UpdatedAtUtc >= fromUtc
                            || isToday && d.Status == DeliveryStatus.OutForDelivery))
            .ToListAsync();

        var orderIds = dispatchedDeliveries.Select(d => d.OrderId).ToList();

        var orders = await _context.Orders.AsNoTracking()
            .Include(o => o.Items)
            .Where(o => o.RestaurantId == restaurantId && orderIds.Contains(o.Id))
            .ToDictionaryAsync(o => o.Id);

        var payments = (await _context.Payments.AsNoTracking()
                .Where(p => orderIds.Contains(p.OrderId))
                .ToListAsync())
            .GroupBy(p => p.OrderId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var rows = new List<(Guid DriverId, DriverDelivery Row)>();
        foreach (var delivery in dispatchedDeliveries)
        {
            // Orders that are cancelled, or that were not loaded for this restaurant, are left out
            // of the driver's rows.
            if (!orders.TryGetValue(delivery.OrderId, out var order) || order.Status == OrderStatus.Cancelled)
            {
                continue;
            }

            payments.TryGetValue(delivery.OrderId, out var payment);

            // For a delivered order, the time is the latest payment's PaidAt, or UpdatedAtUtc when
            // there are no payments. An order still on the road uses CreatedAtUtc instead.
            var time = delivery.Status == DeliveryStatus.Delivered
                ? payment?.Max(p => p.PaidAt) ?? delivery.UpdatedAtUtc
                : delivery.CreatedAtUtc;

            // Only delivered rows are checked against the window. This is why an order that was
            // paid after midnight moves to the next day even though its UpdatedAtUtc passed the
            // database filter.
            if (delivery.Status == DeliveryStatus.Delivered && (time < fromUtc || time >= toUtc))
            {
                continue;
            }

            // Tips that go to the business owner are counted as money to hand in. For example,
            // payments of 20 with a 2 tip for the owner give an amount of 22. Without any
            // payments, the amount falls back to the order total plus the delivery fee.
            var amount = payment?.Count > 0
                ? payment.Sum(p => p.Amount + (p.TipRecipient == TipRecipient.BusinessOwner ? p.TipAmount : 0))
                : order.TotalAmount + delivery.DeliveryFee;

            // Only tips marked for the employee are reported separately here. Owner tips are
            // already part of the amount.
            var tip = payment?.Where(p => p.TipRecipient == TipRecipient.Employee).Sum(p => p.TipAmount) ?? 0;

            // Address parts that are empty after trimming are dropped, which gives something like
            // "Main 5, 12345 Town". If both parts are empty, the result is an empty string.
            var receipt = string.Join(", ", new[]
            {
                $"{delivery.Street} {delivery.HouseNumber}".Trim(),
                $"{delivery.PostalCode} {delivery.City}".Trim()
            }.Where(x => x.Length > 0));

            // The driver id cannot be null at this point, because the query already filtered on
            // DriverId != null.
            rows.Add(((Guid)delivery.DriverId!, new DriverDelivery(
                order.Id,
                order.CashPeriodOrderNumber ?? order.OrderNumber,
                time,
                delivery.CustomerFullName,
                receipt,
                delivery.Status,
                delivery.PaymentType,
                delivery.PaymentProvider,
                amount,
                tip)));
        }

        var settlements = await _context.DriverSettlements.AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && x.Day == day)
            .ToListAsync();

        // Deleted and inactive drivers are loaded too, because they may still have deliveries or
        // settlements on this day.
        var drivers = await _context.DeliveryDrivers.AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId)
            .ToListAsync();

        var days = new List<DriverDay>();
        foreach (var driver in drivers)
        {
            var deliveries = rows.Where(x => x.DriverId == driver.Id).Select(x => x.Row).OrderBy(x => x.TimeUtc).ToList();
            var settlementsOfDriver = settlements.Where(x => x.DriverId == driver.Id).OrderBy(x => x.CreatedAtUtc).ToList();

            // Ein inaktiver Fahrer mit nichts am Tag würde die Liste mit Geistern füllen.
            if (driver.IsActive && !driver.IsDeleted || deliveries.Count > 0 || settlementsOfDriver.Count > 0)
            {
                days.Add(new DriverDay(driver.Id, driver.Name, driver.IsActive && !driver.IsDeleted, deliveries, settlementsOfDriver));
            }
        }

        // Drivers who still owe cash or have orders on the road are listed first. The rest follow
        // by name, compared case-insensitively in the current culture.
        return days
            .OrderByDescending(x => x.StillToHandIn != 0 || x.OnTheRoadCount > 0)
            .ThenBy(x => x.DriverName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<DriverSettlement> SettleAsync(Guid restaurantId, Guid driverId, DateOnly day, decimal handedIn, string? note)
    {
        Authorize(restaurantId);
        RestaurantPOS.Application.AuthorizationExtensions.RequirePermission(_authorization, AppPermission.TakeDelivery);

        // The comparison uses the server's local date, so today itself can be settled.
        if (day > DateOnly.FromDateTime(DateTime.Now))
        {
            throw new InvalidOperationException("A future day cannot be settled.");
        }

        // The driver's day is rebuilt through GetDayAsync, so the expected cash is the same figure
        // the day list shows.
        var driverDay = (await GetDayAsync(restaurantId, day)).FirstOrDefault(x => x.DriverId == driverId)
                        ?? throw new InvalidOperationException("Delivery driver was not found.");

        var expected = driverDay.StillToHandIn;
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        // The note check runs before the zero check. So handing in 0 against an expected 5 without
        // a note fails for the missing note.
        if (handedIn != expected && note is null)
        {
            throw new InvalidOperationException("A note is required when the amount differs.");
        }

        if (handedIn == 0 && expected == 0)
        {
            throw new InvalidOperationException("There is nothing to settle.");
        }

        var entry = new DriverSettlement
        {
            RestaurantId = restaurantId,
            DriverId = driverId,
            DriverName = driverDay.DriverName,
            Day = day,
            ExpectedCash = expected,
            HandedIn = handedIn,
            Deliveries = driverDay.DeliveredCount,
            Note = note,
            CreatedByName = _authorization.CurrentUserName
        };

        // The settlement and the collection stamps are written together by the single
        // SaveChangesAsync call that follows.
        _context.DriverSettlements.Add(entry);

        await MarkCollectedAsync(
            restaurantId,
            driverDay.Deliveries.Where(IsCash).Select(d => d.OrderId));

        await _context.SaveChangesAsync();
        return entry;
    }

    /// <summary>
    /// Only delivered orders paid on delivery in cash count as cash the driver physically carries.
    /// </summary>
    private static bool IsCash(DriverDelivery d) =>
        d.Status == DeliveryStatus.Delivered
        && d.PaymentType == DeliveryPaymentType.PayOnDelivery
        && d.Provider == DeliveryPaymentProvider.Cash;

    // Einmal verrechnet, immer verrechnet.
    private async Task MarkCollectedAsync(Guid restaurantId, IEnumerable<Guid> orderIds)
    {
        // An empty id list returns early without running a query.
        var ids = orderIds.ToList();
        if (ids.Count == 0)
        {
            return;
        }

        // The entities are tracked, and this method does not save them itself. The caller's
        // SaveChangesAsync persists the stamps. Rows that already have a collection time are
        // skipped, so the first stamp and its name are kept.
        var deliveries = await _context.DeliveryOrders
            .Where(x => x.RestaurantId == restaurantId && ids.Contains(x.OrderId) && x.CashCollectedAtUtc == null)
            .ToListAsync();

        foreach (var delivery in deliveries)
        {
            delivery.CashCollectedAtUtc = DateTime.UtcNow;
            delivery.CashCollectedByName = _authorization.CurrentUserName;
        }
    }

    /// <summary>
    /// Einen Auftrag einzeln einsammeln.
    /// </summary>
    public async Task<DriverSettlement> CollectAsync(Guid restaurantId, Guid deliveryOrderId)
    {
        Authorize(restaurantId);
        RestaurantPOS.Application.AuthorizationExtensions.RequirePermission(_authorization, AppPermission.TakeDelivery);

        var delivery = await _context.DeliveryOrders.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == deliveryOrderId && x.RestaurantId == restaurantId)
            ?? throw new InvalidOperationException("Delivery order was not found.");

        // Both AwaitsCash and an assigned driver are required, because the settlement must be
        // booked against a driver.
        if (!delivery.AwaitsCash || delivery.DriverId is null)
        {
            throw new InvalidOperationException("There is nothing to collect for this delivery.");
        }

        // Casting PaidAt to a nullable DateTime makes MaxAsync return null when there are no
        // payments, rather than failing.
        var paidAt = await _context.Payments.AsNoTracking()
            .Where(p => p.OrderId == delivery.OrderId)
            .MaxAsync(p => (DateTime?)p.PaidAt);

        // The day is derived the same way GetDayAsync times a delivered row, converted to local
        // time, so the row can be found in that day's view.
        var day = DateOnly.FromDateTime((paidAt ?? delivery.UpdatedAtUtc).ToLocalTime());

        var driverDay = (await GetDayAsync(restaurantId, day)).FirstOrDefault(x => x.DriverId == delivery.DriverId)
                        ?? throw new InvalidOperationException("Delivery driver was not found.");

        // A cancelled order produces no row in GetDayAsync, so it ends up here as not found.
        var row = driverDay.Deliveries.FirstOrDefault(d => d.OrderId == delivery.OrderId)
                  ?? throw new InvalidOperationException("Delivery order was not found.");

        // A single collection is booked as one delivery with expected and handed-in amounts equal.
        // The order number is used as the note.
        var entry = new DriverSettlement
        {
            RestaurantId = restaurantId,
            DriverId = (Guid)delivery.DriverId,
            DriverName = driverDay.DriverName,
            Day = day,
            ExpectedCash = row.Amount,
            HandedIn = row.Amount,
            Deliveries = 1,
            Note = "#" + row.OrderNumber,
            CreatedByName = _authorization.CurrentUserName
        };

        _context.DriverSettlements.Add(entry);
        await MarkCollectedAsync(restaurantId, [delivery.OrderId]);

        await _context.SaveChangesAsync();
        return entry;
    }

    /// <summary>
    /// Both checks are needed: the permission check and the restaurant scope check. Any failure is
    /// left to the authorization service to report.
    /// </summary>
    private void Authorize(Guid restaurantId)
    {
        RestaurantPOS.Application.AuthorizationExtensions.RequirePermission(_authorization, AppPermission.ViewSalesOverview);
        _authorization.RequireRestaurant(restaurantId);
    }
}
