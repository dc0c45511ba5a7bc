using System.Windows;
using RestaurantPOS.Infrastructure.Licensing;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// This computer's machine code, the licence state, and the entry of a key, which LicenseService
/// checks and installs.
/// </summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.CurrentFlowDirection;
        MachineCodeTextBox.Text = LicenseService.MachineCode;
        ShowStatus();
    }

    private void ShowStatus()
    {
        var status = LicenseService.GetStatus();
        var text = status.State switch
        {
            LicenseState.Trial => string.Format(L("License_StateTrial"), status.DaysLeft),
            LicenseState.Active => string.Format(L("License_StateActive"), status.ValidUntil?.ToString("yyyy-MM-dd")),
            LicenseState.Grace => string.Format(L("License_StateGrace"), status.DaysLeft),
            LicenseState.Expired => L("License_StateExpired"),
            _ => L("License_StateClockProblem")
        };
        if (!string.IsNullOrWhiteSpace(status.LicensedTo))
            text += "\n" + string.Format(L("License_LicensedTo"), status.LicensedTo);
        StatusTextBlock.Text = text;
        StatusTextBlock.Foreground = (System.Windows.Media.Brush)FindResource(status.CanWrite ? "BrushInk" : "BrushRose");
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Activate answers null when the key was installed, else the key of the reason it was refused.
        var refusal = LicenseService.Activate(KeyTextBox.Text);
        MessageTextBlock.Text = refusal is null ? L("License_Activated") : L(refusal);
        MessageTextBlock.Foreground = (System.Windows.Media.Brush)FindResource(refusal is null ? "BrushMint" : "BrushRose");
        MessageTextBlock.Visibility = Visibility.Visible;
        if (refusal is null) KeyTextBox.Clear();
        ShowStatus();
    }

    private static string L(string key) =>
        System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
}
