using System.Windows;

namespace RestaurantPOS.Client.Views
{
    /// <summary>
    /// Asks for a cashier's new password and an administrator's credentials; UsersViewModel
    /// checks the administrator and the password's length (UsersView).
    /// </summary>
    public partial class ChangeCashierPasswordWindow : Window
    {
        public string AdminUsername { get; private set; } = string.Empty;
        public string AdminPassword { get; private set; } = string.Empty;
        public string NewPassword { get; private set; } = string.Empty;

        public ChangeCashierPasswordWindow(string cashierName)
        {
            InitializeComponent();
            CashierNameText.Text = cashierName;
            NewPasswordBox.Focus();
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            NewPassword = NewPasswordBox.Password;
            AdminUsername = AdminUsernameBox.Text.Trim();
            AdminPassword = AdminPasswordBox.Password;
            DialogResult = true;
        }
    }
}
