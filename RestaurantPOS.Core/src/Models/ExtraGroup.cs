/*
 * Entity for a group of extras with selection limits; by default a group is optional, allows zero
 * to one choice, and has DisplayOrder 0.
 */
using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models;

public class ExtraGroup
{
    public int Id { get; set; }
    public Guid GlobalId { get; set; } = Guid.NewGuid();

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty;

    public bool IsRequired { get; set; } = false;
    public int MinSelections { get; set; } = 0;
    public int MaxSelections { get; set; } = 1;
    public int DisplayOrder { get; set; } = 0;
    public bool IsActive { get; set; } = true;
}
