/*
 * Adds a show-password toggle to any PasswordBox whose template defines three named parts: a
 * ToggleButton, a plain TextBox and the content host. Setting Enabled to true wires the parts once
 * the box is loaded. Checking the toggle copies the password into the TextBox and swaps which
 * element is visible, and unchecking swaps back. While the TextBox is showing, edits in either
 * control are copied to the other.
 */
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.POS.Views;

// يضيف زر العين لكل PasswordBox: الإظهار يبدّل بين حقل كلمة المرور ونص عادي في القالب.
// يلتقط أجزاء القالب بعد ApplyTemplate.
public static class PasswordReveal
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PasswordReveal), new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);

    /// <summary>
    /// Private marker set on a box once its handlers are attached, so a second Loaded event does
    /// not attach them again.
    /// </summary>
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(PasswordReveal), new PropertyMetadata(false));

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a PasswordBox receiving the value true is handled. Any other element, and a change
        // back to false, is ignored.
        if (d is not PasswordBox box || e.NewValue is not true) return;
        // The Loaded subscription covers boxes that are not loaded yet. The direct call covers a
        // box that is already loaded.
        box.Loaded += (_, _) => Hook(box);
        if (box.IsLoaded) Hook(box);
    }

    private static void Hook(PasswordBox box)
    {
        if ((bool)box.GetValue(HookedProperty)) return;
        // The template is applied first so that FindName can see its parts. If any part is
        // missing, the method returns without setting the marker, so a later Loaded event tries
        // again.
        box.ApplyTemplate();
        if (box.Template.FindName("PART_Reveal", box) is not System.Windows.Controls.Primitives.ToggleButton reveal) return;
        if (box.Template.FindName("PART_Plain", box) is not TextBox plain) return;
        if (box.Template.FindName("PART_ContentHost", box) is not FrameworkElement host) return;

        box.SetValue(HookedProperty, true);

        reveal.Checked += (_, _) =>
        {
            // إظهار: ننسخ كلمة المرور إلى النص العادي ونُظهر النص.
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
            // The inequality check stops the TextChanged and PasswordChanged handlers from
            // endlessly setting each other's text.
            if (plain.Visibility == Visibility.Visible && box.Password != plain.Text)
                box.Password = plain.Text;
        };
        box.PasswordChanged += (_, _) =>
        {
            if (plain.Visibility == Visibility.Visible && plain.Text != box.Password)
                plain.Text = box.Password;
        };
    }
}
