/*
 * Declares an attached string property, Glyph, that any element can carry, read and written
 * through GetGlyph and SetGlyph, with a fixed default character when unset.
 */
using System.Windows;

namespace RestaurantPOS.POS.Views;

public static class DeliveryButtonIcon
{
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached(
            "Glyph",
            typeof(string),
            typeof(DeliveryButtonIcon),
            new PropertyMetadata("\uE73E"));

    public static string GetGlyph(DependencyObject target)
    {
        return (string)target.GetValue(GlyphProperty);
    }

    public static void SetGlyph(DependencyObject target, string value)
    {
        target.SetValue(GlyphProperty, value);
    }
}
