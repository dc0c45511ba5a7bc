/*
 * A customer record: Name is required, and new customers start active with CreatedAt set to the
 * local time.
 */
using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models;

public class Customer
{
    public int Id { get; set; }

    [Required]
    [MaxLength(120)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(40)]
    public string Phone { get; set; } = string.Empty;

    [MaxLength(250)]
    public string Address { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
