/*
 * Builds a fixed-width modal dialog that shows one message beside an icon inside a rounded,
 * bordered panel, with a single close button below it. The message type picks the panel colour,
 * the text and border colour, and the glyph. The window title and the button text come from
 * application resources through L.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// The outcome of Save Table in a colored panel: green for success, gold for information, red for
/// an error. Close or Escape dismisses it.
/// </summary>
public sealed class SaveTableMessageWindow : Window
{
    public SaveTableMessageWindow(string message, SaveTableMessageType type)
    {
        // Any value other than Success or Error, including one outside the enum, falls to the last
        // arm, so the information look is the default; the tuple is background, ink for text and
        // border, and glyph.
        var (fill, ink, glyph) = type switch
        {
            SaveTableMessageType.Success => ("#DCEFE3", "#2F7A4A", "\uE73E"),
            SaveTableMessageType.Error => ("#F6DCD6", "#B0412F", "\uE783"),
            _ => ("#FBEBD2", "#7A4F10", "\uE946")
        };

        Title = L("SaveTable_Button");
        Width = 440;
        // Only the width is fixed, so a long message wraps in its TextBlock and the window grows
        // downwards to fit it.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // CenterOwner centres the dialog over its Owner, which the caller has to set before
        // showing it.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = CustomerCardText.Brush("#FBF8F3");
        CustomerCardText.Directions(this);

        var row = new DockPanel();
        row.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 28,
            Foreground = CustomerCardText.Brush(ink),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        });
        row.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = CustomerCardText.Brush(ink),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });

        var close = new Button
        {
            Content = L("Common_Close"),
            MinWidth = 120,
            Height = 42,
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // The shared style is applied only when the resource is found; otherwise the button keeps
        // its plain look with the sizes set above.
        if (TryFindResource("ModernPrimaryButton") is Style style) close.Style = style;
        // Setting DialogResult closes a window that was opened with ShowDialog.
        close.Click += (_, _) => DialogResult = true;

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(new Border
        {
            Background = CustomerCardText.Brush(fill),
            BorderBrush = CustomerCardText.Brush(ink),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18),
            Child = row
        });
        body.Children.Add(close);
        Content = body;
    }

    /// <summary>
    /// Looks the key up in the application's resources and falls back to the key itself, so a key
    /// with no resource shows its name rather than nothing.
    /// </summary>
    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
}
