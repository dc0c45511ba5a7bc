using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure.Licensing;

/// <summary>
/// SaveChanges-level gate for EXIT mode: once the subscription has ended, nothing
/// new may be created.
/// </summary>
public static class LicenseGuard
{
    public static void Check(IEnumerable<EntityEntry> entries)
    {
        // When enforcement is off every save passes, whatever the licence state.
        if (!LicenseService.Enforced) return;
        var status = LicenseService.GetStatus();
        if (status.CanWrite) return;

        // Only Added entries count, so edits to existing orders and completing tickets still save.
        var added = entries.Where(e => e.State == EntityState.Added).Select(e => e.Entity).ToList();
        // The whole added set is passed in so an order line can be matched to an order added in
        // the same save.
        if (added.Count > 0 && added.Any(entity => StartsNewSale(entity, added)))
        {
            throw new LicenseExpiredException(status.State);
        }
    }

    /// <summary>
    /// A brand-new sale: a delivery, a reservation, an 'Open' order, or an order line
    /// that is not added together with its order in a state past 'Open'.
    /// </summary>
    public static bool StartsNewSale(object entity, IReadOnlyCollection<object> addedTogether) => entity switch
    {
        Order order => order.Status == OrderStatus.Open,
        DeliveryOrder or Reservation => true,
        OrderItem item => !addedTogether.OfType<Order>().Any(o => o.Id == item.OrderId && o.Status != OrderStatus.Open),
        _ => false
    };
}
