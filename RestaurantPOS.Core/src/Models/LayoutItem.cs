/*
 * Entity placing one item on a named salon floor plan by position, size and rotation; new items
 * are 40 by 40, unrotated, in the salon "Principal".
 */
namespace RestaurantPOS.Core.Models;

public class LayoutItem
{
    public int Id { get; set; }

    public LayoutItemType Type { get; set; }

    public double XPosition { get; set; }

    public double YPosition { get; set; }

    public double Width { get; set; } = 40;

    public double Height { get; set; } = 40;

    public double Rotation { get; set; } = 0;

    public string SalonName { get; set; } = "Principal";

    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
