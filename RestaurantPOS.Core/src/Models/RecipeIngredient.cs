/*
 * Ties a Recipe to an InventoryItem together with a quantity stored as decimal(10,3), so
 * fractional amounts such as 0.125 keep all three places.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models
{
    public class RecipeIngredient
    {
        public int Id { get; set; }
        public int RecipeId { get; set; }
        public int InventoryItemId { get; set; }
        
        [Column(TypeName = "decimal(10,3)")]
        public decimal Quantity { get; set; } // Units of InventoryItem to consume per item sold

        [ForeignKey("RecipeId")]
        public virtual Recipe Recipe { get; set; } = null!;

        [ForeignKey("InventoryItemId")]
        public virtual InventoryItem InventoryItem { get; set; } = null!;
    }
}
