/*
 * A restaurant's product category, with a sort order, active and deleted flags, and a kitchen
 * exclusion flag.
 */
namespace RestaurantPOS.Domain;

public class ProductCategory
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
    public bool ExcludeFromKitchen { get; set; }
}
