using System.Windows;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

/// <summary>User name and password; on success the user is signed in and MainWindow opens.</summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.CurrentFlowDirection;
        UsernameTextBox.Focus();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorTextBlock.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(UsernameTextBox.Text) || string.IsNullOrEmpty(PasswordInput.Password))
        {
            ShowError(L("Login_EmptyFields"));
            return;
        }

        LoginButton.IsEnabled = false;
        try
        {
            using var scope = App.CreateScope();
            if (!await CurrentUserSession.SignInAsync(scope.ServiceProvider, UsernameTextBox.Text, PasswordInput.Password))
            {
                PasswordInput.Clear();
                ShowError(L("Login_Failed"));
                return;
            }

            var main = new MainWindow();
            System.Windows.Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ErrorTextBlock.Text = message;
        ErrorTextBlock.Visibility = Visibility.Visible;
    }

    private static string L(string key) =>
        System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
}
