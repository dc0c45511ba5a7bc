using System;
using System.Collections.Generic;

namespace RestaurantPOS.Core.Models
{
    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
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

        public List<ProductExtra> Extras { get; set; } = new();
        public List<ProductExtraGroup> ExtraGroups { get; set; } = new();
    }
}
