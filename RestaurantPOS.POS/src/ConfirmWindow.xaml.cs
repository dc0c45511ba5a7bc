/*
 * A modal yes/no dialog with an optional danger style and a taller layout. The static Show helper
 * opens it and returns true only when the user clicks Yes.
 */
using System.Windows;
using System.Windows.Media;
using RestaurantPOS.POS.Localization;
using Wpf = System.Windows;

namespace RestaurantPOS.POS.Views;

public partial class ConfirmWindow : Window
{
    public ConfirmWindow(string message, string title, bool danger = false, bool tall = false)
    {
        InitializeComponent();

        TitleText.Text = title;
        MessageText.Text = message;

        FlowDirection = LocalizationManager.CurrentLanguage == "ar"
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

        // When danger is also set, the danger size below replaces this height.
        if (tall)
            Height = 380;

        if (danger)
        {
            Width = 620;
            Height = 350;
            ApplyDangerAppearance();
        }
    }

    private void ApplyDangerAppearance()
    {
        HeaderBorder.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
        HeaderIconBorder.Background = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
        // Replaces the header glyph for the danger style.
        HeaderIcon.Text = "\uEA39";
        HeaderSubtitleText.Foreground = new SolidColorBrush(Color.FromRgb(0xFE, 0xE2, 0xE2));
        YesButton.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// A null owner is allowed and leaves the dialog unowned. Closing it without clicking Yes or No
    /// gives a null result, which also counts as false.
    /// </summary>
    public static bool Show(Window owner, string message, string title, bool danger = false, bool tall = false)
    {
        var win = new ConfirmWindow(message, title, danger, tall);
        if (owner != null)
            win.Owner = owner;
        return win.ShowDialog() == true;
    }
}
