/*
 * Collects named glyph code points and two attached properties for placing them on controls. Glyph
 * stores the code point string, and its change callback keeps HasGlyph in step: true for any
 * non-empty new value, and false when Glyph is set back to null or empty. HasGlyph exposes only a
 * getter here, so within this class it changes only through that callback.
 */
using System.Windows;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Segoe MDL2 glyph code points for the modern POS theme, plus attached Glyph and HasGlyph
/// properties for putting them on controls.
/// </summary>
public static class ModernIcon
{
    public const string Add = "\uE710";
    public const string Cancel = "\uE711";
    public const string Edit = "\uE70F";
    public const string Settings = "\uE713";
    public const string Save = "\uE74E";
    public const string Delete = "\uE74D";
    public const string Print = "\uE749";
    public const string Refresh = "\uE72C";
    public const string Search = "\uE721";
    public const string Back = "\uE72B";
    public const string Accept = "\uE73E";
    public const string Payment = "\uE8C7";
    public const string Download = "\uE896";
    public const string Upload = "\uE898";
    public const string Folder = "\uE838";
    public const string Help = "\uE897";
    public const string Globe = "\uE774";
    public const string Copy = "\uE8C8";
    public const string Mail = "\uE715";
    public const string Link = "\uE71B";

    /// <summary>
    /// The callback fires only on a change, so an untouched Glyph keeps its empty default while
    /// HasGlyph keeps its own default of false, and the two already agree before any set.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(ModernIcon),
            new PropertyMetadata(string.Empty,
                (d, e) => d.SetValue(HasGlyphProperty, !string.IsNullOrEmpty(e.NewValue as string))));

    public static readonly DependencyProperty HasGlyphProperty =
        DependencyProperty.RegisterAttached("HasGlyph", typeof(bool), typeof(ModernIcon), new PropertyMetadata(false));

    public static string GetGlyph(DependencyObject target) => (string)target.GetValue(GlyphProperty);

    public static void SetGlyph(DependencyObject target, string value) => target.SetValue(GlyphProperty, value);

    public static bool GetHasGlyph(DependencyObject target) => (bool)target.GetValue(HasGlyphProperty);
}
