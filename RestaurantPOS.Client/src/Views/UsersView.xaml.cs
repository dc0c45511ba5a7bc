/*
 * Code-behind for a WPF user-management panel that hands button clicks and grid edits to the
 * UsersViewModel found in DataContext; every handler except the password toggles does nothing when
 * DataContext is not that view model. The password lives in two controls, a masked PasswordBox and
 * a plain TextBox, and only one is visible at a time. The toggle and text-change handlers keep
 * their contents in step, the save handler reads whichever is showing, and save, edit and cancel
 * all clear both controls. A cashier password change collects admin credentials in a modal dialog
 * before calling the view model.
 */
using System.Windows;
using System.Windows.Controls;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Views
{
    public partial class UsersView : UserControl
    {
        public UsersView()
        {
            InitializeComponent();
        }

        private async void AddUser_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is UsersViewModel vm)
            {
                // obtener contraseña desde PasswordBox/TextBox visible
                string pwd = this.PwdBox.Visibility == Visibility.Visible ? this.PwdBox.Password : this.PwdText.Text;
                // The save methods below take no password argument, so the view model property
                // must be set before either call.
                vm.Contrasena = pwd;

                // Si estamos editando un usuario existente, guardar cambios; en caso contrario, agregar
                if (vm.IsEditingUser)
                {
                    await vm.GuardarEdicionUsuarioAsync();
                }
                else
                {
                    await vm.AgregarUsuarioSistemaAsync();
                }
                // Clearing runs only after the awaited save returns; if the save throws, the typed
                // password stays in the boxes.
                PwdBox.Clear();
                PwdText.Clear();
            }
        }

        private void OnEditUser_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the row's User, so clicks from anything not
            // bound to a User are ignored.
            if (this.DataContext is UsersViewModel vm && sender is Button button && button.DataContext is User user)
            {
                vm.EditarUsuario(user);
                // limpiar las cajas de contraseña
                this.PwdBox.Clear();
                this.PwdText.Clear();
            }
        }

        private void CancelEditUser_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is UsersViewModel vm)
            {
                vm.CancelarEdicionUsuario();
                this.PwdBox.Clear();
                this.PwdText.Clear();
            }
        }

        private async void OnAddWaiter_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is UsersViewModel vm)
            {
                await vm.AgregarMeseroAsync();
            }
        }

        // Toggle password visibility handlers
        private void TogglePwd_Checked(object sender, RoutedEventArgs e)
        {
            // Copying before the switch makes the revealed text match what was typed. PwdText is
            // still collapsed at this point, so the TextChanged handler skips its write-back.
            PwdText.Text = PwdBox.Password;
            PwdBox.Visibility = Visibility.Collapsed;
            PwdText.Visibility = Visibility.Visible;
        }

        private void TogglePwd_Unchecked(object sender, RoutedEventArgs e)
        {
            // Copying back keeps any edits made while the plain text box was showing.
            PwdBox.Password = PwdText.Text;
            PwdBox.Visibility = Visibility.Visible;
            PwdText.Visibility = Visibility.Collapsed;
        }

        private void PwdText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only typing into the shown text box is mirrored into the PasswordBox. Programmatic
            // fills while the box is collapsed are skipped.
            if (PwdText.Visibility == Visibility.Visible)
            {
                PwdBox.Password = PwdText.Text;
            }
        }

        private void OnUsersCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // The column is matched by its header text, so renaming the "Activo" header would
            // silently disable this handler.
            if (e.Column.Header?.ToString() == "Activo" && DataContext is UsersViewModel vm && e.Row.Item is User user)
            {
                // Diferir ejecución para que el binding `TwoWay` ya haya actualizado
                // la propiedad `IsActive` antes de ejecutar la lógica.
                this.Dispatcher.BeginInvoke(new System.Action(async () =>
                {
                    await vm.SetActivoAsync(user, user.IsActive);
                }));
            }
        }

        private void OnWaitersCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Same as the users grid, with the same deferral so IsActive already holds the edited
            // value.
            if (e.Column.Header?.ToString() == "Activo" && DataContext is UsersViewModel vm && e.Row.Item is User user)
            {
                this.Dispatcher.BeginInvoke(new System.Action(async () =>
                {
                    await vm.SetActivoAsync(user, user.IsActive);
                }));
            }
        }

        private async void OnDeleteUser_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is UsersViewModel vm && sender is Button button && button.DataContext is User user)
            {
                await vm.EliminarUsuarioAsync(user);
            }
        }

        private async void OnDeleteWaiter_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is UsersViewModel vm && sender is Button btn && btn.DataContext is User user)
            {
                await vm.EliminarMeseroAsync(user);
            }
        }

        private async void OnReactivateUser_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is UsersViewModel vm && sender is Button btn && btn.DataContext is User user)
            {
                await vm.ReactivarUsuarioAsync(user);
            }
        }

        private async void ChangeCashierPassword_Click(object sender, RoutedEventArgs e)
        {
            // Returns early unless a user is selected and that user's Role is Cashier.
            if (DataContext is not UsersViewModel vm || vm.SelectedUsuarioSistema is not User selectedUser || selectedUser.Role != UserRole.Cashier)
                return;

            var window = new ChangeCashierPasswordWindow(selectedUser.FullName)
            {
                Owner = Window.GetWindow(this)
            };

            // A cancelled or closed dialog returns false or null, and nothing is changed.
            if (window.ShowDialog() != true)
                return;

            // The admin username and password from the dialog go along with the new password. A
            // false result shows no message here.
            var ok = await vm.CambiarContrasenaCajeroAsync(selectedUser, window.AdminUsername, window.AdminPassword, window.NewPassword);
            if (ok)
                MessageBox.Show("La contraseña del cajero se actualizó correctamente.", "Usuarios", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
