using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Extra que se puede agregar a un producto; puede pertenecer a un grupo de extras.
/// </summary>
public class Extra
{
    public int Id { get; set; }
    public Guid GlobalId { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;

    [Column(TypeName = "decimal(10,2)")]
    public decimal Price { get; set; }

    public bool IsActive { get; set; } = true;

    public int? ExtraGroupId { get; set; }
    public virtual ExtraGroup? ExtraGroup { get; set; }
}
