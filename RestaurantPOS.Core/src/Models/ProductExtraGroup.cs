/*
 * Join row that links one Product to one ExtraGroup through their ids and navigation properties.
 */
namespace RestaurantPOS.Core.Models
{
    public class ProductExtraGroup
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int ExtraGroupId { get; set; }

        public virtual Product Product { get; set; } = null!;
        public virtual ExtraGroup ExtraGroup { get; set; } = null!;
    }
}
