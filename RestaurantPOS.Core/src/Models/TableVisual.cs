/*
 * Drawing details for one table, keyed by TableId: its shape (square by default), rotation, label
 * offset and last update time.
 */
namespace RestaurantPOS.Core.Models;

public class TableVisual
{
    public int Id { get; set; }
    public int TableId { get; set; }
    public TableShape Shape { get; set; } = TableShape.Square;
    public double Rotation { get; set; }
    public double LabelOffsetX { get; set; }
    public double LabelOffsetY { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
