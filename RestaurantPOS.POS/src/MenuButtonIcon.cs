/*
 * Declares an attached string property named Glyph that any element can carry; unlike ModernIcon's
 * Glyph it has no change callback, and it defaults to the same code point as ModernIcon.Accept
 * rather than to empty.
 */
using System.Windows;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Attached property carrying a menu tile's Segoe MDL2 glyph.
/// </summary>
public static class MenuButtonIcon
{
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached(
            "Glyph",
            typeof(string),
            typeof(MenuButtonIcon),
            new PropertyMetadata("\uE73E"));

    public static string GetGlyph(DependencyObject target) => (string)target.GetValue(GlyphProperty);

    public static void SetGlyph(DependencyObject target, string value) => target.SetValue(GlyphProperty, value);
}
