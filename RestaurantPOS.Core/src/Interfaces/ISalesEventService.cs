/*
 * Declares a SaleCompleted event that carries the Order, and a method that announces a completed
 * sale.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Core.Interfaces
{
    public interface ISalesEventService
    {
        event EventHandler<Order> SaleCompleted;
        void NotifySaleCompleted(Order order);
    }
}
