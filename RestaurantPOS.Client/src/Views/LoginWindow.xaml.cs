/*
 * Code-behind for the login window. It takes a LoginViewModel as DataContext, runs its
 * InitializeAsync once the window loads, and copies each password box's text into the view model
 * on every change. This lets the view model read values that the XAML does not bind.
 */
using System.Windows;
using RestaurantPOS.Client.ViewModels;

namespace RestaurantPOS.Client.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow(LoginViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// async void Loaded handler, so initialization starts after the window is shown and does
        /// not block construction.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginViewModel vm)
            {
                await vm.InitializeAsync();
            }
        }

        /// <summary>
        /// Fires on each keystroke, so vm.Password always matches the box.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginViewModel vm && sender is System.Windows.Controls.PasswordBox pb)
            {
                vm.Password = pb.Password;
            }
        }

        /// <summary>
        /// Same as the password box, but copies into ConfirmationPassword.
        /// </summary>
        private void ConfirmationPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginViewModel vm && sender is System.Windows.Controls.PasswordBox pb)
            {
                vm.ConfirmationPassword = pb.Password;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
