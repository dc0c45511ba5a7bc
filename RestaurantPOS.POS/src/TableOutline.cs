/*
 * A WPF Shape that draws a table as an ellipse, a rounded rectangle or a triangle filling its
 * actual size, chosen by the TableShape dependency property. The property is registered with
 * AffectsRender, so setting it redraws the outline without further calls. Sizes come from
 * ActualWidth and ActualHeight, so the geometry follows layout.
 */
namespace RestaurantPOS.POS.Views;

using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using RestaurantPOS.Domain;

/// <summary>
/// Draws a table's silhouette: circle, square or triangle.
/// </summary>
public sealed class TableOutline : Shape
{
    /// <summary>
    /// Defaults to Square when no value is set.
    /// </summary>
    public static readonly DependencyProperty TableShapeProperty =
        DependencyProperty.Register(nameof(TableShape), typeof(TableShape), typeof(TableOutline),
            new FrameworkPropertyMetadata(TableShape.Square, FrameworkPropertyMetadataOptions.AffectsRender));

    public TableShape TableShape
    {
        get => (TableShape)GetValue(TableShapeProperty);
        set => SetValue(TableShapeProperty, value);
    }

    protected override Geometry DefiningGeometry
    {
        get
        {
            // A one-unit margin on every side so the outline's stroke is not cut off
            var area = new Rect(1, 1, Math.Max(0, ActualWidth - 2), Math.Max(0, ActualHeight - 2));
            switch (TableShape)
            {
                case TableShape.Circle:
                    return new EllipseGeometry(area);
                case TableShape.Square:
                    // Square tables get 8-unit rounded corners.
                    return new RectangleGeometry(area, 8, 8);
                // Triangle and any other enum value fall through here.
                default:
                    var triangle = new StreamGeometry();
                    using (var context = triangle.Open())
                    {
                        // The apex sits at the top centre and the base along the area's bottom; at
                        // 100 by 80 the points are (50, 1), (99, 79) and (1, 79).
                        context.BeginFigure(new Point(ActualWidth / 2, 1), isFilled: true, isClosed: true);
                        context.LineTo(new Point(area.Right, area.Bottom), true, false);
                        context.LineTo(new Point(area.Left, area.Bottom), true, false);
                    }
                    // Freezing makes the geometry read-only, as WPF requires before a Freezable
                    // can be used across threads.
                    triangle.Freeze();
                    return triangle;
            }
        }
    }
}
