/*
 * Loads one order item with its order, table and extras, and loads its product separately when
 * needed. It then finds the item's kitchen area and the location text, and sends the result as an
 * OrderItemDto through IKdsNotifier. For takeaway orders, the location text comes from the
 * caller's delegate. Every error is swallowed, so a failed notification never reaches the caller.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Maneja notificaciones de items a cocina — involucra DB, KDS notifier y products
/// </summary>
public sealed class SalesKdsNotificationService
{
    private readonly RestaurantDbContext _context;
    private readonly IKdsNotifier _kdsNotifier;

    public SalesKdsNotificationService(RestaurantDbContext context, IKdsNotifier kdsNotifier)
    {
        _context = context;
        _kdsNotifier = kdsNotifier;
    }

    /// <summary>
    /// Recibe OrderItemId, carga el item con eager loading, y notifica al KDS
    /// </summary>
    public async Task NotifyOrderItemAddedAsync(
        int orderItemId,
        bool isTakeaway,
        bool isExternalOrder,
        string? displayTableName,
        Func<Order, Task<string>> buildCounterOrderLabelAsync,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Product is not in the Include chain, so it is loaded by ProductId afterwards if it
            // is not already set.
            var itemToNotify = await _context.OrderItems
                .Include(oi => oi.Order).ThenInclude(o => o.Table)
                .Include(oi => oi.Extras).ThenInclude(e => e.Extra)
                .FirstOrDefaultAsync(oi => oi.Id == orderItemId, cancellationToken);

            // A missing item or a missing product ends the call without sending anything.
            if (itemToNotify is null) return;
            if (itemToNotify.Product is null)
            {
                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == itemToNotify.ProductId, cancellationToken);
                if (product is null) return;
                itemToNotify.Product = product;
            }
            if (itemToNotify.Product is null) return;

            var area = KitchenAreaHelper.GetDeviceRole(itemToNotify.Product);
            string displayLabel;
            // The delegate is called only for takeaway items whose order was loaded.
            if (isTakeaway && itemToNotify.Order != null)
            {
                displayLabel = await buildCounterOrderLabelAsync(itemToNotify.Order);
            }
            else
            {
                displayLabel = "EN MOSTRADOR";
            }
            
            // External orders show displayTableName as passed. Bar-account orders show
            // OrderLocationDisplay even when they are takeaway. Other takeaway orders show the
            // counter label. CreatedAt falls back to the current time, and State is cast from the
            // item status by its numeric value. Null extras become an empty list, and an extra
            // with no name is shown as "Extra".
            var dto = new OrderItemDto
            {
                OrderItemId = itemToNotify.Id,
                OrderId = itemToNotify.OrderId,
                TableName = !isExternalOrder 
                    ? (itemToNotify.Order?.ServiceMode == OrderServiceMode.BarAccount ? OrderLocationDisplay.Get(itemToNotify.Order) : (isTakeaway ? displayLabel : OrderLocationDisplay.Get(itemToNotify.Order)))
                    : displayTableName,
                ProductName = itemToNotify.Product.Name,
                Quantity = itemToNotify.Quantity,
                Observations = itemToNotify.Notes,
                CreatedAt = itemToNotify.Order?.CreatedAt ?? DateTime.Now,
                State = (OrderState)itemToNotify.Status,
                Area = area,
                CustomAreaName = itemToNotify.Product.CustomAreaName,
                Extras = itemToNotify.Extras?.Select(ex => new KdsExtraDto
                {
                    Name = ex.Extra?.Name ?? "Extra",
                    Quantity = ex.Quantity,
                    UnitPrice = ex.UnitPrice
                }).ToList() ?? new()
            };

            // Exceptions from here, including a cancelled token, are caught and ignored.
            await _kdsNotifier.NotifyOrderAdded(dto);
        }
        catch { }
    }
}
