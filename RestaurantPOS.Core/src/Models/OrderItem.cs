/*
 * One line of an order: a product, a quantity and a unit price stored as decimal(10,2), with an
 * optional custom name, notes, extras and redirect area name. Status and SendState both start at
 * Pending.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models
{
    public class OrderItem
    {
        public int Id { get; set; }
        public int OrderId { get; set; }
        public int? OriginTableId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        [Column(TypeName = "decimal(10,2)")]
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// When this is not null or whitespace, DisplayName shows it in place of the product name.
        /// </summary>
        [MaxLength(150)]
        public string? CustomName { get; set; }
        public string? Notes { get; set; }
        public ItemStatus Status { get; set; } = ItemStatus.Pending;
        public SendState SendState { get; set; } = SendState.Pending;
        [MaxLength(100)]
        public string? RedirectAreaName { get; set; }

        [ForeignKey("OrderId")]
        public virtual Order Order { get; set; } = null!;

        [ForeignKey("ProductId")]
        public virtual Product Product { get; set; } = null!;

        /// <summary>
        /// Starts as an empty list, so extras can be added to a new line without a null check.
        /// </summary>
        public virtual ICollection<OrderItemExtra> Extras { get; set; } = new List<OrderItemExtra>();

        // This property is excluded from the database but can be used in the UI
        [NotMapped]
        public string DisplayName => !string.IsNullOrWhiteSpace(CustomName) ? CustomName : (Product?.Name ?? string.Empty);

        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
