/*
 * Entity for a product category that can nest: ParentCategoryId and ParentCategory point one level
 * up, Subcategories lists the children, and Products lists the products filed under it.
 */
using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models;

public class Category
{
    public int Id { get; set; }
    /// <summary>
    /// Every new instance gets a fresh Guid, separate from the database Id.
    /// </summary>
    public Guid GlobalId { get; set; } = Guid.NewGuid();

    [Required]
    [MaxLength(50)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(200)]
    public string? Description { get; set; }

    /// <summary>
    /// Seven characters fit a '#RRGGBB' value like the default.
    /// </summary>
    [MaxLength(7)]
    public string ColorHex { get; set; } = "#5C2D91";

    public int? ParentCategoryId { get; set; }
    public virtual Category? ParentCategory { get; set; }
    public virtual ICollection<Category> Subcategories { get; set; } = new List<Category>();

    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    // Navigation
    public virtual ICollection<Product> Products { get; set; } = new List<Product>();
}
