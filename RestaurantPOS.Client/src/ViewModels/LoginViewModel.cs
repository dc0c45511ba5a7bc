/*
 * Drives the login screen: it checks credentials through the authentication service, or creates
 * the first administrator account when that service reports that initial setup is required. The
 * constructor reads the installed licence and the station settings to decide whether to offer a
 * station mode selector, and starts a one-second timer that refreshes the displayed clock.
 * InitializeAsync must run after construction, because it sets IsInitialSetupRequired, which
 * decides both LoginActionText and which branch Login takes. A successful login or setup closes
 * the main window with DialogResult true. Database connectivity failures open the connection
 * settings dialog, choosing a station mode saves it, and removing the licence relaunches the
 * process.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Security;
using RestaurantPOS.Client.Views;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        private readonly IAuthenticationService _authService;
        private readonly Helpers.StationSettingsService _stationSettingsService;
        private readonly LicenseManager _licenseManager;

        [ObservableProperty]
        private string _username = string.Empty;

        [ObservableProperty]
        private string _password = string.Empty;

        [ObservableProperty]
        private string _fullName = string.Empty;

        [ObservableProperty]
        private string _confirmationPassword = string.Empty;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        [ObservableProperty]
        private bool _isLoginVisible = true;

        [ObservableProperty]
        private bool _isInitialSetupRequired;

        [ObservableProperty]
        private bool _showPassword;

        [ObservableProperty]
        private string _currentDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm");

        [ObservableProperty]
        private ConnectionModeOption? _selectedStationModeOption;

        [ObservableProperty]
        private bool _showStationModeSelector;

        [ObservableProperty]
        private bool _hasInstalledLicense;

        /// <summary>
        /// Resolved against the application's base directory, so the image is found wherever the
        /// executable is installed, whatever the working directory.
        /// </summary>
        public string LogoPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LOGO.png");

        /// <summary>
        /// This computed property has no backing field, so OnIsInitialSetupRequiredChanged raises
        /// its change notification.
        /// </summary>
        public string LoginActionText => IsInitialSetupRequired ? "CREAR ADMINISTRADOR" : "INICIAR SESIÓN";
        public System.Collections.ObjectModel.ObservableCollection<ConnectionModeOption> StationModeOptions { get; }

        public LoginViewModel(IAuthenticationService authService, Helpers.StationSettingsService stationSettingsService)
        {
            _authService = authService;
            _stationSettingsService = stationSettingsService;
            _licenseManager = new LicenseManager();

            var license = _licenseManager.GetCurrentLicense();
            HasInstalledLicense = license is not null;
            // The mode selector is shown only with a licence that is client/server or allows both
            // server and client mode; otherwise StationModeOptions stays empty and
            // SelectedStationModeOption stays null.
            ShowStationModeSelector = license is not null &&
                (license.Deployment == DeploymentType.ClientServer ||
                 (license.AllowServerMode && license.AllowClientMode));
            StationModeOptions = new ObservableCollection<ConnectionModeOption>();
            StationModeOptions.Clear();
            if (ShowStationModeSelector)
            {
                StationModeOptions.Add(new ConnectionModeOption(Helpers.StationMode.Standalone, "Standalone"));
                StationModeOptions.Add(new ConnectionModeOption(Helpers.StationMode.Server, "Servidor"));
                StationModeOptions.Add(new ConnectionModeOption(Helpers.StationMode.Client, "Cliente"));
            }

            // The stored mode preselects a matching option; if none matches, the first option
            // (Standalone) is used. Setting SelectedStationModeOption runs
            // OnSelectedStationModeOptionChanged, so the fallback case writes Standalone back to
            // the settings, while a stored Client just matches and nothing is saved.
            var settings = _stationSettingsService.GetSettings();
            if (ShowStationModeSelector)
            {
                SelectedStationModeOption = StationModeOptions.FirstOrDefault(o => o.Mode == settings.Mode) ??
                                            StationModeOptions.FirstOrDefault();
            }

            // The format has minute resolution, so the label visibly changes only once per minute
            // even though the timer ticks every second.
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            timer.Tick += (s, e) => CurrentDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            timer.Start();
        }

        public async Task InitializeAsync()
        {
            // Failures are reported through ErrorMessage instead of being thrown.
            // IsInitialSetupRequired then stays false, so the screen remains in normal login mode.
            try
            {
                IsInitialSetupRequired = await _authService.RequiresInitialSetupAsync();
                if (IsInitialSetupRequired)
                {
                    // Prefills the suggested administrator username; the user can still edit it
                    // before Login creates the account.
                    Username = "admin";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"No se pudo verificar la configuración de usuarios: {ex.GetBaseException().Message}";
            }
        }

        [RelayCommand]
        private void OpenConnectionSettings()
        {
            var win = new ConnectionSettingsWindow(_stationSettingsService, true);
            // Modal: the caller waits here until the settings window is closed.
            win.ShowDialog();
        }

        [RelayCommand]
        private void Exit()
        {
            System.Windows.Application.Current.Shutdown();
        }

        [RelayCommand]
        private void RemoveLicense()
        {
            // HasInstalledLicense is set only in the constructor, so this reflects the licence
            // found when the screen was built.
            if (!HasInstalledLicense)
            {
                return;
            }

            // If uninstalling fails, the app keeps running and only shows the message.
            if (!_licenseManager.UninstallLicense())
            {
                ErrorMessage = "No se pudo eliminar la licencia.";
                return;
            }

            try
            {
                // Reinicia la app para que arranque en modo sin licencia.
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                // MainModule can yield no file name; in that case no new instance is launched and
                // the app just shuts down.
                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true
                    });
                }
            }
            catch
            {
                // Si falla, al menos cierra la app actual.
            }

            // Runs whether or not the relaunch started, so the current instance always exits after
            // a successful uninstall.
            System.Windows.Application.Current.Shutdown();
        }

        [RelayCommand]
        private async Task Login()
        {
            // Clears any message from a previous attempt before validating again.
            ErrorMessage = string.Empty;

            // Whitespace-only input is rejected. In setup mode FullName and ConfirmationPassword
            // are not checked here and are left to CreateInitialAdminAsync.
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
            {
                ErrorMessage = "Por favor ingrese usuario y contraseña.";
                return;
            }

            try
            {
                if (IsInitialSetupRequired)
                {
                    var adminUser = await _authService.CreateInitialAdminAsync(Username, FullName, Password, ConfirmationPassword);
                    if (adminUser is null)
                    {
                        ErrorMessage = "No fue posible configurar la cuenta administradora.";
                        return;
                    }

                    // Setting DialogResult is valid only when the main window was opened with
                    // ShowDialog. Otherwise WPF throws, and the catch below reports it.
                    Application.Current.MainWindow.DialogResult = true;
                    Application.Current.MainWindow.Close();
                    return;
                }

                // The username is trimmed for login, but the password is passed exactly as typed.
                var user = await _authService.LoginAsync(Username.Trim(), Password);
                if (user is not null)
                {
                    // Exit with DialogResult
                    Application.Current.MainWindow.DialogResult = true;
                    Application.Current.MainWindow.Close();
                }
                else
                {
                    ErrorMessage = "Credenciales incorrectas.";
                }
            }
            catch (Exception ex)
            {
                // During setup the innermost message is shown as is, without classifying it as a
                // connectivity error.
                if (IsInitialSetupRequired)
                {
                    ErrorMessage = ex.GetBaseException().Message;
                    return;
                }

                var message = ex.Message ?? string.Empty;
                var baseMessage = ex.GetBaseException().Message ?? string.Empty;
                // Gathers the outer, inner and innermost messages, skipping blanks. For example,
                // an outer "...likely due to a transient failure..." wrapping an inner "Login
                // failed for user..." gives both joined with " | ", and either one alone marks the
                // error as a connection problem.
                var full = string.Join(" | ", new[]
                {
                    message,
                    ex.InnerException?.Message ?? string.Empty,
                    baseMessage
                }.Where(s => !string.IsNullOrWhiteSpace(s)));

                // Some patterns are tested only against the outer message and others against the
                // joined text. A phrase that appears only in an inner exception matches just the
                // checks that use full.
                var isDbNetworkError =
                    full.Contains("Login failed", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("a network-related", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("Cannot open database", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("no se puede abrir", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("error de red", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("tiempo de espera", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("likely due to a transient failure", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("EnableRetryOnFailure", StringComparison.OrdinalIgnoreCase) ||
                    full.Contains("maximum number of retries", StringComparison.OrdinalIgnoreCase) ||
                    full.Contains("SqlServerRetryingExecutionStrategy", StringComparison.OrdinalIgnoreCase);

                if (isDbNetworkError)
                {
                    // The detail prefers the innermost message and falls back to the outer one
                    // when that is blank.
                    ErrorMessage = "No se pudo conectar a la base de datos. Revisa la conexión del servidor.\n\nDetalle: " +
                                   (string.IsNullOrWhiteSpace(baseMessage) ? message : baseMessage);
                    // Opens the modal connection settings dialog, then returns without retrying;
                    // the user has to press login again.
                    OpenConnectionSettings();
                    return;
                }

                ErrorMessage = "Error al iniciar sesión: " + (string.IsNullOrWhiteSpace(baseMessage) ? message : baseMessage);
            }
        }

        partial void OnIsInitialSetupRequiredChanged(bool value)
        {
            // Raises the notification for the computed LoginActionText so the button label follows
            // the mode.
            OnPropertyChanged(nameof(LoginActionText));
        }

        partial void OnSelectedStationModeOptionChanged(ConnectionModeOption? value)
        {
            // Ignores changes while the selector is hidden, and ignores a null selection, so the
            // stored mode is never cleared.
            if (!ShowStationModeSelector || value is null)
            {
                return;
            }

            var settings = _stationSettingsService.GetSettings();
            // Writes only when the mode actually differs, which avoids saving again when the
            // constructor preselects the already stored mode.
            if (settings.Mode != value.Mode)
            {
                settings.Mode = value.Mode;
                _stationSettingsService.SaveSettings(settings);
            }
        }
    }
}
