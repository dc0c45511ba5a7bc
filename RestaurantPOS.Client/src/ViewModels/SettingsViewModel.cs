/*
 * Drives the station connection settings window. ConnectionSettingsViewModel loads the stored mode
 * and connection into editable fields and binds a UDP socket on the discovery port. A one-second
 * UI timer drains incoming announcements into DiscoveredServers and drops entries that have gone
 * quiet. Choosing a discovered server fills Server and Database, and TryBuildAndValidate turns the
 * fields into a validated StationSettings. Discovery starts in the constructor and keeps its
 * socket and timer until StopDiscovery is called.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.ViewModels

{
    /// <summary>
    /// Pairs a StationMode with the label shown in the mode list.
    /// </summary>
    public sealed class ConnectionModeOption : ObservableObject
    {
        public StationMode Mode { get; }
        public string Display { get; }

        public ConnectionModeOption(StationMode mode, string display)
        {
            Mode = mode;
            Display = display;
        }
    }

    /// <summary>
    /// One announced server. Instances are immutable, so a newer announcement replaces the object
    /// instead of updating it, and Key identifies the same server across announcements.
    /// </summary>
    public sealed class DiscoveredServerOption : ObservableObject
    {
        public string Key { get; }
        public string Display { get; }
        public string SqlDataSource { get; }
        public string DatabaseName { get; }
        public DateTime LastSeenUtc { get; }

        public DiscoveredServerOption(
            string key,
            string display,
            string sqlDataSource,
            string databaseName,
            DateTime lastSeenUtc)
        {
            Key = key;
            Display = display;
            SqlDataSource = sqlDataSource;
            DatabaseName = databaseName;
            LastSeenUtc = lastSeenUtc;
        }
    }

    /// <summary>
    /// Connection settings of this station (ConnectionSettingsWindow): its mode, the SQL Server it
    /// works on and the servers that announce themselves on the local network through
    /// UdpBroadcastService. Nothing is saved here: the window saves what TryBuildAndValidate builds.
    /// </summary>
    public sealed partial class ConnectionSettingsViewModel : ObservableObject
    {
        // The port App gives UdpBroadcastService on a server station.
        private const int DiscoveryPort = 52525;
        // A server announces itself every 3 s; one unheard for this long has gone.
        private static readonly TimeSpan DiscoveredServerLifetime = TimeSpan.FromSeconds(15);

        private readonly StationSettingsService _settingsService;
        /// <summary>
        /// The socket and the timer are null whenever discovery is not running.
        /// </summary>
        private UdpClient? _discoveryClient;
        private DispatcherTimer? _discoveryTimer;

        [ObservableProperty]
        private ConnectionModeOption? _selectedStationModeOption;

        [ObservableProperty]
        private DiscoveredServerOption? _selectedDiscoveredServer;

        [ObservableProperty]
        private string _server = string.Empty;

        [ObservableProperty]
        private string _database = string.Empty;

        [ObservableProperty]
        private bool _useWindowsAuth = true;

        [ObservableProperty]
        private string _sqlUser = string.Empty;

        [ObservableProperty]
        private bool _trustServerCertificate = true;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        /// <summary>
        /// Set by the window from its PasswordBox, which cannot be bound.
        /// </summary>
        public string SqlPassword { get; set; } = string.Empty;

        public string LocalIpv4 { get; }

        public ObservableCollection<ConnectionModeOption> StationModeOptions { get; } = new();

        public ObservableCollection<DiscoveredServerOption> DiscoveredServers { get; } = new();

        public ConnectionSettingsViewModel(StationSettingsService settingsService)
        {
            _settingsService = settingsService;
            StationModeOptions.Add(new ConnectionModeOption(StationMode.Standalone, "Standalone"));
            StationModeOptions.Add(new ConnectionModeOption(StationMode.Server, "Servidor"));
            StationModeOptions.Add(new ConnectionModeOption(StationMode.Client, "Cliente"));

            var settings = settingsService.GetSettings();
            // A stored mode missing from the list falls back to the first option, Standalone.
            SelectedStationModeOption = StationModeOptions.FirstOrDefault(o => o.Mode == settings.Mode) ?? StationModeOptions[0];
            LoadConnection(settings);
            LocalIpv4 = FindLocalIpv4();
            StartDiscovery();
        }

        /// <summary>
        /// Builds the connection string from the fields and opens it once against the server. Only
        /// when that succeeds does settings carry the new mode and connection; otherwise error says
        /// why and the stored settings are left as they were.
        /// </summary>
        public bool TryBuildAndValidate(out StationSettings settings, out string error)
        {
            // On failure, settings still holds what GetSettings returned, untouched by this
            // method.
            settings = _settingsService.GetSettings();
            var connectionString = StationSettingsService.BuildConnectionString(
                Server, Database, UseWindowsAuth, SqlUser, SqlPassword, TrustServerCertificate);
            if (!StationSettingsService.TryValidate(connectionString, out error))
            {
                return false;
            }

            var builder = new SqlConnectionStringBuilder(connectionString);
            // With no mode selected, the stored mode is kept.
            settings.Mode = SelectedStationModeOption?.Mode ?? settings.Mode;
            settings.ConnectionString = connectionString;
            settings.LayoutConnectionString = StationSettingsService.BuildLayoutConnectionString(connectionString);
            // Host and database are read back from the built string, so they match what was just
            // validated.
            settings.LastServerHost = builder.DataSource;
            settings.LastDatabaseName = builder.InitialCatalog;
            settings.LastValidatedAt = DateTime.Now;
            return true;
        }

        public void StopDiscovery()
        {
            _discoveryTimer?.Stop();
            _discoveryTimer = null;
            // Disposing the client frees the port. The fields are nulled, so a second call does
            // nothing more.
            _discoveryClient?.Dispose();
            _discoveryClient = null;
        }

        partial void OnSelectedDiscoveredServerChanged(DiscoveredServerOption? value)
        {
            // Clearing the selection leaves the typed fields alone. Selecting a server overwrites
            // Server and Database, but not the authentication fields.
            if (value is null)
            {
                return;
            }

            Server = value.SqlDataSource;
            Database = value.DatabaseName;
        }

        private void LoadConnection(StationSettings settings)
        {
            // The stored host and database name are fallbacks used when there is no connection
            // string; "RestaurantPOS" is the default database name.
            Server = settings.LastServerHost;
            Database = string.IsNullOrWhiteSpace(settings.LastDatabaseName) ? "RestaurantPOS" : settings.LastDatabaseName;
            if (string.IsNullOrWhiteSpace(settings.ConnectionString))
            {
                return;
            }

            try
            {
                // The builder throws before anything is assigned, so a malformed string leaves the
                // fallback values in place.
                var builder = new SqlConnectionStringBuilder(settings.ConnectionString);
                Server = builder.DataSource;
                Database = builder.InitialCatalog;
                UseWindowsAuth = builder.IntegratedSecurity;
                SqlUser = builder.UserID;
                SqlPassword = builder.Password;
                TrustServerCertificate = builder.TrustServerCertificate;
            }
            catch (ArgumentException)
            {
                StatusMessage = "La cadena de conexión guardada no es válida; ingresa los datos del servidor.";
            }
        }

        private static string FindLocalIpv4()
        {
            try
            {
                // Returns the first IPv4 address of the first interface that is up and not
                // loopback, in enumeration order, or empty if there is none.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    .Select(a => a.ToString())
                    .FirstOrDefault() ?? string.Empty;
            }
            catch (NetworkInformationException)
            {
                return string.Empty;
            }
        }

        private void StartDiscovery()
        {
            try
            {
                var client = new UdpClient(AddressFamily.InterNetwork);
                // ReuseAddress is set before Bind so that another socket on this machine can share
                // the discovery port.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                _discoveryClient = client;
            }
            catch (SocketException ex)
            {
                // When binding fails no timer starts, and the list stays empty.
                StatusMessage = "No se pueden buscar servidores en la red: " + ex.Message;
                return;
            }

            // Announcements are read on the UI thread, so DiscoveredServers changes only there.
            _discoveryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _discoveryTimer.Tick += (_, _) => ReadAnnouncements();
            _discoveryTimer.Start();
        }

        private void ReadAnnouncements()
        {
            var client = _discoveryClient;
            if (client is null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            try
            {
                // Drains every datagram queued since the last tick. Receive does not block here
                // because Available is above zero.
                while (client.Available > 0)
                {
                    var sender = new IPEndPoint(IPAddress.Any, 0);
                    var data = client.Receive(ref sender);
                    // Messages that do not parse are skipped.
                    var option = ParseAnnouncement(Encoding.UTF8.GetString(data), sender.Address, now);
                    if (option is null)
                    {
                        continue;
                    }

                    // A new key is appended and a known key is replaced. The selected entry is
                    // left as it is, so SelectedDiscoveredServer keeps pointing at an object that
                    // is in the list.
                    var index = DiscoveredServers.ToList().FindIndex(s => s.Key == option.Key);
                    if (index < 0)
                    {
                        DiscoveredServers.Add(option);
                    }
                    else if (!ReferenceEquals(DiscoveredServers[index], SelectedDiscoveredServer))
                    {
                        DiscoveredServers[index] = option;
                    }
                }
            }
            catch (SocketException ex)
            {
                StatusMessage = "Búsqueda de servidores interrumpida: " + ex.Message;
            }

            // Walking backwards lets RemoveAt run without shifting entries that have not been
            // visited yet. The selected entry is never removed; any other entry is dropped once it
            // has been unheard for more than 15 s.
            for (var i = DiscoveredServers.Count - 1; i >= 0; i--)
            {
                var server = DiscoveredServers[i];
                if (!ReferenceEquals(server, SelectedDiscoveredServer) && now - server.LastSeenUtc > DiscoveredServerLifetime)
                {
                    DiscoveredServers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Reads "RESTAURANT_POS|port|version[|SQL=source][|DB=name]" as UdpBroadcastService sends
        /// it. The server names its own SQL instance as it sees it (".\SQLEXPRESS"), so a local
        /// host part is replaced by the address the announcement came from.
        /// </summary>
        private static DiscoveredServerOption? ParseAnnouncement(string message, IPAddress sender, DateTime receivedUtc)
        {
            var parts = message.Split('|');
            // A message with fewer than three fields, or with a different first field, is not an
            // announcement.
            if (parts.Length < 3 || parts[0] != "RESTAURANT_POS")
            {
                return null;
            }

            var sqlDataSource = string.Empty;
            var databaseName = string.Empty;
            // Optional fields after the third may come in any order. Unknown fields are ignored,
            // and a repeated field keeps its last value.
            foreach (var part in parts.Skip(3))
            {
                if (part.StartsWith("SQL=", StringComparison.Ordinal))
                    sqlDataSource = part[4..];
                else if (part.StartsWith("DB=", StringComparison.Ordinal))
                    databaseName = part[3..];
            }

            var host = sender.ToString();
            // The source is split at the backslash: ".\SQLEXPRESS" gives host "." and instance
            // "\SQLEXPRESS", which later becomes the sender's address plus "\SQLEXPRESS".
            var separator = sqlDataSource.IndexOf('\\');
            var sqlHost = separator < 0 ? sqlDataSource : sqlDataSource[..separator];
            var instance = separator < 0 ? string.Empty : sqlDataSource[separator..];
            // Without a SQL field, the sender is assumed to run the SQLEXPRESS named instance.
            if (sqlDataSource.Length == 0)
            {
                instance = "\\SQLEXPRESS";
            }

            // Host "localhost" with no instance becomes the bare sender address. A host that is
            // not local is kept as announced.
            if (sqlHost.Length == 0 || sqlHost is "." or "(local)" || sqlHost.Equals("localhost", StringComparison.OrdinalIgnoreCase) || sqlHost == "127.0.0.1")
            {
                sqlHost = host;
            }

            var dataSource = sqlHost + instance;
            if (string.IsNullOrWhiteSpace(databaseName))
            {
                databaseName = "RestaurantPOS";
            }

            // The key combines the sender address with the announced port from the second field,
            // so the same machine announcing another port gets its own entry.
            return new DiscoveredServerOption(
                host + ":" + parts[1],
                $"{host} ({dataSource} / {databaseName})",
                dataSource,
                databaseName,
                receivedUtc);
        }
    }
}
