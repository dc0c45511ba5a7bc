/*
 * Position, size and rotation of an item placed on a layout.
 */
namespace RestaurantPOS.Client.ViewModels;

public interface ILayoutItem
{
    double X { get; set; }
    double Y { get; set; }
    double Width { get; set; }
    double Height { get; set; }
    double Rotation { get; set; }
}
