/*
 * Kitchen display notification contract. Async methods announce an item being added, changing
 * state or being removed, and matching local events expose those changes. OrderState lists an
 * item's five states, from pending to cancelled.
 */
using System;
using System.Threading.Tasks;

namespace RestaurantPOS.Client.KDS
{
    public interface IKdsNotifier
    {
        Task NotifyOrderAdded(OrderItemDto item);
        Task NotifyOrderStateChanged(int orderItemId, OrderState state);
        Task NotifyOrderRemoved(int orderItemId);

        // Eventos locales
        event Action<OrderItemDto>? OrderAddedLocal;
        event Action<int, OrderState>? OrderStateChangedLocal;
        event Action<int>? OrderRemovedLocal;
    }

    public enum OrderState
    {
        Pending,
        InProgress,
        Ready,
        Served,
        Cancelled
    }
}
