/*
 * Keeps the delivery details attached to delivery-type orders, scoped per restaurant, in the
 * Entity Framework Core context. Each public method checks the ManageOrders permission and the
 * restaurant scope before changing anything, and its queries also filter on the restaurant id.
 * Creating a delivery or editing its customer copies that customer's contact and address fields
 * onto the delivery row. Setting a delivery to Delivered or Cancelled goes through
 * CompletePayOnDeliveryAsync or CancelAsync, which also record the payment through PaymentService
 * or cancel the linked order. Methods that change data load tracked entities, mostly through
 * GetTrackedAsync, and write everything with one SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class DeliveryOrderService : IDeliveryOrderService
{
  /// <summary>
  /// Also passed to the PaymentService built in CompletePayOnDeliveryAsync, so that service's saves
  /// run on the same context and inside its open transaction.
  /// </summary>
  private readonly AppDbContext _context;
  private readonly IAuthorizationService _authorization;

  public DeliveryOrderService(
    AppDbContext context,
    IAuthorizationService authorization)
  {
    _context = context;
    _authorization = authorization;
  }

  public async Task<DeliveryOrder?> GetByIdAsync(
    Guid restaurantId,
    Guid deliveryOrderId)
  {
    Authorize(restaurantId);
    // The restaurant filter makes an id from another restaurant return null, not throw;
    // AsNoTracking means later edits to the result are not saved by SaveChangesAsync.
    return await _context.DeliveryOrders
      .AsNoTracking()
      .FirstOrDefaultAsync(x => x.Id == deliveryOrderId &&
                                x.RestaurantId == restaurantId);
  }

  public async Task<DeliveryOrder?> GetByOrderIdAsync(
    Guid restaurantId,
    Guid orderId)
  {
    Authorize(restaurantId);
    return await _context.DeliveryOrders
      .AsNoTracking()
      .FirstOrDefaultAsync(x => x.OrderId == orderId &&
                                x.RestaurantId == restaurantId);
  }

  /// <summary>
  /// Active means every status other than Cancelled, and Delivered only while the driver still
  /// holds the cash (AwaitsCash, which the board's money column lists), oldest first.
  /// </summary>
  public async Task<IEnumerable<DeliveryOrder>> GetActiveAsync(Guid restaurantId)
  {
    Authorize(restaurantId);
    // Because && binds tighter than ||, a Delivered row stays listed only when it is
    // pay-on-delivery, cash and has no CashCollectedAtUtc; a Delivered card order drops out, while
    // a New or OutForDelivery order of any payment kind stays in.
    return await _context.DeliveryOrders
      .AsNoTracking()
      .Where(x => x.RestaurantId == restaurantId &&
                  (x.Status != DeliveryStatus.Delivered ||
                   x.PaymentType == DeliveryPaymentType.PayOnDelivery &&
                   x.PaymentProvider == DeliveryPaymentProvider.Cash &&
                   x.CashCollectedAtUtc == null) &&
                  x.Status != DeliveryStatus.Cancelled)
      .OrderBy(x => x.CreatedAtUtc)
      .ToListAsync();
  }

  public async Task<DeliveryOrder> CreateAsync(
    Guid orderId,
    Guid customerId,
    decimal deliveryFee,
    int estimatedDeliveryMinutes,
    DeliveryPaymentType paymentType,
    DeliveryPaymentProvider paymentProvider,
    DeliveryCalculationMode deliveryCalculationMode = DeliveryCalculationMode.Route,
    Guid? deliveryZoneId = null,
    string? deliveryZoneName = null)
  {
    // The restaurant is not known until the order is loaded, so only the permission is checked
    // here and the restaurant scope follows once the order's RestaurantId is available.
    _authorization.RequirePermission(AppPermission.ManageOrders);

    // The order is looked up by id alone; Authorize on the loaded order's RestaurantId then
    // rejects orders from a restaurant outside the caller's scope.
    var order = await _context.Orders.FirstOrDefaultAsync(x => x.Id == orderId);
    if (order is null)
      throw new InvalidOperationException("Order was not found.");

    Authorize(order.RestaurantId);

    if (order.Type != OrderType.Delivery)
      throw new InvalidOperationException("Only delivery orders can have delivery details.");

    if (order.Status != OrderStatus.Open)
      throw new InvalidOperationException("Only open orders can receive delivery details.");

    if (order.TableId is not null)
      throw new InvalidOperationException("Delivery orders cannot be assigned to a table.");

    // At most one delivery row is created per order; a second call for the same order throws here.
    var exists = await _context.DeliveryOrders.AnyAsync(x => x.OrderId == order.Id);
    if (exists)
      throw new InvalidOperationException("Delivery details already exist for this order.");

    // The customer must belong to the same restaurant as the order, so an id from another
    // restaurant reads as not found.
    var customer = await _context.Customers
      .AsNoTracking()
      .FirstOrDefaultAsync(x => x.Id == customerId && x.RestaurantId == order.RestaurantId);

    if (customer is null)
      throw new InvalidOperationException("Customer was not found for this restaurant.");

    if (deliveryFee < 0)
      throw new InvalidOperationException("Delivery fee cannot be negative.");

    // Both bounds are inclusive: 20 and 120 pass, 19 and 121 throw.
    if (estimatedDeliveryMinutes < 20 || estimatedDeliveryMinutes > 120)
      throw new InvalidOperationException(
        "Estimated delivery time must be between 20 and 120 minutes.");

    ValidatePayment(paymentType, paymentProvider);

    // Zone mode requires both a zone id and a non-blank name and stores the trimmed name; any
    // other mode discards zone values the caller passed, so route deliveries never carry a zone.
    if (deliveryCalculationMode == DeliveryCalculationMode.Zone)
    {
      if (deliveryZoneId is null || string.IsNullOrWhiteSpace(deliveryZoneName))
        throw new InvalidOperationException(
          "A delivery zone must be selected when Delivery Zones mode is active.");
      deliveryZoneName = deliveryZoneName.Trim();
    }
    else
    {
      deliveryZoneId = null;
      deliveryZoneName = null;
    }

    var now = DateTime.UtcNow;

    // The customer's fields are copied, not referenced, so later edits to the Customer row reach
    // this delivery only through UpdateCustomerAsync.
    var delivery = new DeliveryOrder
    {
      RestaurantId = order.RestaurantId,
      OrderId = order.Id,
      CustomerId = customer.Id,
      CustomerPhone = customer.Phone,
      CustomerFullName = customer.FullName,
      CustomerEmail = customer.Email,
      Street = customer.Street,
      HouseNumber = customer.HouseNumber,
      PostalCode = customer.PostalCode,
      City = customer.City,
      CustomerNotes = customer.Notes,

      Status = DeliveryStatus.New,
      PaymentType = paymentType,
      PaymentProvider = paymentProvider,

      DeliveryFee = MoneyRounding.Round(deliveryFee),
      DeliveryCalculationMode = deliveryCalculationMode,
      DeliveryZoneId = deliveryZoneId,
      DeliveryZoneName = deliveryZoneName,
      EstimatedDeliveryMinutes = estimatedDeliveryMinutes,

      CreatedAtUtc = now,
      UpdatedAtUtc = now
    };

    _context.DeliveryOrders.Add(delivery);
    await _context.SaveChangesAsync();

    return delivery;
  }

  public async Task UpdateCustomerAsync(
    Guid restaurantId,
    Guid deliveryOrderId,
    Guid customerId)
  {
    Authorize(restaurantId);

    var delivery = await GetTrackedAsync(restaurantId, deliveryOrderId);

    // The order is read without tracking only to check that it is still Open; it is not changed
    // here.
    var order = await _context.Orders
      .AsNoTracking()
      .FirstOrDefaultAsync(x => x.Id == delivery.OrderId && x.RestaurantId == restaurantId);

    if (order is null || order.Status != OrderStatus.Open ||
        delivery.Status == DeliveryStatus.Delivered ||
        delivery.Status == DeliveryStatus.Cancelled)
      throw new InvalidOperationException(
        "Only active, open delivery orders can be edited.");

    var customer = await _context.Customers
      .AsNoTracking()
      .FirstOrDefaultAsync(x => x.Id == customerId && x.RestaurantId == restaurantId)
      ?? throw new InvalidOperationException("Customer was not found for this restaurant.");

    // Overwrites the whole customer snapshot, including the address, with the chosen customer's
    // current values.
    delivery.CustomerId = customer.Id;
    delivery.CustomerFullName = customer.FullName;
    delivery.CustomerPhone = customer.Phone;
    delivery.CustomerEmail = customer.Email;
    delivery.Street = customer.Street;
    delivery.HouseNumber = customer.HouseNumber;
    delivery.PostalCode = customer.PostalCode;
    delivery.City = customer.City;
    delivery.CustomerNotes = customer.Notes;
    delivery.UpdatedAtUtc = DateTime.UtcNow;

    await _context.SaveChangesAsync();
  }

  public async Task UpdatePaymentAsync(
    Guid restaurantId,
    Guid deliveryOrderId,
    DeliveryPaymentType paymentType,
    DeliveryPaymentProvider paymentProvider)
  {
    Authorize(restaurantId);
    // The payment combination is validated before any database read, so an invalid pair fails
    // without loading the delivery.
    ValidatePayment(paymentType, paymentProvider);

    var delivery = await GetTrackedAsync(restaurantId, deliveryOrderId);

    var order = await _context.Orders
      .AsNoTracking()
      .FirstOrDefaultAsync(x => x.Id == delivery.OrderId && x.RestaurantId == restaurantId);

    if (order is null || order.Status != OrderStatus.Open ||
        delivery.Status == DeliveryStatus.Delivered ||
        delivery.Status == DeliveryStatus.Cancelled)
      throw new InvalidOperationException(
        "Only active, open delivery orders can change payment method.");

    delivery.PaymentType = paymentType;
    delivery.PaymentProvider = paymentProvider;
    delivery.UpdatedAtUtc = DateTime.UtcNow;

    await _context.SaveChangesAsync();
  }

  public async Task AssignDriverAsync(
    Guid restaurantId,
    Guid deliveryOrderId,
    Guid? driverId)
  {
    Authorize(restaurantId);

    var delivery = await GetTrackedAsync(restaurantId, deliveryOrderId);

    if (delivery.Status == DeliveryStatus.Delivered ||
        delivery.Status == DeliveryStatus.Cancelled)
      throw new InvalidOperationException(
        "Completed delivery orders cannot be reassigned.");

    // A null driverId clears the assignment and skips the driver lookup.
    if (driverId is not null)
    {
      // The driver must belong to this restaurant, be active and not be deleted.
      var driver = await _context.DeliveryDrivers
        .AsNoTracking()
        .AnyAsync(x => x.Id == driverId.Value &&
                       x.RestaurantId == restaurantId &&
                       x.IsActive &&
                       !x.IsDeleted);

      if (!driver)
        throw new InvalidOperationException("Active delivery driver was not found.");
    }

    delivery.DriverId = driverId;
    delivery.UpdatedAtUtc = DateTime.UtcNow;

    await _context.SaveChangesAsync();
  }

  public async Task UpdateStatusAsync(
    Guid restaurantId,
    Guid deliveryOrderId,
    DeliveryStatus status)
  {
    Authorize(restaurantId);

    // Delivered and Cancelled are routed to their own flows, so they always go through payment
    // settlement or order cancellation and never become a plain status change.
    if (status == DeliveryStatus.Delivered)
    {
      // No cashReceived is passed, so a cash delivery is recorded as paid with the exact amount,
      // and a PaidOnline delivery throws there because only pay-on-delivery can be completed that
      // way.
      await CompletePayOnDeliveryAsync(restaurantId, deliveryOrderId);
      return;
    }

    if (status == DeliveryStatus.Cancelled)
    {
      await CancelAsync(restaurantId, deliveryOrderId);
      return;
    }

    var delivery = await GetTrackedAsync(restaurantId, deliveryOrderId);

    if (delivery.Status == DeliveryStatus.Delivered ||
        delivery.Status == DeliveryStatus.Cancelled)
      throw new InvalidOperationException(
        "Completed delivery orders cannot change status.");

    // Starting delivery needs an assigned driver who is still active in this restaurant.
    if (status == DeliveryStatus.OutForDelivery)
    {
      if (delivery.DriverId is null)
        throw new InvalidOperationException(
          "A driver must be assigned before delivery starts.");

      var activeDriver = await _context.DeliveryDrivers
        .AsNoTracking()
        .AnyAsync(x => x.Id == delivery.DriverId.Value &&
                       x.RestaurantId == restaurantId &&
                       x.IsActive);

      if (!activeDriver)
        throw new InvalidOperationException(
          "The assigned delivery driver is not active.");
    }

    // Only the terminal states are checked above, so any remaining status can be set from any
    // non-terminal one, for example OutForDelivery back to New.
    delivery.Status = status;
    delivery.UpdatedAtUtc = DateTime.UtcNow;

    await _context.SaveChangesAsync();
  }

  public async Task CancelAsync(Guid restaurantId, Guid deliveryOrderId)
  {
    Authorize(restaurantId);

    // Both the delivery and, below, the order are tracked, so the single SaveChangesAsync writes
    // the cancellation of both together.
    var delivery = await _context.DeliveryOrders
      .FirstOrDefaultAsync(x => x.Id == deliveryOrderId &&
                                x.RestaurantId == restaurantId);

    if (delivery is null)
      throw new InvalidOperationException("Delivery order was not found.");

    if (delivery.Status == DeliveryStatus.Delivered ||
        delivery.Status == DeliveryStatus.Cancelled)
      throw new InvalidOperationException(
        "Completed delivery orders cannot be cancelled.");

    var order = await _context.Orders
      .FirstOrDefaultAsync(x => x.Id == delivery.OrderId &&
                                x.RestaurantId == restaurantId);

    if (order is null)
      throw new InvalidOperationException("Order was not found.");

    if (order.Type != OrderType.Delivery)
      throw new InvalidOperationException(
        "The linked order is not a delivery order.");

    if (order.Status != OrderStatus.Open)
      throw new InvalidOperationException(
        "Only open delivery orders can be cancelled.");

    // One timestamp is used for the order's CancelledAt and the delivery's UpdatedAtUtc, so the
    // two match.
    var now = DateTime.UtcNow;
    order.Status = OrderStatus.Cancelled;
    order.CancelledAt = now;
    delivery.Status = DeliveryStatus.Cancelled;
    delivery.UpdatedAtUtc = now;

    await _context.SaveChangesAsync();
  }

  public async Task<Payment> CompletePayOnDeliveryAsync(
    Guid restaurantId,
    Guid deliveryOrderId,
    decimal? cashReceived = null)
  {
    Authorize(restaurantId);

    // The payment and the Delivered status are saved inside one transaction, so a failure at any
    // step before the commit leaves neither of them saved.
    await using var transaction =
      await _context.Database.BeginTransactionAsync();

    // This no-tracking copy is used only for the checks; the status change is made on a tracked
    // copy loaded after the payment is processed.
    var delivery = await _context.DeliveryOrders
      .AsNoTracking()
      .FirstOrDefaultAsync(x => x.Id == deliveryOrderId &&
                                x.RestaurantId == restaurantId);

    if (delivery is null)
      throw new InvalidOperationException("Delivery order was not found.");

    if (delivery.Status == DeliveryStatus.Delivered ||
        delivery.Status == DeliveryStatus.Cancelled)
      throw new InvalidOperationException(
        "Completed delivery orders cannot be paid again.");

    if (delivery.PaymentType != DeliveryPaymentType.PayOnDelivery)
      throw new InvalidOperationException(
        "This delivery is not configured for payment on delivery.");

    // Only Cash and Card can be settled on delivery; any other provider throws before a payment is
    // created.
    var paymentMethod = delivery.PaymentProvider switch
    {
      DeliveryPaymentProvider.Cash => PaymentMethod.Cash,
      DeliveryPaymentProvider.Card => PaymentMethod.Card,
      _ => throw new InvalidOperationException(
        "Pay on delivery must use cash or card.")
    };

    if (paymentMethod == PaymentMethod.Card && cashReceived is not null)
      throw new InvalidOperationException(
        "Cash received is only valid for cash payments.");

    // When no amount is given for cash, the exact amount due is assumed.
    if (paymentMethod == PaymentMethod.Cash && cashReceived is null)
    {
      var order = await _context.Orders
        .Include(x => x.Items)
        .AsNoTracking()
        .SingleAsync(x => x.Id == delivery.OrderId &&
                          x.RestaurantId == restaurantId);

      // Example: an order TotalAmount of 24.50 and a DeliveryFee of 3.00 give cashReceived 27.50.
      cashReceived = order.TotalAmount + delivery.DeliveryFee;
    }

    // Built on the same context, so the payment is written inside the transaction opened above and
    // rolls back with it.
    var paymentService = new PaymentService(
      _context,
      _authorization);

    var payment = await paymentService.ProcessPaymentAsync(
      delivery.OrderId,
      paymentMethod,
      cashReceived);

    // A fresh tracked load, filtered by restaurant, carries the Delivered status into the
    // SaveChangesAsync before the commit.
    var tracked = await GetTrackedAsync(restaurantId, deliveryOrderId);
    tracked.Status = DeliveryStatus.Delivered;
    tracked.UpdatedAtUtc = DateTime.UtcNow;

    await _context.SaveChangesAsync();
    // If anything throws before this line, the await using disposes the uncommitted transaction,
    // which rolls back the payment and the status change.
    await transaction.CommitAsync();

    return payment;
  }

  public async Task MarkConfirmationSentAsync(
    Guid restaurantId,
    Guid deliveryOrderId)
  {
    Authorize(restaurantId);

    var delivery = await GetTrackedAsync(restaurantId, deliveryOrderId);
    // No status check is made, so each call overwrites the confirmation time, even on a delivered
    // or cancelled delivery.
    delivery.ConfirmationSentAtUtc = DateTime.UtcNow;
    delivery.UpdatedAtUtc = DateTime.UtcNow;

    await _context.SaveChangesAsync();
  }

  private async Task<DeliveryOrder> GetTrackedAsync(
    Guid restaurantId,
    Guid deliveryOrderId)
  {
    // Tracked, so changes the caller makes to the result are written by its next SaveChangesAsync;
    // the restaurant filter makes a foreign id look not found.
    var delivery = await _context.DeliveryOrders
      .FirstOrDefaultAsync(x => x.Id == deliveryOrderId &&
                                x.RestaurantId == restaurantId);

    return delivery ?? throw new InvalidOperationException(
      "Delivery order was not found.");
  }

  private static void ValidatePayment(
    DeliveryPaymentType paymentType,
    DeliveryPaymentProvider paymentProvider)
  {
    // Pay on delivery accepts only Cash or Card, for example PayOnDelivery with PayPal throws;
    // PaidOnline accepts only PayPal or Lieferando, for example PaidOnline with Cash throws.
    if (paymentType == DeliveryPaymentType.PayOnDelivery &&
        paymentProvider is not (DeliveryPaymentProvider.Cash or DeliveryPaymentProvider.Card))
      throw new InvalidOperationException(
        "Pay on delivery must use cash or card.");

    if (paymentType == DeliveryPaymentType.PaidOnline &&
        paymentProvider is not (
          DeliveryPaymentProvider.PayPal or
          DeliveryPaymentProvider.Lieferando))
      throw new InvalidOperationException(
        "Paid online must use an online payment provider.");
  }

  private void Authorize(Guid restaurantId)
  {
    // The permission is checked before the restaurant scope, so a caller lacking ManageOrders
    // fails on that first check whatever the restaurant.
    _authorization.RequirePermission(AppPermission.ManageOrders);
    _authorization.RequireRestaurant(restaurantId);
  }
}
