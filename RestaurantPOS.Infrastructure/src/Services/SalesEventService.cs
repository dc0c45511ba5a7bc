/*
 * Raises SaleCompleted with the given Order whenever NotifySaleCompleted is called, with this
 * service as the sender.
 */
using System;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Infrastructure.Services;

public class SalesEventService : ISalesEventService
{
    public event EventHandler<Order>? SaleCompleted;
    
    public void NotifySaleCompleted(Order order)
    {
        // With no subscribers the event is null, so the call does nothing.
        SaleCompleted?.Invoke(this, order);
    }
}
