/*
 * A named delivery area of a restaurant, with its fee and an active flag.
 */
namespace RestaurantPOS.Domain;

public class DeliveryZone
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public string Name { get; set; } = "";
    public decimal DeliveryFee { get; set; }
    public bool IsActive { get; set; } = true;
}
