namespace RestaurantPOS.Domain;

public class DeliveryDriver
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>Cash a driver handed in for one day.</summary>
public class DriverSettlement
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public Guid DriverId { get; set; }
    public string DriverName { get; set; } = "";
    public DateOnly Day { get; set; }
    public int Deliveries { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal HandedIn { get; set; }
    public string? Note { get; set; }
    public string? CreatedByName { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Handed in less expected: above zero the driver paid in too much.</summary>
    public decimal Difference => HandedIn - ExpectedCash;
}
