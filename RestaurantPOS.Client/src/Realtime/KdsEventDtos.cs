/*
 * Payload classes for the events sent over /posHub and /kdsHub. They only hold data: statuses and
 * states travel as plain ints, not enums, and item events reuse KdsMobileExtraResponseDto from
 * Features.Kds for their extras. For example, KdsNotifier fills OrderStateChangedEventDto and
 * sends it as "OrderStateChanged".
 */
using RestaurantPOS.Client.Features.Kds;

namespace RestaurantPOS.Client.Realtime
{
	// Payloads of the events sent over /posHub and /kdsHub (camelCase JSON, as AddSignalR sets it).

	public class KdsTableOpenedEventDto
	{
		public int TableId { get; set; }
		public string TableName { get; set; } = string.Empty;
		/// <summary>
		/// Status is a plain int, so each receiver has to map it back to a table status itself.
		/// </summary>
		public int Status { get; set; }
		public int OrderId { get; set; }
		public int WaiterUserId { get; set; }
	}

	/// <summary>Sent as TableFreed.</summary>
	public class KdsTableStatusEventDto
	{
		public int TableId { get; set; }
		public string TableName { get; set; } = string.Empty;
		public int Status { get; set; }
	}

	public class TableStatusUpdatedEventDto
	{
		public int? TableId { get; set; }
		public int Status { get; set; }
	}

	public class TableMergedEventDto
	{
		public int TargetOrderId { get; set; }
		/// <summary>
		/// The list starts empty, so a payload that never sets it serialises as an empty array, not
		/// null.
		/// </summary>
		public List<int> SourceOrderIds { get; set; } = new();
	}

	public class KdsOrderItemAddedEventDto
	{
		public int OrderId { get; set; }
		public int OrderItemId { get; set; }
		public int TableId { get; set; }
		public string TableName { get; set; } = string.Empty;
		public int ProductId { get; set; }
		public string ProductName { get; set; } = string.Empty;
		public int Quantity { get; set; }
		public decimal UnitPrice { get; set; }
		public string? Notes { get; set; }
		public int Status { get; set; }
		public List<KdsMobileExtraResponseDto> Extras { get; set; } = new();
	}

	/// <summary>
	/// Carries only what changed: the fields left null were not part of this update.
	/// </summary>
	public class KdsOrderItemUpdatedEventDto
	{
		public int OrderId { get; set; }
		public int OrderItemId { get; set; }
		public int? Status { get; set; }
		public int? Quantity { get; set; }
		public string? Notes { get; set; }
		/// <summary>
		/// Unlike Extras on the added event, this list has no default, so an update that leaves it
		/// out keeps it null.
		/// </summary>
		public List<KdsMobileExtraResponseDto>? Extras { get; set; }
	}

	public class KdsOrderItemRemovedEventDto
	{
		public int OrderId { get; set; }
		public int OrderItemId { get; set; }
	}

	public class KdsOrderTotalsEventDto
	{
		public int OrderId { get; set; }
		public decimal Subtotal { get; set; }
		public decimal Tax { get; set; }
		public decimal Total { get; set; }
	}

	public class OrderPaidEventDto
	{
		public int OrderId { get; set; }
		public string TableName { get; set; } = string.Empty;
	}

	public class OrderStateChangedEventDto
	{
		public int OrderItemId { get; set; }
		/// <summary>
		/// KdsNotifier.NotifyOrderStateChanged sets this from (int)state.
		/// </summary>
		public int State { get; set; }
	}
}
