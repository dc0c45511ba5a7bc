/*
 * One recipe line that ties an inventory item and a quantity, kept to three decimal places, to a
 * reference id whose kind is given by a required Type of up to 20 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models
{
    public class RecipeDetail
    {
        public int Id { get; set; }
        public int ReferenceId { get; set; }
        public int InventoryItemId { get; set; }
        
        [Required]
        [MaxLength(20)]
        public string Type { get; set; } = string.Empty;

        [Column(TypeName = "decimal(10,3)")]
        public decimal Quantity { get; set; }

        [ForeignKey("InventoryItemId")]
        public virtual InventoryItem InventoryItem { get; set; } = null!;

        /// <summary>
        /// Quantity times the item's CostPerUnit, so 0.250 at 8.00 gives 2.00. When InventoryItem
        /// is null the cost is 0.
        /// </summary>
        [NotMapped]
        public decimal Cost => InventoryItem == null ? 0 : Quantity * InventoryItem.CostPerUnit;
    }
}
