using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using RestaurantPOS.Client.KDS;

namespace RestaurantPOS.Client.Realtime
{
	/// <summary>
	/// Hub at /kdsHub for kitchen and bar screens. A screen names its role in the query string
	/// (?role=kitchen|bar|both, as the board routes do); /kdsStatus counts the connected screens per
	/// role. Item events reach the screens through KdsNotifier.
	/// </summary>
	public class KdsHub : Hub
	{
		private static readonly ConcurrentDictionary<string, DeviceRole> ConnectedRoles = new();

		/// <summary>
		/// A screen with role Both counts for kitchen and for bar; connections without a known role
		/// are not counted.
		/// </summary>
		public static (int Kitchen, int Bar) GetConnectedCounts()
		{
			var roles = ConnectedRoles.Values.ToList();
			return (
				roles.Count(role => role is DeviceRole.Kitchen or DeviceRole.Both),
				roles.Count(role => role is DeviceRole.Bar or DeviceRole.Both));
		}

		public override Task OnConnectedAsync()
		{
			var role = Context.GetHttpContext()?.Request.Query["role"].ToString();
			if (Enum.TryParse(role, true, out DeviceRole parsed) && Enum.IsDefined(parsed))
				ConnectedRoles[Context.ConnectionId] = parsed;
			return base.OnConnectedAsync();
		}

		public override Task OnDisconnectedAsync(Exception? exception)
		{
			ConnectedRoles.TryRemove(Context.ConnectionId, out _);
			return base.OnDisconnectedAsync(exception);
		}
	}
}
