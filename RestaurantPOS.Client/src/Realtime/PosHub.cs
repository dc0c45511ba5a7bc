using Microsoft.AspNetCore.SignalR;

namespace RestaurantPOS.Client.Realtime
{
	/// <summary>
	/// Hub at /posHub for waiters' phones and POS screens. The server pushes table and order events
	/// (TableOpened, OrderItemAdded, OrderTotalsUpdated, OrderPaid, ...) through IHubContext&lt;PosHub&gt;;
	/// clients only listen.
	/// </summary>
	public class PosHub : Hub
	{
	}
}
