/*
 * Join row that links one Product to one Extra through their ids and navigation properties.
 */
namespace RestaurantPOS.Core.Models
{
    public class ProductExtra
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int ExtraId { get; set; }

        public virtual Product Product { get; set; } = null!;
        public virtual Extra Extra { get; set; } = null!;
    }
}
