using System.Printing;
using System.Windows;

namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Superficie imprimible real de un PrintQueue, expresada en DIPs de WPF.
/// PageWidth es el ancho del rollo; ContentWidth ya está reducido por el
/// padding izquierdo y derecho (zona no imprimible más margen seguro).
/// </summary>
public readonly record struct PrinterPageLayout(
    double PageWidth,
    double ContentWidth,
    double LeftPadding,
    double RightPadding)
{
    /// <summary>
    /// Padding applies only horizontally; vertical page padding is always zero, so the roll length
    /// is left to pagination.
    /// </summary>
    public Thickness PagePadding => new(LeftPadding, 0, RightPadding, 0);
}
