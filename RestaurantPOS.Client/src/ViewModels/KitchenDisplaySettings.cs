/*
 * Holds changeable kitchen display options, defaulting to three order columns, font size 18 and
 * "Prioridad" sorting, with rush mode off.
 */
namespace RestaurantPOS.Client.ViewModels;

public sealed class KitchenDisplaySettings
{
    public bool RushMode { get; set; }
    public int OrderColumnCount { get; set; } = 3;
    public double TicketFontSize { get; set; } = 18;
    public string PreparationSortMode { get; set; } = "Prioridad";
}
