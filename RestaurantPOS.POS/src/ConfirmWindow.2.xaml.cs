/*
 * Modal yes/no confirmation dialog with an optional taller layout and a red "danger" style. The
 * static Show helper builds the dialog, sets its owner, shows it and turns the result into a bool.
 */
using System.Windows;
using System.Windows.Media;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

public partial class ConfirmWindow : Window
{
    public ConfirmWindow(string message, string title, bool danger = false, bool tall = false)
    {
        InitializeComponent();
        TitleText.Text    = title;
        MessageText.Text  = message;
        FlowDirection     = LocalizationManager.CurrentLanguage == "ar"
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        if (tall) Height = 380;
        // Danger sets both dimensions, so it overrides tall: with both flags set the window is 620
        // by 350.
        if (danger)
        {
            Width  = 620;
            Height = 350;
            ApplyDangerAppearance();
        }
    }

    private void ApplyDangerAppearance()
    {
        HeaderBorder.Background     = new SolidColorBrush(Color.FromRgb(220, 38,  38));   // red
        HeaderIconBorder.Background = new SolidColorBrush(Color.FromRgb(239, 68,  68));   // lighter red
        HeaderIcon.Text             = "\uEA39";
        HeaderSubtitleText.Foreground = new SolidColorBrush(Color.FromRgb(254, 226, 226)); // soft pink text
        YesButton.Background        = new SolidColorBrush(Color.FromRgb(220, 38,  38));   // red Yes button
    }

    private void YesButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void NoButton_Click (object sender, RoutedEventArgs e) => DialogResult = false;

    public static bool Show(Window owner, string message, string title, bool danger = false, bool tall = false)
    {
        var win = new ConfirmWindow(message, title, danger, tall);
        // With a null owner the dialog is shown without an owner.
        if (owner != null) win.Owner = owner;
        // Closing the window without pressing a button gives a null result, which counts as false.
        return win.ShowDialog() == true;
    }
}
