/*
 * Starts the point-of-sale client: it checks the license, settles the station mode and the main
 * and layout SQL Server connection strings, and builds the dependency-injection container. A
 * station that owns its database then creates, migrates and repairs both schemas, while a client
 * station only checks the shared schema; after that come login and the main window.
 * Application_Startup runs these steps in a fixed order and calls Shutdown at any gate that fails.
 * Background tasks start without being awaited and swallow their own errors. The static helpers
 * below do the database work through raw SQL against the system catalog and Entity Framework's
 * migration services, and append diagnostic text to log files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Composition;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers.Licensing;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Infrastructure.Data;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Data.SqlClient;
using RestaurantPOS.Core.Security;

namespace RestaurantPOS.Client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Built once in Application_Startup, after both connection strings are final. Every
        /// window, DbContext and background service is resolved from it, including inside Task.Run
        /// callbacks that keep running after the startup method has returned.
        /// </summary>
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Set only on non-client stations, where the inventory retry worker is started. On client
        /// stations it stays null, which is why OnExit reaches it only through null-conditional
        /// calls.
        /// </summary>
        private CancellationTokenSource? _inventoryRetryCancellation;
        /// <summary>
        /// Minimum gap between successful silent license validations. It is compared with the UTC
        /// form of the timestamp saved in station settings, so a sync done at day 0 is not repeated
        /// until three full days have passed.
        /// </summary>
        private static readonly TimeSpan SilentLicenseSyncInterval = TimeSpan.FromDays(3);
        /// <summary>
        /// Minimum gap between successful anonymous heartbeats. It is checked the same way against
        /// LastAnonymousTelemetryAt, which is saved only after the server reports success.
        /// </summary>
        private static readonly TimeSpan AnonymousTelemetryInterval = TimeSpan.FromDays(3);
        private static readonly TimeSpan VersionAuthorizationCacheLifetime = TimeSpan.FromDays(7);

        /// <summary>
        /// Runs the whole startup sequence synchronously on the UI thread. Each gate that fails
        /// calls Shutdown and returns: activation cancelled, a client with no connection string, a
        /// schema error, or login cancelled. Any unexpected exception falls to the outer catch,
        /// which shows the message and shuts down. Work that must not delay the UI is pushed to
        /// Task.Run and never awaited, so its failures never reach this method.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // This settings service is created by hand because the container does not exist
                // yet. Later the runtime mode is read through the container's own
                // StationSettingsService, a separate object that sees whatever this one saved.
                var stationSettingsService = new StationSettingsService();
                // Used twice: before activation, and again after it, so that a license stored by
                // the activation dialog is picked up.
                var licenseManager = new LicenseManager();

                var existingLicense = licenseManager.GetCurrentLicense();
                // Only a permanent license skips activation. A missing license or any other type,
                // trials included, shows the activation dialog on every start.
                bool requireActivation = true;
                if (existingLicense != null)
                {
                    if (existingLicense.Type == LicenseType.Permanent)
                    {
                        requireActivation = false;
                    }
                }

                if (requireActivation)
                {
                    var licenseWindow = new ActivationWindow();
                    // ShowDialog returns null or false when the window closes without a positive
                    // result. Anything but true ends the app before any database or network work
                    // begins.
                    if (licenseWindow.ShowDialog() != true)
                    {
                        Shutdown();
                        return;
                    }
                }

                // Read again because activation may have stored a new license. Client-server
                // capability comes either from the deployment type or from a license that allows
                // both server and client modes. Without it, the station is forced to standalone
                // further down.
                existingLicense = licenseManager.GetCurrentLicense();
                bool hasClientServerLicense = existingLicense != null &&
                    (existingLicense.Deployment == DeploymentType.ClientServer ||
                     (existingLicense.AllowServerMode && existingLicense.AllowClientMode));

                // Captured before EnsureStationConfigured loads the settings. The environment
                // fallback for the mode therefore applies only on a first run that has no saved
                // settings.
                var stationSettingsExisted = stationSettingsService.HasSavedSettings();
                // The out settings object is what every later step edits and finally saves. A
                // false result ends startup before any connection string is built.
                if (!EnsureStationConfigured(stationSettingsService, hasClientServerLicense, out var stationSettings))
                {
                    Shutdown();
                    return;
                }

                // First run on a client-server license: a RESTAURANTPOS_MODE value from the
                // registry or the environment is parsed case-insensitively and overrides the
                // loaded mode. For example, "client" gives StationMode.Client. A missing or
                // unparsable value leaves the mode as loaded.
                if (!stationSettingsExisted && hasClientServerLicense && Enum.TryParse(GetEnvOrRegistry("RESTAURANTPOS_MODE"), true, out StationMode fallbackMode))
                {
                    stationSettings.Mode = fallbackMode;
                }

                // Environment overrides are read up front. RESTAURANTPOS_CONN is used only when
                // the saved main string is blank. RESTAURANTPOS_LAYOUT_CONN is used only by a
                // client station that has no saved layout string.
                var envConnectionString = GetEnvOrRegistry("RESTAURANTPOS_CONN");
                var envLayoutConnectionString = GetEnvOrRegistry("RESTAURANTPOS_LAYOUT_CONN");
                var connectionString = stationSettings.ConnectionString;
                // The environment string fills a blank saved string only for licensed
                // client-server stations that are not set to standalone. A null value becomes
                // empty, so the blank checks below still treat it as missing.
                if (string.IsNullOrWhiteSpace(connectionString) && hasClientServerLicense && stationSettings.Mode != StationMode.Standalone)
                {
                    connectionString = envConnectionString ?? string.Empty;
                }

                // A client station has no local database to fall back on. Without a server
                // connection string it stops here with exit code -1, rather than quietly running
                // against the local instance.
                if (stationSettings.Mode == StationMode.Client && string.IsNullOrWhiteSpace(connectionString))
                {
                    MessageBox.Show(
                        "Esta estación está configurada como Cliente, pero no tiene una conexión al servidor. Reinstala/configura el host del servidor.",
                        "Conexión de estación incompleta",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Shutdown(-1);
                    return;
                }

                // Reached only by non-client stations, because a blank client string has already
                // returned above. This literal is only a starting point: the builder below
                // rewrites server, catalog, credentials and encryption for every non-client
                // station.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    connectionString = "Server=.\\SQLEXPRESS;Database=RestaurantPOS;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true;Encrypt=False";
                }

                // Remembers the configured mode, so that a downgrade forced by the license can be
                // detected and saved.
                var selectedMode = stationSettings.Mode;
                // Without a client-server license every station runs standalone, whatever was
                // saved or came from the environment. A Client station with a stored server string
                // therefore ends up on the local database.
                if (!hasClientServerLicense)
                {
                    stationSettings.Mode = StationMode.Standalone;
                }

                // Standalone and server stations always use the local SQLEXPRESS instance with the
                // RestaurantPOS catalog and Windows authentication. Any host, user or password in
                // the saved string is replaced. Other keywords, such as MultipleActiveResultSets,
                // carry over from it because the builder starts from the parsed string.
                if (stationSettings.Mode != StationMode.Client)
                {
                    try
                    {
                        // Blanking UserID and Password with IntegratedSecurity set keeps SQL
                        // credentials out of the stored string. PersistSecurityInfo false keeps
                        // credentials out of the opened connection's string.
                        var localBuilder = new SqlConnectionStringBuilder(connectionString)
                        {
                            DataSource = ".\\SQLEXPRESS",
                            InitialCatalog = "RestaurantPOS",
                            IntegratedSecurity = true,
                            UserID = string.Empty,
                            Password = string.Empty,
                            PersistSecurityInfo = false,
                            Encrypt = SqlConnectionEncryptOption.Mandatory,
                            TrustServerCertificate = true,
                            ConnectTimeout = 10
                        };
                        connectionString = localBuilder.ConnectionString;
                    }
                    catch
                    {
                        // Used when the saved string cannot be parsed: a fixed local string with
                        // the same server, catalog, encryption and timeout values.
                        connectionString = "Server=.\\SQLEXPRESS;Database=RestaurantPOS;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true;Encrypt=True;Connect Timeout=10";
                    }

                    // Written back so that the saved settings show the local string actually used,
                    // not what was stored before.
                    stationSettings.ConnectionString = connectionString;
                }

                // Saves right away only when the license forced a different mode. A failed save is
                // ignored because the full settings are saved again further down.
                if (stationSettings.Mode != selectedMode)
                {
                    try { stationSettingsService.SaveSettings(stationSettings); } catch { }
                }

                string layoutConnectionString;
                try
                {
                    bool isRemoteStation = stationSettings.Mode == StationMode.Client;
                    // Normalization of the main string for both modes: encryption is mandatory but
                    // the server certificate is trusted. The timeout is raised to at least 5
                    // seconds for client stations and 10 otherwise. For example, a saved Connect
                    // Timeout=3 on a client becomes 5, while 30 stays 30.
                    int connectTimeout = isRemoteStation ? 5 : 10;

                    var builder = new SqlConnectionStringBuilder(connectionString);
                    builder.Encrypt = SqlConnectionEncryptOption.Mandatory;
                    builder.TrustServerCertificate = true;
                    if (builder.ConnectTimeout < connectTimeout)
                    {
                        builder.ConnectTimeout = connectTimeout;
                    }

                    // Client stations turn off SqlClient's automatic reconnection attempts, so a
                    // connection failure to the remote server surfaces at once instead of after
                    // retry rounds.
                    if (isRemoteStation)
                    {
                        builder.ConnectRetryCount = 0;
                        builder.ConnectRetryInterval = 1;
                    }

                    // If the string cannot be parsed, the empty catch below keeps the earlier
                    // value unchanged and startup goes on with it.
                    connectionString = builder.ConnectionString;
                }
                catch
                {
                }

                // Layout string selection. Non-client stations always derive it from the final
                // main string with StationSettingsService.BuildLayoutConnectionString and store
                // it. A client keeps its saved layout string, then falls back to
                // RESTAURANTPOS_LAYOUT_CONN, and then to the string derived from the main one.
                layoutConnectionString = stationSettings.LayoutConnectionString;
                if (stationSettings.Mode != StationMode.Client)
                {
                    layoutConnectionString = StationSettingsService.BuildLayoutConnectionString(connectionString);
                    stationSettings.LayoutConnectionString = layoutConnectionString;
                }
                else if (string.IsNullOrWhiteSpace(layoutConnectionString))
                {
                    layoutConnectionString = !string.IsNullOrWhiteSpace(envLayoutConnectionString)
                        ? envLayoutConnectionString
                        : StationSettingsService.BuildLayoutConnectionString(connectionString);
                }
                try
                {
                    bool isRemoteStation = stationSettings.Mode == StationMode.Client;
                    int connectTimeout = isRemoteStation ? 5 : 10;

                    var builder = new SqlConnectionStringBuilder(layoutConnectionString);
                    builder.Encrypt = SqlConnectionEncryptOption.Mandatory;
                    builder.TrustServerCertificate = true;
                    // Same normalization as for the main string, except that the timeout is set
                    // outright instead of only raised. A saved 30 becomes 10 on a server or
                    // standalone station and 5 on a client.
                    builder.ConnectTimeout = connectTimeout;

                    if (isRemoteStation)
                    {
                        builder.ConnectRetryCount = 0;
                        builder.ConnectRetryInterval = 1;
                    }

                    layoutConnectionString = builder.ConnectionString;
                }
                catch
                {
                }

                // Persists the final strings and mode. A failed save does not stop startup,
                // because the container below receives the in-memory values, not the file.
                try
                {
                    stationSettings.ConnectionString = connectionString;
                    stationSettings.LayoutConnectionString = layoutConnectionString;
                    stationSettingsService.SaveSettings(stationSettings);
                }
                catch { }

                var services = new ServiceCollection();
                // The container is configured with the final strings. The client flag is passed on
                // to the registration extension together with them.
                ConfigureServices(services, connectionString, layoutConnectionString, stationSettings.Mode == StationMode.Client);
                _serviceProvider = services.BuildServiceProvider();

                // The heartbeat runs on the thread pool and is not awaited. It reads only
                // settings, the license and machine data, so it can start before the databases are
                // checked.
                _ = Task.Run(() => RunAnonymousTelemetryIfDueAsync(stationSettingsService));

                // Every later branch on the mode uses this value, read through the container's
                // settings service, rather than the local variable.
                var runtimeStationSettings = _serviceProvider.GetRequiredService<StationSettingsService>().GetSettings();
                // Non-client path: this station owns the database, so it creates, migrates and
                // repairs both schemas before anyone logs in. Any exception in the block shows a
                // critical error and exits with code -1.
                if (runtimeStationSettings.Mode != StationMode.Client)
                {
                    try
                    {
                        // The identity is logged first, so that a login failure in the next step
                        // can be matched with the Windows account the app ran under.
                        LogDatabaseStartupIdentity(runtimeStationSettings.Mode, connectionString);
                        // Both catalogs must exist and be ONLINE before any DbContext touches
                        // them. Each call connects to master on the server named in its own
                        // connection string.
                        EnsureLocalDatabaseExists(connectionString, "RestaurantPOS");
                        EnsureLocalDatabaseExists(layoutConnectionString, "RestaurantPOS_Layout");

                        // One scope provides both contexts for every schema step below. They are
                        // disposed together when the block ends, even after an exception.
                        using (var scope = _serviceProvider.CreateScope())
                        {
                            var context = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
                            var layoutContext = scope.ServiceProvider.GetRequiredService<LayoutDbContext>();

                            // Opening and closing once makes a connection or login problem fail
                            // here, inside the schema try block, before any repair statement runs.
                            context.Database.OpenConnection();
                            context.Database.CloseConnection();

                            // Columns expected by migrations already applied are repaired before
                            // migrating. The returned list is kept so it can be merged into the
                            // repair log later.
                            var earlyCatalogColumns = DatabaseSchemaRepairer.RepairMissingColumnsFromAppliedMigrations(context);

                            // max_length is -1 for an nvarchar(max) column, and ISNULL turns a
                            // missing column into 0. Only an nvarchar(max) SalonName is narrowed
                            // to nvarchar(80).
                            if (ExecuteSchemaScalar(context, @"
SELECT ISNULL(MAX(max_length), 0)
FROM sys.columns
WHERE object_id = OBJECT_ID(N'dbo.Tables') AND name = N'SalonName'") == -1)
                            {
                                // Checked first because narrowing a column that holds longer
                                // values would fail on truncation. The startup is refused instead,
                                // and no data is changed.
                                var hasOverlongSalonName = ExecuteSchemaScalar(context, @"
SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Tables WHERE LEN(SalonName) > 80)
    THEN 1 ELSE 0 END") != 0;
                                if (hasOverlongSalonName)
                                {
                                    throw new InvalidOperationException(
                                        "Hay valores SalonName de más de 80 caracteres; no se alteró la columna.");
                                }

                                // Runs only after the length check passed. NOT NULL is kept, so
                                // existing rows must already have values.
                                context.Database.ExecuteSqlRaw(
                                    "ALTER TABLE dbo.Tables ALTER COLUMN SalonName nvarchar(80) NOT NULL;");
                            }

                            IReadOnlyList<string> contextCreatedTables;
                            IReadOnlyList<string> layoutCreatedTables;
                            string[] contextRepairedMigrationColumns;
                            string[] layoutRepairedMigrationColumns;
                            try
                            {
                                // The main schema goes through the guarded migration path, which
                                // skips objects that already exist instead of failing on them. The
                                // failure is logged with its full text before being wrapped for
                                // the dialog.
                                ApplyPendingMigrationsSafely(context);
                            }
                            catch (Exception migrationError)
                            {
                                LogSchemaInitializationError("Migrate RestaurantDbContext", migrationError);
                                throw new InvalidOperationException(
                                    "No se pudo actualizar el esquema principal de la base de datos.",
                                    migrationError);
                            }

                            // Layout columns from migrations already applied are repaired before
                            // the layout migration, in the same way as for the main context.
                            var layoutMigrationColumns = DatabaseSchemaRepairer.RepairMissingColumnsFromAppliedMigrations(layoutContext);
                            try
                            {
                                // When the layout context's assembly defines no migrations,
                                // EnsureCreated builds the schema from the model instead.
                                // EnsureCreated does nothing when the database already has tables.
                                // Otherwise the standard Migrate runs, without the guarded path
                                // used for the main context.
                                var layoutMigrations = layoutContext.Database.GetMigrations();
                                if (layoutMigrations.Any())
                                {
                                    layoutContext.Database.Migrate();
                                }
                                else
                                {
                                    layoutContext.Database.EnsureCreated();
                                }
                            }
                            catch (Exception migrationError)
                            {
                                // The same logging and wrapping as for the main context, with a
                                // message naming the table-layout schema.
                                LogSchemaInitializationError("Migrate LayoutDbContext", migrationError);
                                throw new InvalidOperationException(
                                    "No se pudo actualizar el esquema de distribución de mesas.",
                                    migrationError);
                            }

                            // A second repair pass after migrating, for tables and columns the
                            // models need but migrations did not create. It covers both contexts
                            // and runs tables before columns, so new columns can land on new
                            // tables.
                            contextCreatedTables = DatabaseSchemaRepairer.RepairMissingTables(context);
                            layoutCreatedTables = DatabaseSchemaRepairer.RepairMissingTables(layoutContext);
                            var contextCreatedColumns = DatabaseSchemaRepairer.RepairMissingColumns(context);
                            var layoutCreatedColumns = DatabaseSchemaRepairer.RepairMissingColumns(layoutContext);
                            // Column lists from the early and late passes are merged
                            // case-insensitively and de-duplicated. A name found by both passes,
                            // even with different casing, is logged once.
                            contextRepairedMigrationColumns = earlyCatalogColumns
                                .Concat(contextCreatedColumns)
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToArray();
                            layoutRepairedMigrationColumns = layoutMigrationColumns
                                .Concat(layoutCreatedColumns)
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToArray();
                            // Runs after the generic repairs, so it works on tables that
                            // migrations and repairs have just created.
                            OrderAccountSchemaRepairer.Ensure(context);
                            // A log line is written only when some repair actually happened. The
                            // relative file name resolves against the process's current directory,
                            // and a failed write is ignored.
                            if (contextCreatedTables.Count > 0
                                || layoutCreatedTables.Count > 0
                                || contextRepairedMigrationColumns.Length > 0
                                || layoutRepairedMigrationColumns.Length > 0)
                            {
                                var repairLog =
                                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Tablas reparadas. " +
                                    $"Principal: {string.Join(", ", contextCreatedTables)}. " +
                                    $"Distribución: {string.Join(", ", layoutCreatedTables)}. " +
                                    $"Columnas principales: {string.Join(", ", contextRepairedMigrationColumns)}. " +
                                    $"Columnas de distribución: {string.Join(", ", layoutRepairedMigrationColumns)}." +
                                    Environment.NewLine;
                                try
                                {
                                    File.AppendAllText("schema_repair.log", repairLog);
                                }
                                catch
                                {
                                }
                            }

                            // GlobalId columns and the raw-SQL schema script run after the EF
                            // steps. Several of their statements alter tables that migrations or
                            // repairs create.
                            EnsureCatalogGlobalIdColumns(context);
                            InitializeDatabaseSchema(context, layoutContext);

                            // Final gate: anything still missing in either schema blocks startup,
                            // with names compared case-insensitively.
                            var missingAfterRepair = DatabaseSchemaRepairer
                                .FindMissingSchemaObjects(context)
                                .Concat(DatabaseSchemaRepairer.FindMissingSchemaObjects(layoutContext))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToArray();
                            if (missingAfterRepair.Length > 0)
                            {
                                // The message lists at most 12 names. For example, 15 missing
                                // objects show the first 12 followed by " y 3 más"; 12 or fewer
                                // show all of them with no suffix.
                                var preview = string.Join(", ", missingAfterRepair.Take(12));
                                var suffix = missingAfterRepair.Length > 12
                                    ? $" y {missingAfterRepair.Length - 12} más"
                                    : string.Empty;
                                throw new InvalidOperationException(
                                    $"El esquema local aún tiene objetos requeridos sin reparar: {preview}{suffix}. " +
                                    "Respalda la base y actualiza el POS antes de usar esta estación.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any schema failure is logged with the full exception text and shown with
                        // its inner message, which holds the underlying error for wrapped
                        // exceptions. The app then exits with code -1.
                        LogSchemaInitializationError("Inicio y reparación de esquema", ex);
                        MessageBox.Show($"Error al inicializar la base de datos local: {ex.Message}\n\nDetalles internos: {ex.InnerException?.Message}", "Error Crítico de Base de Datos", MessageBoxButton.OK, MessageBoxImage.Error);
                        Shutdown(-1);
                        return;
                    }
                }
                else
                {
                    try
                    {
                        // Client stations never change the shared schema. They compare it with
                        // both models and refuse to start if anything is missing, so the main
                        // station has to finish its own startup first.
                        using var scope = _serviceProvider.CreateScope();
                        var context = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
                        var layoutContext = scope.ServiceProvider.GetRequiredService<LayoutDbContext>();

                        // Objects missing from both schemas are combined and de-duplicated
                        // case-insensitively, and then previewed with the same 12-name limit as on
                        // the local path.
                        var missing = DatabaseSchemaRepairer.FindMissingSchemaObjects(context)
                            .Concat(DatabaseSchemaRepairer.FindMissingSchemaObjects(layoutContext))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        if (missing.Count > 0)
                        {
                            var preview = string.Join(", ", missing.Take(12));
                            var suffix = missing.Count > 12 ? $" y {missing.Count - 12} más" : string.Empty;
                            throw new InvalidOperationException(
                                $"La base compartida necesita actualizarse antes de usar esta estación. Faltan: {preview}{suffix}. " +
                                "Actualiza primero el POS en la estación principal, espera a que termine el inicio y vuelve a abrir esta estación.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any error is logged under its own label and shown as a warning. This
                        // covers a missing object or a failed catalog query, such as an
                        // unreachable server. The app then exits with code -1.
                        LogSchemaInitializationError("Verificación de esquema de estación cliente", ex);
                        MessageBox.Show(
                            "No se inició esta estación porque no se pudo confirmar que la base compartida tenga el esquema requerido.\n\n" +
                            ex.Message,
                            "Base de datos pendiente de actualización",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        Shutdown(-1);
                        return;
                    }
                }

                if (runtimeStationSettings.Mode != StationMode.Client)
                {
                    // The retry worker runs only where the database is local. Its token source is
                    // kept in the field so that OnExit can cancel it. The lambda captures the
                    // local variable, so it sees the same source.
                    var retryCancellation = new CancellationTokenSource();
                    _inventoryRetryCancellation = retryCancellation;
                    var inventoryRetryWorker = _serviceProvider.GetRequiredService<InventoryProcessingRetryWorker>();
                    _ = Task.Run(() => inventoryRetryWorker.RunAsync(retryCancellation.Token));
                }

                // The login window is set as MainWindow while it is shown modally. Cancelling it
                // shuts down before the KDS host, the broadcast or the main window start.
                var loginWindow = _serviceProvider.GetRequiredService<LoginWindow>();
                MainWindow = loginWindow;
                if (loginWindow.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }

                var inventoryService = _serviceProvider.GetRequiredService<IInventoryService>();

                // The same port is used to start the KDS host and is passed as the server port in
                // the UDP announcement.
                int kdsPort = 5099;

                if (runtimeStationSettings.Mode != StationMode.Client)
                {
                    // The KDS host starts on a pool thread on non-client stations, and any failure
                    // is swallowed. Login has already passed, and the main window opens without
                    // waiting for it.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await KdsServerHost.EnsureStartedAsync(kdsPort);
                        }
                        catch
                        {
                        }
                    });
                }

                // Only server-mode stations announce themselves on the network. The announcement
                // carries the SQL data source and catalog parsed from the main connection string,
                // and any failure to start it is ignored.
                if (runtimeStationSettings.Mode == StationMode.Server)
                {
                    try
                    {
                        var builder = new SqlConnectionStringBuilder(connectionString);
                        var broadcast = new UdpBroadcastService(serverPort: kdsPort, broadcastPort: 52525, version: "1.0", sqlDataSource: builder.DataSource, databaseName: builder.InitialCatalog);
                        broadcast.Start();
                    }
                    catch { }
                }

                // After login, the main window replaces the login window as MainWindow.
                // OnMainWindowClose then makes closing it end the application.
                var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
                MainWindow = mainWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                mainWindow.Show();

                // License sync and operational schema setup start only after the main window is
                // visible, so neither of them delays the UI.
                _ = Task.Run(() => RunSilentLicenseSyncIfDueAsync(stationSettingsService));
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // A separate scope for this background work, disposed once both
                        // EnsureSchemaAsync calls end. The refund schema is attempted only if the
                        // operations schema succeeded.
                        using var scope = _serviceProvider.CreateScope();
                        await scope.ServiceProvider.GetRequiredService<IRestaurantOperationsService>().EnsureSchemaAsync();
                        await scope.ServiceProvider.GetRequiredService<IRefundService>().EnsureSchemaAsync();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Only the base exception's message is written, to startup_log.txt in
                            // the current directory. A write failure is ignored, and the app keeps
                            // running either way.
                            File.AppendAllText(
                                "startup_log.txt",
                                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Operational schema initialization failed: {ex.GetBaseException().Message}{Environment.NewLine}");
                        }
                        catch
                        {
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Catch-all for unexpected errors anywhere in startup, such as a failing license
                // read, dialog or service resolution. It shows the message and calls Shutdown with
                // the default exit code.
                MessageBox.Show($"Error fatal al iniciar la aplicación: {ex.Message}", "Error de Inicio", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// Validates a server-activated license online at most once per SilentLicenseSyncInterval.
        /// The timestamp is stored only after a reachable, successful validation followed by an
        /// update check that does not throw, so any failure is retried on the next start. All
        /// exceptions are swallowed because the task runs unobserved.
        /// </summary>
        private async Task RunSilentLicenseSyncIfDueAsync(StationSettingsService stationSettingsService)
        {
            try
            {
                var settings = stationSettingsService.GetSettings();
                var now = DateTime.UtcNow;
                // The saved time is converted to UTC before subtracting. For example, a sync two
                // days ago gives 2 < 3 and returns, while one four days ago proceeds. A missing
                // timestamp always proceeds.
                if (settings.LastLicenseSyncAt.HasValue &&
                    (now - settings.LastLicenseSyncAt.Value.ToUniversalTime()) < SilentLicenseSyncInterval)
                {
                    return;
                }

                var licenseManager = new LicenseManager();
                var currentLicense = licenseManager.GetCurrentLicense();
                // Only licenses that have a key and are in ServerActivated mode are synced. A
                // null, keyless or otherwise activated license returns without touching the
                // timestamp.
                if (currentLicense == null ||
                    string.IsNullOrWhiteSpace(currentLicense.LicenseKey) ||
                    currentLicense.Mode != LicenseMode.ServerActivated)
                {
                    return;
                }

                var client = new OnlineLicenseClient(null);
                // The machine id is sent with the key, so the validation concerns this machine and
                // not only the key.
                var machineId = HardwareIdGenerator.GetMachineId();
                var result = await client.ValidateAsync(currentLicense.LicenseKey, machineId);
                // Both flags must hold: an unreachable server and a rejected key are each treated
                // as not synced.
                if (result.Reachable && result.Success)
                {
                    // The version falls back to "1.0.0" when the assembly carries no version.
                    var appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
                    // The update check's result is not used here. Only its completing without an
                    // exception matters before the timestamp is saved.
                    await client.CheckUpdatesAsync(currentLicense.LicenseKey, machineId, appVersion);
                    // The timestamp saved is the "now" captured before the network calls, so the
                    // next interval counts from the start of this attempt.
                    settings.LastLicenseSyncAt = now;
                    stationSettingsService.SaveSettings(settings);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends an anonymous installation heartbeat at most once per AnonymousTelemetryInterval,
        /// with the same UTC gating as the license sync. It is sent whether or not a license
        /// exists, and the interval timestamp is saved only when the server reports success. All
        /// errors are swallowed.
        /// </summary>
        private async Task RunAnonymousTelemetryIfDueAsync(StationSettingsService stationSettingsService)
        {
            try
            {
                var settings = stationSettingsService.GetSettings();
                var now = DateTime.UtcNow;
                if (settings.LastAnonymousTelemetryAt.HasValue &&
                    (now - settings.LastAnonymousTelemetryAt.Value.ToUniversalTime()) < AnonymousTelemetryInterval)
                {
                    return;
                }

                // The installation id is generated once: a GUID in N format (32 hex digits, no
                // hyphens), upper-cased. It is saved immediately, so it stays the same even if
                // this heartbeat fails.
                if (string.IsNullOrWhiteSpace(settings.InstallationId))
                {
                    settings.InstallationId = Guid.NewGuid().ToString("N").ToUpperInvariant();
                    stationSettingsService.SaveSettings(settings);
                }

                var licenseManager = new LicenseManager();
                var currentLicense = licenseManager.GetCurrentLicense();
                var client = new OnlineLicenseClient(null);
                var machineId = HardwareIdGenerator.GetMachineId();
                var appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
                // The status is derived without any network call, from the stored license or, when
                // there is none, from the trial state.
                var anonymousStatus = ResolveAnonymousLicenseStatus(currentLicense);

                // The license key is included only when it is non-blank; otherwise null is sent.
                // Every heartbeat from this method carries "startup" as its last value.
                var telemetry = await client.SendInstallationHeartbeatAsync(new OnlineInstallationTelemetryRequest(
                    settings.InstallationId,
                    machineId,
                    Environment.MachineName,
                    appVersion,
                    settings.Mode.ToString(),
                    anonymousStatus,
                    string.IsNullOrWhiteSpace(currentLicense?.LicenseKey) ? null : currentLicense.LicenseKey,
                    "startup"));
                // A failed send returns without saving the timestamp, so the next start tries
                // again.
                if (!telemetry.Success)
                {
                    return;
                }

                settings.LastAnonymousTelemetryAt = now;
                stationSettingsService.SaveSettings(settings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps the license to a fixed status string for telemetry. No license gives NoLicenseTrial
        /// or NoLicenseExpired from the trial check. A permanent license gives LicensedOnline when
        /// server-activated and LicensedLegacy otherwise. Every other license type gives
        /// LicensedTrial.
        /// </summary>
        private static string ResolveAnonymousLicenseStatus(LicenseInfo? license)
        {
            if (license == null)
            {
                // Only the first value of the trial-status tuple, whether the trial is active, is
                // used.
                var (active, _, _) = TrialManager.CheckTrialStatus();
                return active ? "NoLicenseTrial" : "NoLicenseExpired";
            }

            if (license.Type == LicenseType.Permanent)
            {
                return license.Mode != LicenseMode.ServerActivated
                    ? "LicensedLegacy"
                    : "LicensedOnline";
            }

            return "LicensedTrial";
        }

        /// <summary>
        /// Appends the Windows account, its SID and the target server, catalog and
        /// integrated-security flag to database_startup.log under the roaming application-data
        /// folder. No user id or password from the connection string is written. Any failure,
        /// including an unparsable string, is ignored so that logging cannot stop startup.
        /// </summary>
        private static void LogDatabaseStartupIdentity(StationMode mode, string connectionString)
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                var builder = new SqlConnectionStringBuilder(connectionString);
                var logPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RALDATIXRestaurant",
                    "database_startup.log");
                // Creates the log folder if needed. The call does nothing when the folder already
                // exists, so it can run on every start.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(
                    logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Mode={mode}; WindowsIdentity={identity.Name}; SID={identity.User?.Value}; " +
                    $"DataSource={builder.DataSource}; Database={builder.InitialCatalog}; IntegratedSecurity={builder.IntegratedSecurity}." +
                    Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes sure the named database exists and is ONLINE on the server from the given string,
        /// creating it if absent. Only the layout database may be dropped and recreated, and only
        /// when it is not ONLINE and every registered data and log file is confirmed missing from
        /// disk. Any other state that is not ONLINE throws with the file paths, and the database is
        /// left as it is.
        /// </summary>
        private static void EnsureLocalDatabaseExists(string applicationConnectionString, string databaseName)
        {
            // The master connection keeps the server and credentials, switches the catalog to
            // master and uses a timeout of at least 8 seconds. For example, an application timeout
            // of 5 gives 8, and one of 10 stays 10.
            var masterBuilder = new SqlConnectionStringBuilder(applicationConnectionString)
            {
                InitialCatalog = "master",
                ConnectTimeout = Math.Max(8, new SqlConnectionStringBuilder(applicationConnectionString).ConnectTimeout)
            };

            using var connection = new SqlConnection(masterBuilder.ConnectionString);
            try
            {
                // Opening master fails with SQL Server error 18456 (login failed) when the Windows
                // account is not a server login. That case is rethrown with the account name;
                // other errors propagate unchanged to the schema catch in startup.
                connection.Open();
            }
            catch (SqlException exception) when (exception.Number == 18456)
            {
                var identity = WindowsIdentity.GetCurrent().Name;
                throw new InvalidOperationException(
                    $"SQL Express rechazó la cuenta Windows '{identity}' al abrir master. El instalador debe registrar esta misma cuenta como login de SQLEXPRESS. Revisa sql_setup.log en %AppData%\\RALDATIXRestaurant.",
                    exception);
            }

            // A null state means there is no row in sys.databases, so the database does not exist
            // yet.
            var state = ReadDatabaseState(connection, databaseName);
            var createdDatabase = false;
            var recreatedOrphanedLayout = false;

            if (state == null)
            {
                using var createDatabaseCommand = connection.CreateCommand();
                // The name goes through QuoteSqlIdentifier because CREATE DATABASE cannot take the
                // name as a parameter.
                createDatabaseCommand.CommandText =
                    "CREATE DATABASE " + QuoteSqlIdentifier(databaseName);
                try
                {
                    // Error 1801 (database already exists) means another path created it between
                    // the check and the CREATE. The state is then re-read, and the error is
                    // rethrown only if the database still cannot be found. Error 262 (permission
                    // denied) becomes a message naming the CREATE ANY DATABASE permission.
                    createDatabaseCommand.ExecuteNonQuery();
                    createdDatabase = true;
                }
                catch (SqlException exception) when (exception.Number == 1801)
                {
                    // Another startup path created it after our initial check.
                    state = ReadDatabaseState(connection, databaseName);
                    if (state == null)
                    {
                        throw;
                    }
                }
                catch (SqlException exception) when (exception.Number == 262)
                {
                    throw new InvalidOperationException(
                        $"No se pudo crear la base '{databaseName}'. El login Windows de esta estación " +
                        "necesita el permiso CREATE ANY DATABASE en SQLEXPRESS.",
                        exception);
                }

                // After a successful CREATE the state is still null, so it is read now. The 1801
                // branch has already set it and is left alone.
                state ??= ReadDatabaseState(connection, databaseName);
            }

            // Any state other than ONLINE leads here, including a null read after creation.
            if (!string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase))
            {
                var files = ReadDatabaseFilePaths(connection, databaseName);
                // Recreating is allowed only for the layout database, and only when all its
                // registered files are definitely missing. The DROP and CREATE use the fixed
                // layout name, which IsLayoutDatabase has just matched, rather than the parameter.
                if (IsLayoutDatabase(databaseName) && AreAllRegisteredFilesDefinitelyMissing(files))
                {
                    using (var dropCommand = connection.CreateCommand())
                    {
                        dropCommand.CommandText = "DROP DATABASE [RestaurantPOS_Layout];";
                        dropCommand.ExecuteNonQuery();
                    }

                    using (var createCommand = connection.CreateCommand())
                    {
                        createCommand.CommandText = "CREATE DATABASE [RestaurantPOS_Layout];";
                        createCommand.ExecuteNonQuery();
                    }

                    // Re-read so that the ONLINE check below judges the recreated database, and
                    // both flags choose the wording of the log entry.
                    state = ReadDatabaseState(connection, databaseName);
                    createdDatabase = true;
                    recreatedOrphanedLayout = true;
                }
                else
                {
                    // Otherwise the error lists every registered physical path, joined with " | ",
                    // so the files can be located. An empty file list adds nothing to the message.
                    var fileList = files.Count == 0
                        ? string.Empty
                        : $" Rutas registradas: {string.Join(" | ", files.Select(file => file.PhysicalPath))}";
                    throw new InvalidOperationException(
                        $"La base '{databaseName}' ya existe en SQLEXPRESS, pero está en estado {state ?? "desconocido"}." +
                        $"{fileList} No se eliminó ni se recreó porque sus archivos podrían conservar datos.");
                }
            }

            // Second check for a recreated layout database that is still not ONLINE, and for a
            // created database whose state read returned something else.
            if (!string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"La base '{databaseName}' quedó en estado {state ?? "desconocido"} después de intentar crearla.");
            }

            try
            {
                // Records which branch ran: recreated orphaned layout, created, or kept existing.
                // Logging errors are ignored.
                var logPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RALDATIXRestaurant",
                    "database_startup.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(
                    logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Database={databaseName}; State=ONLINE; " +
                    $"Action={(recreatedOrphanedLayout ? "recreated orphaned Layout after all registered files were confirmed missing" : createdDatabase ? "created" : "kept existing")}." +
                    Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the state_desc text for the name, or null when no row matches: ExecuteScalar
        /// then returns null and the as-cast keeps it null. The parameter length of 128 matches the
        /// sysname type used for database names.
        /// </summary>
        private static string? ReadDatabaseState(SqlConnection connection, string databaseName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT state_desc FROM sys.databases WHERE name = @databaseName";
            command.Parameters.Add("@databaseName", SqlDbType.NVarChar, 128).Value = databaseName;
            return command.ExecuteScalar() as string;
        }

        /// <summary>
        /// Lists the data (ROWS) and log (LOG) files the server has registered for the database.
        /// DB_ID yields NULL for an unknown name, so the list is then empty. Other file types are
        /// filtered out by the IN clause.
        /// </summary>
        private static List<(string Type, string PhysicalPath)> ReadDatabaseFilePaths(
            SqlConnection connection,
            string databaseName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT type_desc, physical_name
FROM sys.master_files
WHERE database_id = DB_ID(@databaseName) AND type_desc IN (N'ROWS', N'LOG')";
            command.Parameters.Add("@databaseName", SqlDbType.NVarChar, 128).Value = databaseName;
            using var reader = command.ExecuteReader();
            var files = new List<(string Type, string PhysicalPath)>();
            while (reader.Read())
            {
                // Both columns are read as strings in query order: type first, then physical path.
                files.Add((reader.GetString(0), reader.GetString(1)));
            }

            return files;
        }

        /// <summary>
        /// Case-insensitive match against the only database that EnsureLocalDatabaseExists may drop
        /// and recreate.
        /// </summary>
        private static bool IsLayoutDatabase(string databaseName)
        {
            return string.Equals(databaseName, "RestaurantPOS_Layout", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when there are at least two files, at least one of them data and one log, and
        /// every file is definitely missing. For example, a missing data file with its log still
        /// present gives false, so the database is kept.
        /// </summary>
        private static bool AreAllRegisteredFilesDefinitelyMissing(
            IReadOnlyCollection<(string Type, string PhysicalPath)> files)
        {
            if (files.Count < 2)
            {
                return false;
            }

            bool hasData = files.Any(file => string.Equals(file.Type, "ROWS", StringComparison.OrdinalIgnoreCase));
            bool hasLog = files.Any(file => string.Equals(file.Type, "LOG", StringComparison.OrdinalIgnoreCase));
            return hasData && hasLog && files.All(file => IsDefinitelyMissingFile(file.PhysicalPath));
        }

        /// <summary>
        /// Checks from this process whether a registered path is gone. Only FileNotFoundException
        /// and DirectoryNotFoundException count as missing. Access denied, I/O or any other error,
        /// and a blank path, all return false, so any doubt keeps the database.
        /// </summary>
        private static bool IsDefinitelyMissingFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                // Reading attributes succeeds for both files and folders, so any existing entry at
                // the path counts as present.
                File.GetAttributes(path);
                return false;
            }
            catch (FileNotFoundException)
            {
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps a name in brackets and doubles each closing bracket, which is how SQL Server
        /// escapes identifiers. For example, a]b becomes [a]]b].
        /// </summary>
        private static string QuoteSqlIdentifier(string value)
        {
            return "[" + value.Replace("]", "]]", StringComparison.Ordinal) + "]";
        }

        /// <summary>
        /// Brings the main database up to the latest migration without failing on objects that
        /// already exist. If the database holds no table besides the history table, it gets a
        /// normal Migrate. Otherwise missing tables and columns are repaired, unit rows 1 to 5 and
        /// the history table are ensured, and each unapplied migration is replayed operation by
        /// operation with existence checks. Each replayed migration is then recorded in the history
        /// table by hand.
        /// </summary>
        private static void ApplyPendingMigrationsSafely(RestaurantDbContext context)
        {
            // The CASE returns 1 if any table other than __EFMigrationsHistory exists and 0
            // otherwise. The variable holds that flag, not a count.
            var userTableCount = ExecuteSchemaScalar(
                context,
                "SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.tables WHERE name <> N'__EFMigrationsHistory') THEN 1 ELSE 0 END");
            if (userTableCount == 0)
            {
                context.Database.Migrate();
                return;
            }

            // Repairs run before the replay, so later operations find the tables and columns the
            // model needs, and their creation is skipped where they already exist.
            DatabaseSchemaRepairer.RepairMissingTables(context);
            DatabaseSchemaRepairer.RepairMissingColumns(context);
            // Unit rows with Ids 1 to 5 are inserted only where missing, so repeated runs add
            // nothing. The history table is created with the column types Entity Framework uses
            // for SQL Server, so reading applied migrations and the manual inserts below both
            // work.
            context.Database.ExecuteSqlRaw(@"
                IF OBJECT_ID(N'dbo.Units', N'U') IS NOT NULL
                BEGIN
                    IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Id = 1) INSERT dbo.Units (Id, Abbreviation, ConversionFactor, IsBaseUnit, Name, Type) VALUES (1, N'g', 1, 1, N'Gramo', N'Peso');
                    IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Id = 2) INSERT dbo.Units (Id, Abbreviation, ConversionFactor, IsBaseUnit, Name, Type) VALUES (2, N'kg', 1000, 0, N'Kilogramo', N'Peso');
                    IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Id = 3) INSERT dbo.Units (Id, Abbreviation, ConversionFactor, IsBaseUnit, Name, Type) VALUES (3, N'ml', 1, 1, N'Mililitro', N'Volumen');
                    IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Id = 4) INSERT dbo.Units (Id, Abbreviation, ConversionFactor, IsBaseUnit, Name, Type) VALUES (4, N'L', 1000, 0, N'Litro', N'Volumen');
                    IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Id = 5) INSERT dbo.Units (Id, Abbreviation, ConversionFactor, IsBaseUnit, Name, Type) VALUES (5, N'pza', 1, 1, N'Pieza', N'Unidad');
                END;

                IF OBJECT_ID(N'dbo.__EFMigrationsHistory', N'U') IS NULL
                    CREATE TABLE dbo.__EFMigrationsHistory (
                        MigrationId nvarchar(150) NOT NULL CONSTRAINT PK___EFMigrationsHistory PRIMARY KEY,
                        ProductVersion nvarchar(32) NOT NULL); ");

            // Applied ids are compared ordinally. The migrations assembly and SQL generator come
            // from the context's internal services, and the design-time model is the one used to
            // generate each operation's SQL.
            var applied = context.Database.GetAppliedMigrations().ToHashSet(StringComparer.Ordinal);
            var migrationsAssembly = context.GetService<IMigrationsAssembly>();
            var generator = context.GetService<IMigrationsSqlGenerator>();
            var model = context.GetService<IDesignTimeModel>().Model;
            // CreateMigration needs the provider name to build provider-specific operations. A
            // null provider stops the upgrade with an error, before any migration is replayed.
            var providerName = context.Database.ProviderName
                ?? throw new InvalidOperationException("No se identificó el proveedor de base de datos para ejecutar las migraciones.");

            // Migrations run in ordinal order of their ids. The ids start with a timestamp, so
            // this order is chronological.
            foreach (var (migrationId, migrationType) in migrationsAssembly.Migrations
                .OrderBy(item => item.Key, StringComparer.Ordinal))
            {
                if (applied.Contains(migrationId))
                {
                    continue;
                }

                var migration = migrationsAssembly.CreateMigration(migrationType, providerName);
                foreach (var operation in migration.UpOperations)
                {
                    // An existing table is not created again, but its foreign keys are still added
                    // one by one where missing, since the table may predate them.
                    if (operation is CreateTableOperation createTable)
                    {
                        if (SchemaTableExists(context, createTable.Schema, createTable.Name))
                        {
                            foreach (var foreignKey in createTable.ForeignKeys)
                            {
                                ExecuteMigrationOperationIfMissing(context, generator, model, foreignKey);
                            }

                            continue;
                        }
                    }
                    else if (operation is InsertDataOperation || MigrationOperationAlreadyExists(context, operation))
                    {
                        // Seed-data inserts are always skipped on this path. Other operations are
                        // skipped when MigrationOperationAlreadyExists finds their object.
                        continue;
                    }

                    // Everything else runs as generated SQL, including operation types that the
                    // existence check does not know.
                    ExecuteMigrationOperation(context, generator, model, operation);
                }

                // Each migration is recorded after all its operations have run, with a fixed
                // product-version text. The interpolated id is sent as a SQL parameter. If an
                // operation throws, the row is not written, and the migration is taken up again on
                // the next start.
                context.Database.ExecuteSqlInterpolated($@"
                    INSERT INTO dbo.__EFMigrationsHistory (MigrationId, ProductVersion)
                    VALUES ({migrationId}, N'8.0.0');");
            }
        }

        /// <summary>
        /// Checks only four operation types by name in their schema: added columns, created
        /// indexes, added foreign keys and created tables. Every other operation returns false and
        /// is executed.
        /// </summary>
        private static bool MigrationOperationAlreadyExists(
            DbContext context,
            MigrationOperation operation)
        {
            return operation switch
            {
                AddColumnOperation column => SchemaColumnExists(
                    context,
                    column.Schema,
                    column.Table,
                    column.Name),
                CreateIndexOperation index => SchemaIndexExists(
                    context,
                    index.Schema,
                    index.Table,
                    index.Name),
                AddForeignKeyOperation foreignKey => SchemaForeignKeyExists(
                    context,
                    foreignKey.Schema,
                    foreignKey.Table,
                    foreignKey.Name),
                CreateTableOperation table => SchemaTableExists(context, table.Schema, table.Name),
                _ => false
            };
        }

        /// <summary>
        /// Used for the foreign keys of an already existing table. A key that exists by name is
        /// skipped; anything else runs.
        /// </summary>
        private static void ExecuteMigrationOperationIfMissing(
            DbContext context,
            IMigrationsSqlGenerator generator,
            Microsoft.EntityFrameworkCore.Metadata.IModel model,
            MigrationOperation operation)
        {
            if (operation is AddForeignKeyOperation foreignKey &&
                SchemaForeignKeyExists(context, foreignKey.Schema, foreignKey.Table, foreignKey.Name))
            {
                return;
            }

            ExecuteMigrationOperation(context, generator, model, operation);
        }

        /// <summary>
        /// The generator may return several commands for one operation. Each runs separately
        /// through ExecuteSqlRaw, in the order given.
        /// </summary>
        private static void ExecuteMigrationOperation(
            DbContext context,
            IMigrationsSqlGenerator generator,
            Microsoft.EntityFrameworkCore.Metadata.IModel model,
            MigrationOperation operation)
        {
            foreach (var command in generator.Generate(
                [operation],
                model,
                MigrationsSqlGenerationOptions.Default))
            {
                context.Database.ExecuteSqlRaw(command.CommandText);
            }
        }

        /// <summary>
        /// The catalog lookups take schema and names as parameters. A null schema, which migration
        /// operations carry for the default schema, is treated as dbo. A missing table makes the
        /// lookup return false.
        /// </summary>
        private static bool SchemaTableExists(DbContext context, string schema, string table)
        {
            return ExecuteSchemaScalar(context, @"SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id
                    WHERE s.name = @schema AND t.name = @table) THEN 1 ELSE 0 END",
                ("@schema", schema ?? "dbo"), ("@table", table)) != 0;
        }

        /// <summary>
        /// A column is matched by name on the table found through its schema.
        /// </summary>
        private static bool SchemaColumnExists(
            DbContext context,
            string schema,
            string table,
            string column)
        {
            return ExecuteSchemaScalar(context, @"SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM sys.columns c JOIN sys.tables t ON t.object_id = c.object_id
                    JOIN sys.schemas s ON s.schema_id = t.schema_id
                    WHERE s.name = @schema AND t.name = @table AND c.name = @column) THEN 1 ELSE 0 END",
                ("@schema", schema ?? "dbo"), ("@table", table), ("@column", column)) != 0;
        }

        /// <summary>
        /// Index names are matched per table, so an index with the same name on another table does
        /// not count.
        /// </summary>
        private static bool SchemaIndexExists(DbContext context, string schema, string table, string index)
        {
            return ExecuteSchemaScalar(context, @"SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id
                    JOIN sys.schemas s ON s.schema_id = t.schema_id
                    WHERE s.name = @schema AND t.name = @table AND i.name = @index) THEN 1 ELSE 0 END",
                ("@schema", schema ?? "dbo"), ("@table", table), ("@index", index)) != 0;
        }

        /// <summary>
        /// Foreign keys are matched by name on their parent table, the one that holds the key
        /// columns.
        /// </summary>
        private static bool SchemaForeignKeyExists(
            DbContext context,
            string schema,
            string table,
            string foreignKey)
        {
            return ExecuteSchemaScalar(context, @"SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM sys.foreign_keys fk JOIN sys.tables t ON t.object_id = fk.parent_object_id
                    JOIN sys.schemas s ON s.schema_id = t.schema_id
                    WHERE s.name = @schema AND t.name = @table AND fk.name = @foreignKey) THEN 1 ELSE 0 END",
                ("@schema", schema ?? "dbo"), ("@table", table), ("@foreignKey", foreignKey)) != 0;
        }

        /// <summary>
        /// Runs a scalar query and converts the result to int. The connection is opened only if it
        /// was closed and then closed again in the finally block, so a caller's open connection
        /// stays open. The parameters are generic DbParameters whose types are inferred from the
        /// values. A null result converts to 0.
        /// </summary>
        private static int ExecuteSchemaScalar(DbContext context, string sql, params (string Name, object Value)[] parameters)
        {
            var connection = context.Database.GetDbConnection();
            var openedHere = connection.State != ConnectionState.Open;
            if (openedHere)
            {
                context.Database.OpenConnection();
            }

            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                foreach (var (name, value) in parameters)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = name;
                    parameter.Value = value;
                    command.Parameters.Add(parameter);
                }

                return Convert.ToInt32(command.ExecuteScalar());
            }
            finally
            {
                if (openedHere)
                {
                    context.Database.CloseConnection();
                }
            }
        }

        private static void PrepareLegacyInventoryMigration(RestaurantDbContext context)
        {
            var pending = context.Database.GetPendingMigrations().ToArray();
            if (pending.Length == 0 ||
                !string.Equals(pending[0], "20260320165436_AddInventoryFieldsToProduct", StringComparison.Ordinal))
            {
                return;
            }

            DatabaseSchemaRepairer.RepairMissingTables(context);
            DatabaseSchemaRepairer.RepairMissingColumns(context);

            // Legacy installations could jump from the pre-inventory schema to the newest build.
            // Recreate only those objects in the first inventory migration so EF does not refuse to
            // create indexes for columns that the same migration is about to add.
            if (DatabaseSchemaRepairer.FindMissingSchemaObjects(context).Count > 0)
            {
                return;
            }

            context.Database.ExecuteSqlRaw(@"
                IF OBJECT_ID(N'dbo.Units', N'U') IS NOT NULL
                BEGIN
                    IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Id = 1) INSERT dbo.Units (Id, Abbreviation, ConversionFactor, IsBaseUnit, Name, Type) VALUES (1, N'g', 1, 1, N'Gramo', N'Peso');
                    IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Id = 2) INSERT dbo.Units (Id, Abbreviation, ConversionFactor, IsBaseUnit, Name, Type) VALUES (2, N'kg', 1000, 0, N'Kilogramo', N'Peso');
                    IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Id = 3) INSERT dbo.Units (Id, Abbreviation, ConversionFactor, IsBaseUnit, Name, Type) VALUES (3, N'ml', 1, 1, N'Mililitro', N'Volumen');
                    IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Id = 4) INSERT dbo.Units (Id, Abbreviation, ConversionFactor, IsBaseUnit, Name, Type) VALUES (4, N'L', 1000, 0, N'Litro', N'Volumen');
                    IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Id = 5) INSERT dbo.Units (Id, Abbreviation, ConversionFactor, IsBaseUnit, Name, Type) VALUES (5, N'pza', 1, 1, N'Pieza', N'Unidad');
                END;

                IF OBJECT_ID(N'dbo.Products', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Products', N'StockInventoryItemId') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Products') AND name = N'IX_Products_StockInventoryItemId') CREATE INDEX IX_Products_StockInventoryItemId ON dbo.Products(StockInventoryItemId);
                IF OBJECT_ID(N'dbo.InventoryItems', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.InventoryItems', N'UnitId') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.InventoryItems') AND name = N'IX_InventoryItems_UnitId') CREATE INDEX IX_InventoryItems_UnitId ON dbo.InventoryItems(UnitId);
                IF OBJECT_ID(N'dbo.ExtraIngredients', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ExtraIngredients') AND name = N'IX_ExtraIngredients_ExtraId') CREATE INDEX IX_ExtraIngredients_ExtraId ON dbo.ExtraIngredients(ExtraId);
                IF OBJECT_ID(N'dbo.ExtraIngredients', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ExtraIngredients') AND name = N'IX_ExtraIngredients_InventoryItemId') CREATE INDEX IX_ExtraIngredients_InventoryItemId ON dbo.ExtraIngredients(InventoryItemId);
                IF OBJECT_ID(N'dbo.InventoryTransactions', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.InventoryTransactions') AND name = N'IX_InventoryTransactions_InventoryItemId') CREATE INDEX IX_InventoryTransactions_InventoryItemId ON dbo.InventoryTransactions(InventoryItemId);
                IF OBJECT_ID(N'dbo.OrderItemExtras', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.OrderItemExtras') AND name = N'IX_OrderItemExtras_ExtraId') CREATE INDEX IX_OrderItemExtras_ExtraId ON dbo.OrderItemExtras(ExtraId);
                IF OBJECT_ID(N'dbo.OrderItemExtras', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.OrderItemExtras') AND name = N'IX_OrderItemExtras_OrderItemId') CREATE INDEX IX_OrderItemExtras_OrderItemId ON dbo.OrderItemExtras(OrderItemId);
                IF OBJECT_ID(N'dbo.ProductExtras', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ProductExtras') AND name = N'IX_ProductExtras_ExtraId') CREATE INDEX IX_ProductExtras_ExtraId ON dbo.ProductExtras(ExtraId);
                IF OBJECT_ID(N'dbo.ProductExtras', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ProductExtras') AND name = N'IX_ProductExtras_ProductId') CREATE INDEX IX_ProductExtras_ProductId ON dbo.ProductExtras(ProductId);
                IF OBJECT_ID(N'dbo.RecipeDetails', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.RecipeDetails') AND name = N'IX_RecipeDetails_InventoryItemId') CREATE INDEX IX_RecipeDetails_InventoryItemId ON dbo.RecipeDetails(InventoryItemId);
                IF OBJECT_ID(N'dbo.RecipeIngredients', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.RecipeIngredients') AND name = N'IX_RecipeIngredients_InventoryItemId') CREATE INDEX IX_RecipeIngredients_InventoryItemId ON dbo.RecipeIngredients(InventoryItemId);
                IF OBJECT_ID(N'dbo.RecipeIngredients', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.RecipeIngredients') AND name = N'IX_RecipeIngredients_RecipeId') CREATE INDEX IX_RecipeIngredients_RecipeId ON dbo.RecipeIngredients(RecipeId);
                IF OBJECT_ID(N'dbo.Recipes', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Recipes') AND name = N'IX_Recipes_ProductId') CREATE INDEX IX_Recipes_ProductId ON dbo.Recipes(ProductId);

                IF OBJECT_ID(N'dbo.InventoryItems', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.InventoryItems', N'UnitId') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_InventoryItems_Units_UnitId') ALTER TABLE dbo.InventoryItems ADD CONSTRAINT FK_InventoryItems_Units_UnitId FOREIGN KEY (UnitId) REFERENCES dbo.Units(Id) ON DELETE CASCADE;
                IF OBJECT_ID(N'dbo.Products', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Products', N'StockInventoryItemId') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Products_InventoryItems_StockInventoryItemId') ALTER TABLE dbo.Products ADD CONSTRAINT FK_Products_InventoryItems_StockInventoryItemId FOREIGN KEY (StockInventoryItemId) REFERENCES dbo.InventoryItems(Id);
                IF OBJECT_ID(N'dbo.InventoryTransactions', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_InventoryTransactions_InventoryItems_InventoryItemId') ALTER TABLE dbo.InventoryTransactions ADD CONSTRAINT FK_InventoryTransactions_InventoryItems_InventoryItemId FOREIGN KEY (InventoryItemId) REFERENCES dbo.InventoryItems(Id) ON DELETE CASCADE;
                IF OBJECT_ID(N'dbo.RecipeDetails', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_RecipeDetails_InventoryItems_InventoryItemId') ALTER TABLE dbo.RecipeDetails ADD CONSTRAINT FK_RecipeDetails_InventoryItems_InventoryItemId FOREIGN KEY (InventoryItemId) REFERENCES dbo.InventoryItems(Id) ON DELETE CASCADE;
                IF OBJECT_ID(N'dbo.Recipes', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Recipes_Products_ProductId') ALTER TABLE dbo.Recipes ADD CONSTRAINT FK_Recipes_Products_ProductId FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id) ON DELETE CASCADE;
                IF OBJECT_ID(N'dbo.ExtraIngredients', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_ExtraIngredients_Extras_ExtraId') ALTER TABLE dbo.ExtraIngredients ADD CONSTRAINT FK_ExtraIngredients_Extras_ExtraId FOREIGN KEY (ExtraId) REFERENCES dbo.Extras(Id) ON DELETE CASCADE;
                IF OBJECT_ID(N'dbo.ExtraIngredients', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_ExtraIngredients_InventoryItems_InventoryItemId') ALTER TABLE dbo.ExtraIngredients ADD CONSTRAINT FK_ExtraIngredients_InventoryItems_InventoryItemId FOREIGN KEY (InventoryItemId) REFERENCES dbo.InventoryItems(Id) ON DELETE CASCADE;
                IF OBJECT_ID(N'dbo.OrderItemExtras', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_OrderItemExtras_Extras_ExtraId') ALTER TABLE dbo.OrderItemExtras ADD CONSTRAINT FK_OrderItemExtras_Extras_ExtraId FOREIGN KEY (ExtraId) REFERENCES dbo.Extras(Id) ON DELETE NO ACTION;
                IF OBJECT_ID(N'dbo.OrderItemExtras', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_OrderItemExtras_OrderItems_OrderItemId') ALTER TABLE dbo.OrderItemExtras ADD CONSTRAINT FK_OrderItemExtras_OrderItems_OrderItemId FOREIGN KEY (OrderItemId) REFERENCES dbo.OrderItems(Id) ON DELETE CASCADE;
                IF OBJECT_ID(N'dbo.ProductExtras', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_ProductExtras_Extras_ExtraId') ALTER TABLE dbo.ProductExtras ADD CONSTRAINT FK_ProductExtras_Extras_ExtraId FOREIGN KEY (ExtraId) REFERENCES dbo.Extras(Id) ON DELETE CASCADE;
                IF OBJECT_ID(N'dbo.ProductExtras', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_ProductExtras_Products_ProductId') ALTER TABLE dbo.ProductExtras ADD CONSTRAINT FK_ProductExtras_Products_ProductId FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id) ON DELETE CASCADE;
                IF OBJECT_ID(N'dbo.RecipeIngredients', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_RecipeIngredients_InventoryItems_InventoryItemId') ALTER TABLE dbo.RecipeIngredients ADD CONSTRAINT FK_RecipeIngredients_InventoryItems_InventoryItemId FOREIGN KEY (InventoryItemId) REFERENCES dbo.InventoryItems(Id) ON DELETE CASCADE;
                IF OBJECT_ID(N'dbo.RecipeIngredients', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_RecipeIngredients_Recipes_RecipeId') ALTER TABLE dbo.RecipeIngredients ADD CONSTRAINT FK_RecipeIngredients_Recipes_RecipeId FOREIGN KEY (RecipeId) REFERENCES dbo.Recipes(Id) ON DELETE CASCADE;

                IF OBJECT_ID(N'dbo.__EFMigrationsHistory', N'U') IS NOT NULL
                   AND NOT EXISTS (SELECT 1 FROM dbo.__EFMigrationsHistory WHERE MigrationId = N'20260320165436_AddInventoryFieldsToProduct')
                   AND OBJECT_ID(N'dbo.Extras', N'U') IS NOT NULL
                   AND OBJECT_ID(N'dbo.InventoryTransactions', N'U') IS NOT NULL
                   AND OBJECT_ID(N'dbo.PreparationAreas', N'U') IS NOT NULL
                   AND OBJECT_ID(N'dbo.PrinterConfigs', N'U') IS NOT NULL
                   AND OBJECT_ID(N'dbo.RecipeDetails', N'U') IS NOT NULL
                   AND OBJECT_ID(N'dbo.Recipes', N'U') IS NOT NULL
                   AND OBJECT_ID(N'dbo.Units', N'U') IS NOT NULL
                   AND OBJECT_ID(N'dbo.ExtraIngredients', N'U') IS NOT NULL
                   AND OBJECT_ID(N'dbo.OrderItemExtras', N'U') IS NOT NULL
                   AND OBJECT_ID(N'dbo.ProductExtras', N'U') IS NOT NULL
                   AND OBJECT_ID(N'dbo.RecipeIngredients', N'U') IS NOT NULL
                   AND COL_LENGTH(N'dbo.Products', N'CustomAreaName') IS NOT NULL
                   AND COL_LENGTH(N'dbo.Products', N'InventoryType') IS NOT NULL
                   AND COL_LENGTH(N'dbo.Products', N'StockInventoryItemId') IS NOT NULL
                   AND COL_LENGTH(N'dbo.OrderItems', N'SendState') IS NOT NULL
                   AND COL_LENGTH(N'dbo.InventoryItems', N'UnitId') IS NOT NULL
                   AND NOT EXISTS (
                       SELECT 1 FROM (VALUES
                           (N'Products', N'IX_Products_StockInventoryItemId'),
                           (N'InventoryItems', N'IX_InventoryItems_UnitId'),
                           (N'ExtraIngredients', N'IX_ExtraIngredients_ExtraId'),
                           (N'ExtraIngredients', N'IX_ExtraIngredients_InventoryItemId'),
                           (N'InventoryTransactions', N'IX_InventoryTransactions_InventoryItemId'),
                           (N'OrderItemExtras', N'IX_OrderItemExtras_ExtraId'),
                           (N'OrderItemExtras', N'IX_OrderItemExtras_OrderItemId'),
                           (N'ProductExtras', N'IX_ProductExtras_ExtraId'),
                           (N'ProductExtras', N'IX_ProductExtras_ProductId'),
                           (N'RecipeDetails', N'IX_RecipeDetails_InventoryItemId'),
                           (N'RecipeIngredients', N'IX_RecipeIngredients_InventoryItemId'),
                           (N'RecipeIngredients', N'IX_RecipeIngredients_RecipeId'),
                           (N'Recipes', N'IX_Recipes_ProductId')
                       ) expected(TableName, IndexName)
                       WHERE NOT EXISTS (
                           SELECT 1 FROM sys.indexes i
                           WHERE i.object_id = OBJECT_ID(N'dbo.' + expected.TableName)
                             AND i.name = expected.IndexName))
                   AND EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_InventoryItems_Units_UnitId')
                   AND EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Products_InventoryItems_StockInventoryItemId')
                   AND (SELECT COUNT(*) FROM sys.foreign_keys WHERE name IN (
                       N'FK_InventoryTransactions_InventoryItems_InventoryItemId',
                       N'FK_RecipeDetails_InventoryItems_InventoryItemId',
                       N'FK_Recipes_Products_ProductId',
                       N'FK_ExtraIngredients_Extras_ExtraId',
                       N'FK_ExtraIngredients_InventoryItems_InventoryItemId',
                       N'FK_OrderItemExtras_Extras_ExtraId',
                       N'FK_OrderItemExtras_OrderItems_OrderItemId',
                       N'FK_ProductExtras_Extras_ExtraId',
                       N'FK_ProductExtras_Products_ProductId',
                       N'FK_RecipeIngredients_InventoryItems_InventoryItemId',
                       N'FK_RecipeIngredients_Recipes_RecipeId')) = 11
                BEGIN
                    INSERT dbo.__EFMigrationsHistory (MigrationId, ProductVersion)
                    VALUES (N'20260320165436_AddInventoryFieldsToProduct', N'8.0.0');
                END;");
        }


        /// <summary>
        /// Runs raw SQL batches that create or extend tables outside the EF migrations, first on
        /// the main context and then on the layout context. The statements are guarded by
        /// OBJECT_ID, COL_LENGTH or catalog checks, so a second run only repeats the unconditional
        /// row updates (category colors and built-in areas). Any failure is logged and rethrown
        /// wrapped.
        /// </summary>
        private void InitializeDatabaseSchema(RestaurantDbContext context, LayoutDbContext layoutContext)
        {
            try
            {
                // Creates Categories only if it is missing, with a GlobalId generated per row and
                // a default color.
                context.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('dbo.Categories', 'U') IS NULL
                    BEGIN
                        CREATE TABLE dbo.Categories (
                            Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Categories PRIMARY KEY,
                            GlobalId uniqueidentifier NOT NULL CONSTRAINT DF_Categories_GlobalId DEFAULT(NEWID()),
                            Name nvarchar(50) NOT NULL,
                            Description nvarchar(200) NULL,
                            ColorHex nvarchar(7) NOT NULL CONSTRAINT DF_Categories_ColorHex DEFAULT('#5C2D91'),
                            IsActive bit NOT NULL,
                            CreatedAt datetime2 NOT NULL
                        );
                    END;
                ");

                // WITH VALUES fills the new column with the default for rows that already exist.
                context.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('dbo.Categories', 'U') IS NOT NULL
                       AND COL_LENGTH('dbo.Categories', 'ColorHex') IS NULL
                        ALTER TABLE dbo.Categories ADD ColorHex nvarchar(7) NOT NULL
                            DEFAULT('#5C2D91') WITH VALUES;
                ");

                // Adding a NOT NULL column with a default fills the existing rows. NEWID gives
                // each row its own value, which the unique index below relies on.
                context.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('dbo.Categories', 'U') IS NOT NULL
                       AND COL_LENGTH('dbo.Categories', 'GlobalId') IS NULL
                        ALTER TABLE dbo.Categories ADD GlobalId uniqueidentifier NOT NULL
                            CONSTRAINT DF_Categories_GlobalId DEFAULT(NEWID());
                ");

                context.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('dbo.Categories', 'U') IS NOT NULL
                       AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Categories_GlobalId' AND object_id = OBJECT_ID('dbo.Categories'))
                        CREATE UNIQUE INDEX IX_Categories_GlobalId ON dbo.Categories(GlobalId);
                ");

                // Runs on every start: rows whose ColorHex equals the other literal are switched
                // to the current default color.
                context.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('dbo.Categories', 'U') IS NOT NULL
                        UPDATE dbo.Categories SET ColorHex = '#5C2D91' WHERE ColorHex = '#7C3AED';
                ");

                // Cashier shifts / cash registers + payments tracking
                context.Database.ExecuteSqlRaw(@"
                    IF COL_LENGTH('dbo.CashRegisters', 'ClosedByUserId') IS NULL
                        ALTER TABLE dbo.CashRegisters ADD ClosedByUserId int NULL;
                    IF COL_LENGTH('dbo.CashRegisters', 'TerminalId') IS NULL
                        ALTER TABLE dbo.CashRegisters ADD TerminalId int NULL;
                    IF COL_LENGTH('dbo.CashRegisters', 'TerminalCodeSnapshot') IS NULL
                        ALTER TABLE dbo.CashRegisters ADD TerminalCodeSnapshot nvarchar(20) NOT NULL DEFAULT('');
                    IF COL_LENGTH('dbo.CashRegisters', 'SessionNumber') IS NULL
                        ALTER TABLE dbo.CashRegisters ADD SessionNumber int NOT NULL DEFAULT(1);
                    IF COL_LENGTH('dbo.CashRegisters', 'TotalExpected') IS NULL
                        ALTER TABLE dbo.CashRegisters ADD TotalExpected decimal(10,2) NOT NULL DEFAULT(0);
                    IF COL_LENGTH('dbo.CashRegisters', 'TotalSold') IS NULL
                        ALTER TABLE dbo.CashRegisters ADD TotalSold decimal(10,2) NOT NULL DEFAULT(0);
                    IF COL_LENGTH('dbo.CashRegisters', 'OpeningBalance') IS NULL
                        ALTER TABLE dbo.CashRegisters ADD OpeningBalance decimal(10,2) NOT NULL DEFAULT(0);
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments', 'CashierUserId') IS NULL
                        ALTER TABLE dbo.Payments ADD CashierUserId int NULL;
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments', 'TerminalId') IS NULL
                        ALTER TABLE dbo.Payments ADD TerminalId int NULL;
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments', 'TerminalCodeSnapshot') IS NULL
                        ALTER TABLE dbo.Payments ADD TerminalCodeSnapshot nvarchar(20) NOT NULL DEFAULT('');
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments', 'OperationId') IS NULL
                        ALTER TABLE dbo.Payments ADD OperationId uniqueidentifier NULL;
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments', 'LocalFolioNumber') IS NULL
                        ALTER TABLE dbo.Payments ADD LocalFolioNumber int NULL;
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments', 'LocalFolioText') IS NULL
                        ALTER TABLE dbo.Payments ADD LocalFolioText nvarchar(30) NULL;
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments', 'CashRegisterId') IS NULL
                        ALTER TABLE dbo.Payments ADD CashRegisterId int NULL;
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments', 'IsCountedInCut') IS NULL
                        ALTER TABLE dbo.Payments ADD IsCountedInCut bit NOT NULL DEFAULT(0);
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments', 'TransferAmount') IS NULL
                        ALTER TABLE dbo.Payments ADD TransferAmount decimal(10,2) NOT NULL DEFAULT(0);
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments', 'ReferenceFolio') IS NULL
                        ALTER TABLE dbo.Payments ADD ReferenceFolio nvarchar(80) NULL;
                    IF COL_LENGTH('dbo.CashRegisters', 'Observations') IS NULL
                        ALTER TABLE dbo.CashRegisters ADD Observations nvarchar(1000) NULL;
                    IF COL_LENGTH('dbo.OrderItems', 'SendState') IS NULL
                        ALTER TABLE dbo.OrderItems ADD SendState int NOT NULL DEFAULT(0);
                    IF COL_LENGTH('dbo.OrderItems', 'CreatedAt') IS NULL
                        ALTER TABLE dbo.OrderItems ADD CreatedAt datetime2 NOT NULL DEFAULT(GETDATE());
                    IF COL_LENGTH('dbo.OrderItems', 'RedirectAreaName') IS NULL
                        ALTER TABLE dbo.OrderItems ADD RedirectAreaName nvarchar(100) NULL;
                    IF COL_LENGTH('dbo.OrderItems', 'CustomName') IS NULL
                        ALTER TABLE dbo.OrderItems ADD CustomName nvarchar(150) NULL;
                    IF COL_LENGTH('dbo.Tables', 'SalonName') IS NULL
                        ALTER TABLE dbo.Tables ADD SalonName nvarchar(80) NOT NULL DEFAULT('Principal');
                    IF COL_LENGTH('dbo.Products', 'CustomAreaName') IS NULL
                        ALTER TABLE dbo.Products ADD CustomAreaName nvarchar(100) NULL;
                    IF COL_LENGTH('dbo.Products', 'InventoryType') IS NULL
                        ALTER TABLE dbo.Products ADD InventoryType int NOT NULL DEFAULT(0);
                    IF COL_LENGTH('dbo.Products', 'StockInventoryItemId') IS NULL
                        ALTER TABLE dbo.Products ADD StockInventoryItemId int NULL;
                    IF OBJECT_ID('dbo.ExtraGroups','U') IS NULL
                        CREATE TABLE dbo.ExtraGroups(
                            Id int IDENTITY PRIMARY KEY,
                            GlobalId uniqueidentifier NOT NULL CONSTRAINT DF_ExtraGroups_GlobalId DEFAULT(NEWID()),
                            Name nvarchar(100) NOT NULL,
                            IsRequired bit NOT NULL DEFAULT(0),
                            MinSelections int NOT NULL DEFAULT(0),
                            MaxSelections int NOT NULL DEFAULT(1),
                            DisplayOrder int NOT NULL DEFAULT(0),
                            IsActive bit NOT NULL DEFAULT(1)
                        );
                    IF OBJECT_ID('dbo.ExtraGroups','U') IS NOT NULL AND COL_LENGTH('dbo.ExtraGroups', 'GlobalId') IS NULL
                        ALTER TABLE dbo.ExtraGroups ADD GlobalId uniqueidentifier NOT NULL CONSTRAINT DF_ExtraGroups_GlobalId DEFAULT(NEWID());
                    IF OBJECT_ID('dbo.ExtraGroups','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ExtraGroups_GlobalId' AND object_id = OBJECT_ID('dbo.ExtraGroups'))
                        CREATE UNIQUE INDEX IX_ExtraGroups_GlobalId ON dbo.ExtraGroups(GlobalId);
                    IF OBJECT_ID('dbo.Extras','U') IS NOT NULL AND COL_LENGTH('dbo.Extras', 'ExtraGroupId') IS NULL
                        ALTER TABLE dbo.Extras ADD ExtraGroupId int NULL;
                    IF OBJECT_ID('dbo.OrderItemExtras','U') IS NOT NULL AND COL_LENGTH('dbo.OrderItemExtras', 'ExtraGroupId') IS NULL
                        ALTER TABLE dbo.OrderItemExtras ADD ExtraGroupId int NULL;
                    IF OBJECT_ID('dbo.ProductExtraGroups','U') IS NULL
                        CREATE TABLE dbo.ProductExtraGroups(
                            Id int IDENTITY PRIMARY KEY,
                            ProductId int NOT NULL,
                            ExtraGroupId int NOT NULL
                        );
                    IF OBJECT_ID('dbo.ProductExtraGroups','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ProductExtraGroups_ProductId_ExtraGroupId' AND object_id = OBJECT_ID('dbo.ProductExtraGroups'))
                        CREATE UNIQUE INDEX IX_ProductExtraGroups_ProductId_ExtraGroupId ON dbo.ProductExtraGroups(ProductId, ExtraGroupId);
                    IF COL_LENGTH('dbo.PrinterConfigs', 'PaperWidth') IS NULL
                        ALTER TABLE dbo.PrinterConfigs ADD PaperWidth int NOT NULL DEFAULT(58);
                    IF COL_LENGTH('dbo.PrinterConfigs', 'CutMode') IS NULL
                        ALTER TABLE dbo.PrinterConfigs ADD CutMode int NOT NULL DEFAULT(0);
                    IF COL_LENGTH('dbo.Orders', 'PromotionDiscountAmount') IS NULL
                        ALTER TABLE dbo.Orders ADD PromotionDiscountAmount decimal(10,2) NOT NULL DEFAULT(0);
                    IF COL_LENGTH('dbo.Orders', 'DiscountType') IS NULL
                        ALTER TABLE dbo.Orders ADD DiscountType int NOT NULL DEFAULT(0);
                    IF COL_LENGTH('dbo.Orders', 'DiscountValue') IS NULL
                        ALTER TABLE dbo.Orders ADD DiscountValue decimal(10,2) NOT NULL DEFAULT(0);
                    IF COL_LENGTH('dbo.Orders', 'DiscountAmount') IS NULL
                        ALTER TABLE dbo.Orders ADD DiscountAmount decimal(10,2) NOT NULL DEFAULT(0);
                    IF COL_LENGTH('dbo.Orders', 'IsExternalSale') IS NULL
                        ALTER TABLE dbo.Orders ADD IsExternalSale bit NOT NULL DEFAULT(0);
                    IF COL_LENGTH('dbo.Orders', 'OperationId') IS NULL
                        ALTER TABLE dbo.Orders ADD OperationId uniqueidentifier NULL;
                    IF COL_LENGTH('dbo.Orders', 'CustomerId') IS NULL
                        ALTER TABLE dbo.Orders ADD CustomerId int NULL;
                    IF COL_LENGTH('dbo.PreparationAreas', 'PaperWidth') IS NULL
                        ALTER TABLE dbo.PreparationAreas ADD PaperWidth int NOT NULL DEFAULT(58);
                    IF COL_LENGTH('dbo.PreparationAreas', 'CutMode') IS NULL
                        ALTER TABLE dbo.PreparationAreas ADD CutMode int NOT NULL DEFAULT(0);
                    IF OBJECT_ID('dbo.Users','U') IS NOT NULL AND COL_LENGTH('dbo.Users', 'CashierAllowedSections') IS NULL
                        ALTER TABLE dbo.Users ADD CashierAllowedSections nvarchar(1000) NULL;
                    IF OBJECT_ID('dbo.Customers','U') IS NULL
                        CREATE TABLE dbo.Customers(
                            Id int IDENTITY PRIMARY KEY,
                            Name nvarchar(120) NOT NULL,
                            Phone nvarchar(40) NOT NULL DEFAULT(''),
                            Address nvarchar(250) NOT NULL DEFAULT(''),
                            IsActive bit NOT NULL DEFAULT(1),
                            CreatedAt datetime2 NOT NULL DEFAULT(GETDATE())
                        );
                    IF OBJECT_ID('dbo.Customers','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Customers_Phone' AND object_id = OBJECT_ID('dbo.Customers'))
                        CREATE INDEX IX_Customers_Phone ON dbo.Customers(Phone);
                    IF OBJECT_ID('dbo.OrderOperationalDetails','U') IS NOT NULL AND COL_LENGTH('dbo.OrderOperationalDetails','CustomerId') IS NULL
                        ALTER TABLE dbo.OrderOperationalDetails ADD CustomerId int NULL;
                    IF OBJECT_ID('dbo.Promotions','U') IS NOT NULL AND COL_LENGTH('dbo.Promotions','ApplicableProductQuantities') IS NULL
                        ALTER TABLE dbo.Promotions ADD ApplicableProductQuantities nvarchar(max) NULL;
                ");

                // Filtered unique indexes. Rows with a null OperationId are not limited, while
                // each non-null OperationId may appear only once per table, in Payments and in
                // Orders alike.
                context.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('dbo.Payments','U') IS NOT NULL AND COL_LENGTH('dbo.Payments','OperationId') IS NOT NULL
                    BEGIN
                        IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Payments_OperationId' AND object_id = OBJECT_ID('dbo.Payments'))
                            CREATE UNIQUE INDEX [IX_Payments_OperationId] ON [dbo].[Payments]([OperationId]) WHERE [OperationId] IS NOT NULL;
                    END

                    IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND COL_LENGTH('dbo.Orders','OperationId') IS NOT NULL
                    BEGIN
                        IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Orders_OperationId' AND object_id = OBJECT_ID('dbo.Orders'))
                            CREATE UNIQUE INDEX [IX_Orders_OperationId] ON [dbo].[Orders]([OperationId]) WHERE [OperationId] IS NOT NULL;
                    END
                ");

                // These tables are checked in sysobjects by name only, without a schema. The
                // indexes inside each block are created only when the table has just been created.
                // Payments references Orders with cascading delete, so Orders must already exist.
                context.Database.ExecuteSqlRaw(@"
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Terminals' AND xtype='U')
                    BEGIN
                        CREATE TABLE [Terminals] (
                            [Id] int NOT NULL IDENTITY,
                            [Code] nvarchar(20) NOT NULL,
                            [Name] nvarchar(60) NOT NULL,
                            [Mode] int NOT NULL DEFAULT(0),
                            [IsActive] bit NOT NULL DEFAULT(1),
                            [MachineId] nvarchar(200) NULL,
                            [LocalIdentifier] nvarchar(200) NULL,
                            [CreatedAt] datetime2 NOT NULL DEFAULT(GETDATE()),
                            [LastSeenAt] datetime2 NULL,
                            [Notes] nvarchar(500) NULL,
                            CONSTRAINT [PK_Terminals] PRIMARY KEY ([Id])
                        );
                        IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Terminals_Code' AND object_id = OBJECT_ID('Terminals'))
                            CREATE UNIQUE INDEX [IX_Terminals_Code] ON [Terminals]([Code]);
                    END;

                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Payments' AND xtype='U')
                    BEGIN
                        CREATE TABLE [Payments] (
                            [Id] int NOT NULL IDENTITY,
                            [OrderId] int NOT NULL,
                            [OperationId] uniqueidentifier NULL,
                            [CashierUserId] int NULL,
                            [TerminalId] int NULL,
                            [TerminalCodeSnapshot] nvarchar(20) NOT NULL DEFAULT(''),
                            [LocalFolioNumber] int NULL,
                            [LocalFolioText] nvarchar(30) NULL,
                            [CashRegisterId] int NULL,
                            [IsCountedInCut] bit NOT NULL DEFAULT(0),
                            [PaymentMethod] nvarchar(20) NOT NULL,
                            [Amount] decimal(10,2) NOT NULL,
                            [CashAmount] decimal(10,2) NOT NULL,
                            [CardAmount] decimal(10,2) NOT NULL,
                            [TransferAmount] decimal(10,2) NOT NULL DEFAULT(0),
                            [ReferenceFolio] nvarchar(80) NULL,
                            [Tip] decimal(10,2) NOT NULL,
                            [CreatedAt] datetime2 NOT NULL DEFAULT(GETDATE()),
                            CONSTRAINT [PK_Payments] PRIMARY KEY ([Id]),
                            CONSTRAINT [FK_Payments_Orders_OrderId] FOREIGN KEY ([OrderId]) REFERENCES [Orders]([Id]) ON DELETE CASCADE
                        );
                        IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Payments_OperationId' AND object_id = OBJECT_ID('dbo.Payments'))
                            CREATE UNIQUE INDEX [IX_Payments_OperationId] ON [dbo].[Payments]([OperationId]) WHERE [OperationId] IS NOT NULL;
                    END;

                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Promotions' AND xtype='U')
                    BEGIN
                        CREATE TABLE [Promotions] (
                            [Id] int NOT NULL IDENTITY,
                            [Name] nvarchar(max) NOT NULL,
                            [Description] nvarchar(max) NOT NULL,
                            [Type] int NOT NULL,
                            [IsActive] bit NOT NULL,
                            [ValidFrom] datetime2 NULL,
                            [ValidTo] datetime2 NULL,
                            [ValidDays] nvarchar(max) NULL,
                            [StartTime] time NULL,
                            [EndTime] time NULL,
                            [DiscountValue] decimal(18,2) NOT NULL,
                            [BuyQuantity] int NOT NULL,
                            [PayQuantity] int NOT NULL,
                            [IsAutomatic] bit NOT NULL,
                            [ApplicableProductIds] nvarchar(max) NULL,
                            [ApplicableProductQuantities] nvarchar(max) NULL,
                            [ApplicableCategoryIds] nvarchar(max) NULL,
                            [CreatedAt] datetime2 NOT NULL,
                            CONSTRAINT [PK_Promotions] PRIMARY KEY ([Id])
                        );
                    END;

                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='PrinterConfigs' AND xtype='U')
                    BEGIN
                        CREATE TABLE [PrinterConfigs] (
                            [Id] int NOT NULL IDENTITY,
                            [Zone] int NOT NULL,
                            [PrinterName] nvarchar(200) NOT NULL,
                            [PaperWidth] int NOT NULL DEFAULT(58),
                            [CutMode] int NOT NULL DEFAULT(0),
                            CONSTRAINT [PK_PrinterConfigs] PRIMARY KEY ([Id])
                        );
                        IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PrinterConfigs_Zone' AND object_id = OBJECT_ID('PrinterConfigs'))
                            CREATE UNIQUE INDEX [IX_PrinterConfigs_Zone] ON [PrinterConfigs]([Zone]);
                    END;

                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='PreparationAreas' AND xtype='U')
                    BEGIN
                        CREATE TABLE [PreparationAreas] (
                            [Id] int NOT NULL IDENTITY,
                            [GlobalId] uniqueidentifier NOT NULL CONSTRAINT [DF_PreparationAreas_GlobalId] DEFAULT(NEWID()),
                            [Name] nvarchar(100) NOT NULL,
                            [PrinterName] nvarchar(200) NULL,
                            [IsBuiltIn] bit NOT NULL DEFAULT(0),
                            [IsActive] bit NOT NULL DEFAULT(1),
                            [PaperWidth] int NOT NULL DEFAULT(58),
                            [CutMode] int NOT NULL DEFAULT(0),
                            [CreatedAt] datetime2 NOT NULL DEFAULT(GETDATE()),
                            CONSTRAINT [PK_PreparationAreas] PRIMARY KEY ([Id])
                        );
                        IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PreparationAreas_Name' AND object_id = OBJECT_ID('PreparationAreas'))
                            CREATE UNIQUE INDEX [IX_PreparationAreas_Name] ON [PreparationAreas]([Name]);
                    END;
                ");

                // Print jobs are keyed by a unique RequestKey, so a request is stored once, and an
                // index covers OrderId with Status. The guarded statements after the create block
                // add either index to an older table. The PreparationAreas part adds missing
                // columns and a default constraint on CreatedAt, PaperWidth or CutMode when the
                // column has none. It also ensures Cocina and Barra exist and marks them built-in
                // and active again on every start.
                context.Database.ExecuteSqlRaw(@"
                    IF OBJECT_ID('dbo.PrintDispatchJobs', 'U') IS NULL
                    BEGIN
                        CREATE TABLE dbo.PrintDispatchJobs (
                            Id uniqueidentifier NOT NULL CONSTRAINT PK_PrintDispatchJobs PRIMARY KEY,
                            RequestKey nvarchar(100) NOT NULL,
                            OrderId int NOT NULL,
                            Kind nvarchar(30) NOT NULL,
                            Status nvarchar(30) NOT NULL,
                            ResultJson nvarchar(max) NULL,
                            Error nvarchar(1000) NULL,
                            CreatedAt datetime2 NOT NULL,
                            UpdatedAt datetime2 NOT NULL
                        );
                        CREATE UNIQUE INDEX IX_PrintDispatchJobs_RequestKey ON dbo.PrintDispatchJobs(RequestKey);
                        CREATE INDEX IX_PrintDispatchJobs_OrderId_Status ON dbo.PrintDispatchJobs(OrderId, Status);
                    END;
                    IF OBJECT_ID('dbo.PrintDispatchJobs', 'U') IS NOT NULL
                       AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PrintDispatchJobs_RequestKey' AND object_id = OBJECT_ID('dbo.PrintDispatchJobs'))
                        CREATE UNIQUE INDEX IX_PrintDispatchJobs_RequestKey ON dbo.PrintDispatchJobs(RequestKey);
                    IF OBJECT_ID('dbo.PrintDispatchJobs', 'U') IS NOT NULL
                       AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PrintDispatchJobs_OrderId_Status' AND object_id = OBJECT_ID('dbo.PrintDispatchJobs'))
                        CREATE INDEX IX_PrintDispatchJobs_OrderId_Status ON dbo.PrintDispatchJobs(OrderId, Status);

                    IF OBJECT_ID('dbo.PreparationAreas','U') IS NOT NULL
                    BEGIN
                        IF COL_LENGTH('dbo.PreparationAreas', 'IsBuiltIn') IS NULL
                            ALTER TABLE dbo.PreparationAreas ADD IsBuiltIn bit NOT NULL DEFAULT(0);
                        IF COL_LENGTH('dbo.PreparationAreas', 'IsActive') IS NULL
                            ALTER TABLE dbo.PreparationAreas ADD IsActive bit NOT NULL DEFAULT(1);
                        IF COL_LENGTH('dbo.PreparationAreas', 'PaperWidth') IS NULL
                            ALTER TABLE dbo.PreparationAreas ADD PaperWidth int NOT NULL DEFAULT(58);
                        IF COL_LENGTH('dbo.PreparationAreas', 'CreatedAt') IS NULL
                            ALTER TABLE dbo.PreparationAreas ADD CreatedAt datetime2 NOT NULL DEFAULT(GETDATE());
                        IF COL_LENGTH('dbo.PreparationAreas', 'CutMode') IS NULL
                            ALTER TABLE dbo.PreparationAreas ADD CutMode int NOT NULL DEFAULT(0);

                        IF COL_LENGTH('dbo.PreparationAreas', 'CreatedAt') IS NOT NULL
                           AND NOT EXISTS (
                               SELECT 1
                               FROM sys.default_constraints dc
                               INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
                               WHERE dc.parent_object_id = OBJECT_ID('dbo.PreparationAreas')
                                 AND c.name = 'CreatedAt'
                           )
                            ALTER TABLE dbo.PreparationAreas ADD CONSTRAINT DF_PreparationAreas_CreatedAt DEFAULT(GETDATE()) FOR CreatedAt;

                        IF COL_LENGTH('dbo.PreparationAreas', 'PaperWidth') IS NOT NULL
                           AND NOT EXISTS (
                               SELECT 1
                               FROM sys.default_constraints dc
                               INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
                               WHERE dc.parent_object_id = OBJECT_ID('dbo.PreparationAreas')
                                 AND c.name = 'PaperWidth'
                           )
                            ALTER TABLE dbo.PreparationAreas ADD CONSTRAINT DF_PreparationAreas_PaperWidth DEFAULT(58) FOR PaperWidth;

                        IF COL_LENGTH('dbo.PreparationAreas', 'CutMode') IS NOT NULL
                           AND NOT EXISTS (
                               SELECT 1
                               FROM sys.default_constraints dc
                               INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
                               WHERE dc.parent_object_id = OBJECT_ID('dbo.PreparationAreas')
                                 AND c.name = 'CutMode'
                           )
                            ALTER TABLE dbo.PreparationAreas ADD CONSTRAINT DF_PreparationAreas_CutMode DEFAULT(0) FOR CutMode;

                        IF NOT EXISTS (SELECT 1 FROM dbo.PreparationAreas WHERE Name = 'Cocina')
                            INSERT INTO dbo.PreparationAreas(Name, IsBuiltIn, IsActive, CreatedAt) VALUES ('Cocina', 1, 1, GETDATE());
                        IF NOT EXISTS (SELECT 1 FROM dbo.PreparationAreas WHERE Name = 'Barra')
                            INSERT INTO dbo.PreparationAreas(Name, IsBuiltIn, IsActive, CreatedAt) VALUES ('Barra', 1, 1, GETDATE());

                        UPDATE dbo.PreparationAreas SET IsBuiltIn = 1, IsActive = 1 WHERE Name IN ('Cocina','Barra');
                    END
                ");

                // Units is created with five seed rows only when the table is new, and each seed
                // is then re-added by abbreviation if missing, so a deleted unit returns at the
                // next start. CostPerUnit is widened to decimal(16,8) when its scale is below 8,
                // for example from decimal(18,2). IsArchived is added WITH VALUES, so existing
                // rows get 0.
                context.Database.ExecuteSqlRaw(@"
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Units' AND xtype='U')
                    BEGIN
                        CREATE TABLE [Units] (
                            [Id] int NOT NULL IDENTITY,
                            [Name] nvarchar(50) NOT NULL,
                            [Abbreviation] nvarchar(10) NOT NULL,
                            [Type] nvarchar(20) NOT NULL,
                            [IsBaseUnit] bit NOT NULL,
                            [ConversionFactor] decimal(18,2) NOT NULL,
                            CONSTRAINT [PK_Units] PRIMARY KEY ([Id])
                        );
                        INSERT INTO [Units] ([Name], [Abbreviation], [Type], [IsBaseUnit], [ConversionFactor]) VALUES 
                        ('Gramo', 'g', 'Peso', 1, 1), ('Kilogramo', 'kg', 'Peso', 0, 1000),
                        ('Mililitro', 'ml', 'Volumen', 1, 1), ('Litro', 'L', 'Volumen', 0, 1000),
                        ('Pieza', 'pza', 'Unidad', 1, 1);
                    END;

                    IF OBJECT_ID('dbo.Units','U') IS NOT NULL
                    BEGIN
                        IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Abbreviation = 'g')
                            INSERT INTO dbo.Units(Name, Abbreviation, Type, IsBaseUnit, ConversionFactor) VALUES ('Gramo', 'g', 'Peso', 1, 1);
                        IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Abbreviation = 'kg')
                            INSERT INTO dbo.Units(Name, Abbreviation, Type, IsBaseUnit, ConversionFactor) VALUES ('Kilogramo', 'kg', 'Peso', 0, 1000);
                        IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Abbreviation = 'ml')
                            INSERT INTO dbo.Units(Name, Abbreviation, Type, IsBaseUnit, ConversionFactor) VALUES ('Mililitro', 'ml', 'Volumen', 1, 1);
                        IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Abbreviation = 'L')
                            INSERT INTO dbo.Units(Name, Abbreviation, Type, IsBaseUnit, ConversionFactor) VALUES ('Litro', 'L', 'Volumen', 0, 1000);
                        IF NOT EXISTS (SELECT 1 FROM dbo.Units WHERE Abbreviation = 'pza')
                            INSERT INTO dbo.Units(Name, Abbreviation, Type, IsBaseUnit, ConversionFactor) VALUES ('Pieza', 'pza', 'Unidad', 1, 1);
                    END;

                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='InventoryItems' AND xtype='U')
                    BEGIN
                        CREATE TABLE [InventoryItems] (
                            [Id] int NOT NULL IDENTITY,
                            [Name] nvarchar(100) NOT NULL,
                            [UnitId] int NOT NULL DEFAULT(1),
                            [CurrentStock] decimal(10,3) NOT NULL DEFAULT(0),
                            [MinimumStock] decimal(10,3) NOT NULL DEFAULT(0),
                            [CostPerUnit] decimal(16,8) NOT NULL DEFAULT(0),
                            [IsArchived] bit NOT NULL DEFAULT(0),
                            [LastUpdated] datetime2 NOT NULL DEFAULT(GETDATE()),
                            CONSTRAINT [PK_InventoryItems] PRIMARY KEY ([Id])
                        );
                    END;

                    IF OBJECT_ID('dbo.InventoryItems','U') IS NOT NULL
                       AND EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.InventoryItems') AND name = 'CostPerUnit' AND scale < 8)
                    BEGIN
                        ALTER TABLE dbo.InventoryItems ALTER COLUMN CostPerUnit decimal(16,8) NOT NULL;
                    END;

                    IF OBJECT_ID('dbo.InventoryItems','U') IS NOT NULL
                       AND COL_LENGTH('dbo.InventoryItems', 'IsArchived') IS NULL
                    BEGIN
                        ALTER TABLE dbo.InventoryItems ADD IsArchived bit NOT NULL CONSTRAINT DF_InventoryItems_IsArchived DEFAULT(0) WITH VALUES;
                    END;

                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='RecipeDetails' AND xtype='U')
                    BEGIN
                        CREATE TABLE [RecipeDetails] (
                            [Id] int NOT NULL IDENTITY,
                            [Type] nvarchar(20) NOT NULL,
                            [ReferenceId] int NOT NULL,
                            [InventoryItemId] int NOT NULL,
                            [Quantity] decimal(10,3) NOT NULL,
                            CONSTRAINT [PK_RecipeDetails] PRIMARY KEY ([Id])
                        );
                    END;
                ");

                // CashDrawerMovements gets its foreign keys only in the create block, and only to
                // tables that exist at that moment. Later runs add the two terminal columns if
                // missing, and the composite index on TerminalId, CashRegisterId and CreatedAt.
                context.Database.ExecuteSqlRaw(@"
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CashDrawerMovements' AND xtype='U')
                    BEGIN
                        CREATE TABLE [CashDrawerMovements] (
                            [Id] int NOT NULL IDENTITY,
                            [TerminalId] int NULL,
                            [TerminalCodeSnapshot] nvarchar(20) NOT NULL DEFAULT(''),
                            [CashRegisterId] int NULL,
                            [Type] int NOT NULL DEFAULT(1),
                            [Amount] decimal(10,2) NOT NULL,
                            [Reason] nvarchar(500) NOT NULL DEFAULT(''),
                            [CreatedByUserId] int NULL,
                            [AuthorizedByUserId] int NULL,
                            [CreatedAt] datetime2 NOT NULL DEFAULT(GETDATE()),
                            CONSTRAINT [PK_CashDrawerMovements] PRIMARY KEY ([Id])
                        );

                        IF OBJECT_ID('dbo.Terminals','U') IS NOT NULL
                        BEGIN
                            ALTER TABLE [CashDrawerMovements] WITH CHECK
                            ADD CONSTRAINT [FK_CashDrawerMovements_Terminals_TerminalId]
                            FOREIGN KEY([TerminalId]) REFERENCES [Terminals]([Id]);
                        END

                        IF OBJECT_ID('dbo.CashRegisters','U') IS NOT NULL
                        BEGIN
                            ALTER TABLE [CashDrawerMovements] WITH CHECK
                            ADD CONSTRAINT [FK_CashDrawerMovements_CashRegisters_CashRegisterId]
                            FOREIGN KEY([CashRegisterId]) REFERENCES [CashRegisters]([Id]);
                        END

                        IF OBJECT_ID('dbo.Users','U') IS NOT NULL
                        BEGIN
                            ALTER TABLE [CashDrawerMovements] WITH CHECK
                            ADD CONSTRAINT [FK_CashDrawerMovements_Users_CreatedByUserId]
                            FOREIGN KEY([CreatedByUserId]) REFERENCES [Users]([Id]);

                            ALTER TABLE [CashDrawerMovements] WITH CHECK
                            ADD CONSTRAINT [FK_CashDrawerMovements_Users_AuthorizedByUserId]
                            FOREIGN KEY([AuthorizedByUserId]) REFERENCES [Users]([Id]);
                        END
                    END;

                    IF OBJECT_ID('dbo.CashDrawerMovements','U') IS NOT NULL
                       AND COL_LENGTH('dbo.CashDrawerMovements', 'TerminalId') IS NULL
                        ALTER TABLE dbo.CashDrawerMovements ADD TerminalId int NULL;
                    IF OBJECT_ID('dbo.CashDrawerMovements','U') IS NOT NULL
                       AND COL_LENGTH('dbo.CashDrawerMovements', 'TerminalCodeSnapshot') IS NULL
                        ALTER TABLE dbo.CashDrawerMovements ADD TerminalCodeSnapshot nvarchar(20) NOT NULL DEFAULT('');

                    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CashDrawerMovements_TerminalId_CashRegisterId_CreatedAt' AND object_id = OBJECT_ID('dbo.CashDrawerMovements'))
                        CREATE INDEX [IX_CashDrawerMovements_TerminalId_CashRegisterId_CreatedAt] ON [dbo].[CashDrawerMovements]([TerminalId], [CashRegisterId], [CreatedAt]);
                ");

                // The layout tables are created through the layout context. LayoutItems gets
                // SalonName with the default 'Principal', the same default used for the SalonName
                // column of the main Tables table.
                layoutContext.Database.ExecuteSqlRaw(@"
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='TableVisuals' AND xtype='U')
                    CREATE TABLE [TableVisuals] (
                        [Id] int NOT NULL IDENTITY,
                        [TableId] int NOT NULL,
                        [Shape] int NOT NULL,
                        [Rotation] float NOT NULL,
                        [LabelOffsetX] float NOT NULL DEFAULT(0),
                        [LabelOffsetY] float NOT NULL DEFAULT(0),
                        [UpdatedAt] datetime2 NOT NULL,
                        CONSTRAINT [PK_TableVisuals] PRIMARY KEY ([Id])
                    );
                    
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='LayoutItems' AND xtype='U')
                    CREATE TABLE [LayoutItems] (
                        [Id] int NOT NULL IDENTITY,
                        [Type] int NOT NULL,
                        [XPosition] float NOT NULL,
                        [YPosition] float NOT NULL,
                        [Width] float NOT NULL,
                        [Height] float NOT NULL,
                        [Rotation] float NOT NULL,
                        [CreatedAt] datetime2 NOT NULL,
                        CONSTRAINT [PK_LayoutItems] PRIMARY KEY ([Id])
                    );
                    IF COL_LENGTH('LayoutItems', 'SalonName') IS NULL
                        ALTER TABLE [LayoutItems] ADD [SalonName] nvarchar(80) NOT NULL DEFAULT('Principal');
                ");
            }
            catch (Exception ex)
            {
                // Logged before wrapping, so that the full inner exception text reaches
                // schema_error.txt while the dialog shows a short message.
                LogSchemaInitializationError("InitializeDatabaseSchema", ex);
                throw new InvalidOperationException("No se pudo reparar el esquema operativo de la base de datos.", ex);
            }
        }


        /// <summary>
        /// Makes sure six catalog tables each have a GlobalId uniqueidentifier and a unique index
        /// on it. The names come from the fixed array and are spliced into the SQL text, because
        /// identifiers cannot be parameters. A table that does not exist is skipped by the
        /// OBJECT_ID guard.
        /// </summary>
        private static void EnsureCatalogGlobalIdColumns(RestaurantDbContext context)
        {
            var catalogTables = new[]
            {
                ("Products", "DF_Products_GlobalId", "IX_Products_GlobalId"),
                ("Categories", "DF_Categories_GlobalId", "IX_Categories_GlobalId"),
                ("PreparationAreas", "DF_PreparationAreas_GlobalId", "IX_PreparationAreas_GlobalId"),
                ("Extras", "DF_Extras_GlobalId", "IX_Extras_GlobalId"),
                ("ExtraGroups", "DF_ExtraGroups_GlobalId", "IX_ExtraGroups_GlobalId"),
                ("InventoryItems", "DF_InventoryItems_GlobalId", "IX_InventoryItems_GlobalId")
            };

            foreach (var (table, defaultName, indexName) in catalogTables)
            {
                // WITH VALUES fills every existing row with its own NEWID value, so the column can
                // be NOT NULL on a table that already has data.
                context.Database.ExecuteSqlRaw($@"
                    IF OBJECT_ID(N'dbo.{table}', N'U') IS NOT NULL
                       AND COL_LENGTH(N'dbo.{table}', N'GlobalId') IS NULL
                        ALTER TABLE dbo.{table} ADD GlobalId uniqueidentifier NOT NULL
                            CONSTRAINT {defaultName} DEFAULT(NEWID()) WITH VALUES;
                ");
                // The index is created only once the column exists. The NEWID values are distinct
                // per row, so the unique index can be built on data filled this way.
                context.Database.ExecuteSqlRaw($@"
                    IF OBJECT_ID(N'dbo.{table}', N'U') IS NOT NULL
                       AND COL_LENGTH(N'dbo.{table}', N'GlobalId') IS NOT NULL
                       AND NOT EXISTS (
                           SELECT 1 FROM sys.indexes
                           WHERE name = N'{indexName}'
                             AND object_id = OBJECT_ID(N'dbo.{table}')
                       )
                        CREATE UNIQUE INDEX {indexName} ON dbo.{table}(GlobalId);
                ");
            }
        }

        /// <summary>
        /// Appends the operation label and the full exception text, including stack and inner
        /// exceptions, to schema_error.txt in the current directory. Write failures are ignored, so
        /// the caller's own exception handling goes on unchanged.
        /// </summary>
        private static void LogSchemaInitializationError(string operation, Exception exception)
        {
            try
            {
                File.AppendAllText(
                    "schema_error.txt",
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {operation}: {exception}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks the name up in the user's persisted environment (HKCU\Environment), then in the
        /// machine's (Session Manager\Environment), and finally in the process environment. Reading
        /// the registry picks up values set after this process started, and %VAR% references in
        /// registry values are expanded. Blank values fall through to the next source; null is
        /// returned when none has a value.
        /// </summary>
        private static string? GetEnvOrRegistry(string name)
        {
            try
            {
                using var userKey = Registry.CurrentUser.OpenSubKey("Environment");
                var userValue = userKey?.GetValue(name) as string;
                if (!string.IsNullOrWhiteSpace(userValue))
                    return Environment.ExpandEnvironmentVariables(userValue);
            }
            catch
            {
            }

            try
            {
                using var machineKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
                var machineValue = machineKey?.GetValue(name) as string;
                if (!string.IsNullOrWhiteSpace(machineValue))
                    return Environment.ExpandEnvironmentVariables(machineValue);
            }
            catch
            {
            }

            // The process value is returned as is, without expansion, because the runtime has
            // already resolved the process environment.
            var processValue = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(processValue))
                return processValue;

            return null;
        }
        
        private void ConfigureServices(IServiceCollection services, string connectionString, string layoutConnectionString, bool isClientMode)
        {
            // Registration lives in the AddRestaurantPosClientServices extension. Both strings and
            // the client flag are passed through unchanged.
            services.AddRestaurantPosClientServices(connectionString, layoutConnectionString, isClientMode);
        }

        private static bool EnsureStationConfigured(
            StationSettingsService stationSettingsService,
            bool canSelectClientServerMode,
            out StationSettings stationSettings)
        {
            // Loads the saved settings into the out parameter. Forcing the mode here changes only
            // the in-memory object; the caller saves it later.
            stationSettings = stationSettingsService.GetSettings();
            if (!canSelectClientServerMode)
            {
                // Standalone/trial installations must never show a pairing dialog or wait for a host.
                stationSettings.Mode = StationMode.Standalone;
            }

            return true;
        }

        private static bool LooksRemoteDataSource(string? connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return false;
            }

            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                var dataSource = (builder.DataSource ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(dataSource))
                {
                    return false;
                }

                // Loopback addresses are the server station, even when its SQL instance is registered as SQLEXPRESS.
                if (dataSource.Equals(".", StringComparison.OrdinalIgnoreCase) ||
                    dataSource.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                    dataSource.Equals("(localdb)\\MSSQLLocalDB", StringComparison.OrdinalIgnoreCase) ||
                    dataSource.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                    dataSource.StartsWith(".\\", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Cancel comes before Dispose so that the running retry loop sees the cancellation.
            // Both calls do nothing on stations where no worker was started.
            _inventoryRetryCancellation?.Cancel();
            _inventoryRetryCancellation?.Dispose();
            base.OnExit(e);
        }
    }
}
