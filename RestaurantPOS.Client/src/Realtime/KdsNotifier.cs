using Microsoft.AspNetCore.SignalR;
using RestaurantPOS.Client.KDS;

namespace RestaurantPOS.Client.Realtime
{
	/// <summary>
	/// The KDS server's notifier: raises the local event for the screens inside this process, then
	/// sends the same change to the kitchen and bar screens connected to /kdsHub.
	/// </summary>
	public class KdsNotifier : IKdsNotifier
	{
		private readonly IHubContext<KdsHub> _hub;

		public KdsNotifier(IHubContext<KdsHub> hub)
		{
			_hub = hub;
		}

		public event Action<OrderItemDto>? OrderAddedLocal;
		public event Action<int, OrderState>? OrderStateChangedLocal;
		public event Action<int>? OrderRemovedLocal;

		public async Task NotifyOrderAdded(OrderItemDto item)
		{
			OrderAddedLocal?.Invoke(item);
			await _hub.Clients.All.SendAsync("OrderItemAdded", item);
		}

		public async Task NotifyOrderStateChanged(int orderItemId, OrderState state)
		{
			OrderStateChangedLocal?.Invoke(orderItemId, state);
			await _hub.Clients.All.SendAsync("OrderStateChanged", new OrderStateChangedEventDto
			{
				OrderItemId = orderItemId,
				State = (int)state
			});
		}

		public async Task NotifyOrderRemoved(int orderItemId)
		{
			OrderRemovedLocal?.Invoke(orderItemId);
			await _hub.Clients.All.SendAsync("OrderItemRemoved", orderItemId);
		}
	}

	/// <summary>
	/// Stands in while no KDS server runs in this process (client stations, or before the host has
	/// started): the local events still reach this station's screens, nothing goes over the network.
	/// </summary>
	public class NoOpNotifier : IKdsNotifier
	{
		public event Action<OrderItemDto>? OrderAddedLocal;
		public event Action<int, OrderState>? OrderStateChangedLocal;
		public event Action<int>? OrderRemovedLocal;

		public Task NotifyOrderAdded(OrderItemDto item)
		{
			OrderAddedLocal?.Invoke(item);
			return Task.CompletedTask;
		}

		public Task NotifyOrderStateChanged(int orderItemId, OrderState state)
		{
			OrderStateChangedLocal?.Invoke(orderItemId, state);
			return Task.CompletedTask;
		}

		public Task NotifyOrderRemoved(int orderItemId)
		{
			OrderRemovedLocal?.Invoke(orderItemId);
			return Task.CompletedTask;
		}
	}
}
