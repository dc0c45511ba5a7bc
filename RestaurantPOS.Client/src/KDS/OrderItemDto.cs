namespace RestaurantPOS.Client.KDS
{
	/// <summary>
	/// One line on a kitchen or bar screen, as IKdsNotifier hands it to the local screens and to
	/// /kdsHub. Area picks the screen; a custom area name routes it to that section instead.
	/// </summary>
	public class OrderItemDto
	{
		public int OrderItemId { get; set; }
		public int OrderId { get; set; }
		public string TableName { get; set; } = string.Empty;
		public string ProductName { get; set; } = string.Empty;
		public int Quantity { get; set; }
		public string? Observations { get; set; }
		public DateTime CreatedAt { get; set; }
		public OrderState State { get; set; }
		public DeviceRole Area { get; set; }
		public string? CustomAreaName { get; set; }
		public int PrioritySeconds { get; set; }
		public List<KdsExtraDto> Extras { get; set; } = new();
	}

	public class KdsExtraDto
	{
		public string Name { get; set; } = string.Empty;
		public int Quantity { get; set; }
		public decimal UnitPrice { get; set; }
	}
}
