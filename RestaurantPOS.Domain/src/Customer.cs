/*
 * A restaurant's customer record: contact and address fields, a percentage discount, an optional
 * block with its reason, and a count of loyalty points spent.
 */
namespace RestaurantPOS.Domain;

public class Customer
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public string FullName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string? Email { get; set; }
    public string Street { get; set; } = "";
    public string HouseNumber { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string City { get; set; } = "";
    public string? Notes { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public decimal DiscountPercent { get; set; }
    public DateOnly? BirthDate { get; set; }
    public bool IsBlocked { get; set; }
    public string? BlockReason { get; set; }
    /// <summary>
    /// Only points spent are a field here; no points balance is stored on the customer.
    /// </summary>
    public int LoyaltyPointsUsed { get; set; }
}
