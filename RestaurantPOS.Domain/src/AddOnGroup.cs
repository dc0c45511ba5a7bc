/*
 * Add-on groups, their options, and the rows that attach a group to a product. A group owns its
 * options through GroupId. A product reaches a group only through a ProductAddOnGroup row, which
 * AppDbContext keys on the product and group pair, so each pair is linked once.
 */
namespace RestaurantPOS.Domain;

public class AddOnGroup
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public string Name { get; set; } = "";
    public bool IsMandatory { get; set; }
    /// <summary>
    /// Selection bounds are plain integers; nothing here checks them against each other or against
    /// Options.
    /// </summary>
    public int MinSelect { get; set; }
    public int MaxSelect { get; set; }
    public int SortOrder { get; set; }
    public bool IsDeleted { get; set; }
    public List<AddOnOption> Options { get; set; } = [];
}

public class AddOnOption
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Links a product to an add-on group.</summary>
public class ProductAddOnGroup
{
    public Guid ProductId { get; set; }
    public Guid GroupId { get; set; }
    public int SortOrder { get; set; }
}
