using System.Windows;

namespace RestaurantPOS.Client.Views
{
    /// <summary>
    /// Asks for an administrator's username and password to authorise one action; the caller
    /// checks the credentials (AdminAuthorizationService, ReportsViewModel).
    /// </summary>
    public partial class AdminAuthorizationWindow : Window
    {
        public string AdminUsername { get; private set; } = string.Empty;
        public string AdminPassword { get; private set; } = string.Empty;

        public AdminAuthorizationWindow(string action)
        {
            InitializeComponent();
            ActionText.Text = action;
            UsernameBox.Focus();
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            AdminUsername = UsernameBox.Text.Trim();
            AdminPassword = PasswordBox.Password;
            DialogResult = true;
        }
    }
}
