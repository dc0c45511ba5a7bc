/*
 * Dialog for editing the station's database connection settings. A ConnectionSettingsViewModel
 * built over the given StationSettingsService holds the fields. The window handles what the view
 * model does not: it copies the password from the PasswordBox, validates and saves on click, and
 * copies the local IPv4 address to the clipboard. Closing the window stops the view model's
 * discovery, and when restartOnSave is set a successful save also starts the executable again and
 * shuts this instance down.
 */
using System;
using System.Windows;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Views
{
    public partial class ConnectionSettingsWindow : Window
    {
        private readonly StationSettingsService _settingsService;
        /// <summary>
        /// When true, a successful save starts a new instance of the current executable and then
        /// shuts this application down.
        /// </summary>
        private readonly bool _restartOnSave;

        public ConnectionSettingsWindow(StationSettingsService settingsService, bool restartOnSave)
        {
            InitializeComponent();
            _settingsService = settingsService;
            _restartOnSave = restartOnSave;
            DataContext = new ConnectionSettingsViewModel(_settingsService);
        }

        /// <summary>
        /// PasswordBox.Password cannot be data-bound, so each change is pushed into the view model
        /// by hand.
        /// </summary>
        private void SqlPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is ConnectionSettingsViewModel vm)
            {
                vm.SqlPassword = SqlPasswordBox.Password;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ConnectionSettingsViewModel vm)
            {
                return;
            }

            // On failure nothing is saved, the window stays open and the reason is shown in the
            // view model's StatusMessage.
            if (!vm.TryBuildAndValidate(out var settings, out var error))
            {
                vm.StatusMessage = "Error de conexión: " + error;
                return;
            }

            _settingsService.SaveSettings(settings);

            DialogResult = true;
            Close();

            // The window is closed before the restart, so OnClosed has already stopped discovery.
            // If the executable path is blank or the launch throws, the error is swallowed and the
            // application still shuts down.
            if (_restartOnSave)
            {
                try
                {
                    var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(exe))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = exe,
                            UseShellExecute = true
                        });
                    }
                }
                catch
                {
                    // ignore
                }

                Application.Current.Shutdown();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CopyIpButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ConnectionSettingsViewModel vm && !string.IsNullOrWhiteSpace(vm.LocalIpv4))
            {
                Clipboard.SetText(vm.LocalIpv4);
            }
        }

        /// <summary>
        /// Runs however the window closes, whether by save, the close button or the title bar, so
        /// discovery is stopped on each path out of the dialog.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (DataContext is ConnectionSettingsViewModel vm)
            {
                vm.StopDiscovery();
            }

            base.OnClosed(e);
        }
    }
}
