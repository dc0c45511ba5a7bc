using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// "Show password" attached behaviour for PasswordBox controls: set <c>Enabled="true"</c>.
/// If the box's template has a toggle (PART_Reveal) and a plain TextBox (PART_Plain), checking
/// the toggle swaps the masked field for the plain text. Both fields stay in sync while it is shown.
/// </summary>
public static class PasswordReveal
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PasswordReveal),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Private marker on each box recording that the template parts were found and handlers
    /// attached.
    /// </summary>
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(PasswordReveal),
            new PropertyMetadata(false));

    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Turning the property off does nothing; handlers stay attached once hooked.
        if (d is not PasswordBox box || e.NewValue is not true) return;
        // The template isn't built until layout; hook both paths (Loaded may have passed).
        box.Loaded += (_, _) => Hook(box);
        if (box.IsLoaded) Hook(box);
    }

    private static void Hook(PasswordBox box)
    {
        // Hook can run twice (Loaded fires again after a reparent, and directly when already
        // loaded); this flag keeps the handlers from being attached more than once.
        if ((bool)box.GetValue(HookedProperty)) return;
        // Forces the template so the named parts exist before FindName; without all three parts
        // the box is left as a plain PasswordBox and not marked hooked.
        box.ApplyTemplate();
        if (box.Template.FindName("PART_Reveal", box) is not ToggleButton { } reveal
            || box.Template.FindName("PART_Plain", box) is not TextBox plain
            || box.Template.FindName("PART_ContentHost", box) is not FrameworkElement host)
            return;

        box.SetValue(HookedProperty, true);

        reveal.Checked += (_, _) =>
        {
            // Copy before showing so the plain field opens with the current password, then put the
            // caret at its end.
            plain.Text = box.Password;
            plain.Visibility = Visibility.Visible;
            host.Visibility = Visibility.Collapsed;
            plain.Focus();
            plain.CaretIndex = plain.Text.Length;
        };
        reveal.Unchecked += (_, _) =>
        {
            plain.Visibility = Visibility.Collapsed;
            host.Visibility = Visibility.Visible;
            box.Focus();
        };
        plain.TextChanged += (_, _) =>
        {
            // Only while the plain field is shown; together with the inequality check this stops
            // the two change handlers from setting each other in a loop.
            if (plain.Visibility == Visibility.Visible && box.Password != plain.Text)
                box.Password = plain.Text;
        };
        box.PasswordChanged += (_, _) =>
        {
            if (plain.Visibility == Visibility.Visible && plain.Text != box.Password)
                plain.Text = box.Password;   // external changes show too
        };
    }
}
