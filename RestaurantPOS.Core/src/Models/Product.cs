using System;
using System.Collections.Generic;

namespace RestaurantPOS.Core.Models
{
    public class Product
    {
        public int Id { get; set; }
        /// <summary>
        /// Identidad estable del producto entre bases de datos, aparte del Id numérico.
        /// </summary>
        public Guid GlobalId { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public decimal Price { get; set; }
        
        public int CategoryId { get; set; }
        public Category Category { get; set; } = null!;

        public KitchenArea KitchenArea { get; set; }
        /// <summary>
        /// When set and not blank, this name takes precedence over KitchenArea for display and
        /// sorting; KitchenArea then holds the enum default.
        /// </summary>
        public string? CustomAreaName { get; set; }
        public string? ImagePath { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// How a sale takes stock: None takes nothing, Recipe takes the RecipeDetails of type
        /// "producto", Direct takes one StockInventoryItemId unit per unit sold.
        /// </summary>
        public InventoryType InventoryType { get; set; } = InventoryType.None;
        public int? StockInventoryItemId { get; set; }

        public List<ProductExtra> Extras { get; set; } = new();
        public List<ProductExtraGroup> ExtraGroups { get; set; } = new();
    }
}
