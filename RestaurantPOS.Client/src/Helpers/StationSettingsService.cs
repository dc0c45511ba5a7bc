/*
 * Keeps one station's database connection settings in a JSON file under the user's ApplicationData
 * folder, and builds and tests SQL Server connection strings. GetSettings reads the file once and
 * turns it into StationSettings through the private storage class, which decrypts both connection
 * strings with Windows DPAPI for the current user. It then caches the result. SaveSettings
 * normalizes the object, encrypts those two strings and rewrites the whole file. A plain-text
 * string, or one using the login handled by ConvertRaldatixSqlLoginToWindowsAuth, triggers an
 * immediate re-save so later loads find it encrypted and converted; the static builders and
 * TryValidate work without the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using RestaurantPOS.Core.Security;

namespace RestaurantPOS.Client.Helpers;

public sealed class StationSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // Entropy constante: esto no protege contra una compromisión del usuario de Windows,
    // pero evita guardar credenciales SQL en texto plano y limita su acceso a esta cuenta/equipo.
    private static readonly byte[] SettingsEntropy = Encoding.UTF8.GetBytes("RALDATIXRestaurant.StationSettings.v1");
    /// <summary>
    /// Marks a value encrypted by ProtectForStorage; a stored value is this prefix followed by the
    /// Base64 of the DPAPI output. UnprotectFromStorage uses the prefix to tell encrypted,
    /// unsupported and plain-text values apart.
    /// </summary>
    private const string ProtectedValuePrefix = "dpapi-current-user:v1:";

    private readonly string _settingsPath;
    /// <summary>
    /// Instance returned by every GetSettings call until Reload clears it; SaveSettings replaces it
    /// with the object it was given, so callers share and can mutate one instance.
    /// </summary>
    private StationSettings? _cached;

    /// <summary>
    /// On-disk shape of the settings: the same fields as StationSettings, but both connection
    /// strings hold the protected form. Only ToSettings and FromSettings convert between the two.
    /// </summary>
    private sealed class StationSettingsStorage
    {
        public StationMode Mode { get; set; }
        public string LocalNodeBaseUrl { get; set; } = "http://127.0.0.1:5090";
        public string ConnectionString { get; set; } = string.Empty;
        public string LayoutConnectionString { get; set; } = string.Empty;
        public string LastServerHost { get; set; } = string.Empty;
        public string LastDatabaseName { get; set; } = string.Empty;
        public DateTime? LastValidatedAt { get; set; }
        public DateTime? LastLicenseSyncAt { get; set; }
        public string InstallationId { get; set; } = string.Empty;
        public DateTime? LastAnonymousTelemetryAt { get; set; }

        /// <summary>
        /// Decrypts both connection strings and reports through protectedValuesMigrated whether
        /// either was plain text, so GetSettings knows the file must be rewritten encrypted. Throws
        /// InvalidOperationException when a value cannot be decrypted or uses an unknown protection
        /// version.
        /// </summary>
        public StationSettings ToSettings(out bool protectedValuesMigrated)
        {
            var connectionString = UnprotectFromStorage(ConnectionString, out var connectionMigrated);
            var layoutConnectionString = UnprotectFromStorage(LayoutConnectionString, out var layoutMigrated);
            protectedValuesMigrated = connectionMigrated || layoutMigrated;

            return new StationSettings
            {
                Mode = Mode,
                LocalNodeBaseUrl = LocalNodeBaseUrl,
                ConnectionString = connectionString,
                LayoutConnectionString = layoutConnectionString,
                LastServerHost = LastServerHost,
                LastDatabaseName = LastDatabaseName,
                LastValidatedAt = LastValidatedAt,
                LastLicenseSyncAt = LastLicenseSyncAt,
                InstallationId = InstallationId,
                LastAnonymousTelemetryAt = LastAnonymousTelemetryAt
            };
        }

        /// <summary>
        /// Encrypts both connection strings; a null or empty one is stored as empty text, not
        /// encrypted.
        /// </summary>
        public static StationSettingsStorage FromSettings(StationSettings settings)
        {
            return new StationSettingsStorage
            {
                Mode = settings.Mode,
                LocalNodeBaseUrl = settings.LocalNodeBaseUrl,
                ConnectionString = ProtectForStorage(settings.ConnectionString),
                LayoutConnectionString = ProtectForStorage(settings.LayoutConnectionString),
                LastServerHost = settings.LastServerHost,
                LastDatabaseName = settings.LastDatabaseName,
                LastValidatedAt = settings.LastValidatedAt,
                LastLicenseSyncAt = settings.LastLicenseSyncAt,
                InstallationId = settings.InstallationId,
                LastAnonymousTelemetryAt = settings.LastAnonymousTelemetryAt
            };
        }
    }

    /// <summary>
    /// Creates the data folder if needed so SaveSettings can write without checking; the file
    /// itself is not read until GetSettings.
    /// </summary>
    public StationSettingsService()
    {
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");
        Directory.CreateDirectory(dataDir);
        _settingsPath = Path.Combine(dataDir, "station.json");
    }

    /// <summary>
    /// Returns the cached settings, else loads station.json, else defaults. Defaults are cached but
    /// not written, so HasSavedSettings stays false until something saves.
    /// </summary>
    public StationSettings GetSettings()
    {
        if (_cached != null)
            return _cached;

        if (File.Exists(_settingsPath))
        {
            try
            {
                var json = File.ReadAllText(_settingsPath);
                var storage = JsonSerializer.Deserialize<StationSettingsStorage>(json, JsonOptions);
                var protectedValuesMigrated = false;
                // A JSON null literal deserializes to null storage, which falls through to
                // defaults just like a missing file.
                var loaded = storage == null ? null : storage.ToSettings(out protectedValuesMigrated);
                if (loaded != null)
                {
                    // Runs on every load so a stored "raldatix" login is rewritten to Windows
                    // authentication before anything connects with it.
                    var authMigrated = NormalizeLegacyRaldatixAuthentication(loaded);
                    // Re-saving writes both connection strings back encrypted; for example, a file
                    // whose ConnectionString is still plain text is rewritten with the prefixed
                    // form on its first load.
                    if (protectedValuesMigrated || authMigrated)
                        SaveSettings(loaded);

                    _cached = loaded;
                    return loaded;
                }
            }
            catch (InvalidOperationException)
            {
                // Decryption and unsupported-version failures arrive as InvalidOperationException;
                // rethrowing keeps the catch-all below from swallowing them and returning
                // defaults, so the caller sees the error and this method leaves the file as it
                // was.
                throw;
            }
            catch
            {
                // Corrupt file — ignore and return defaults.
            }
        }

        var defaultSettings = new StationSettings();
        _cached = defaultSettings;
        return defaultSettings;
    }

    /// <summary>
    /// Mutates the given object: converts the special login to Windows authentication, trims the
    /// text fields, turns null into empty and upper-cases InstallationId, so " ab12 " becomes
    /// "AB12". The same instance becomes the cache, and the file is overwritten whole.
    /// </summary>
    public void SaveSettings(StationSettings settings)
    {
        NormalizeLegacyRaldatixAuthentication(settings);
        settings.ConnectionString = (settings.ConnectionString ?? string.Empty).Trim();
        settings.LayoutConnectionString = (settings.LayoutConnectionString ?? string.Empty).Trim();
        settings.LastServerHost = (settings.LastServerHost ?? string.Empty).Trim();
        settings.LastDatabaseName = (settings.LastDatabaseName ?? string.Empty).Trim();
        settings.InstallationId = (settings.InstallationId ?? string.Empty).Trim().ToUpperInvariant();

        var json = JsonSerializer.Serialize(StationSettingsStorage.FromSettings(settings), JsonOptions);
        File.WriteAllText(_settingsPath, json);
        _cached = settings;
    }

    /// <summary>
    /// UTF-8 encodes the value, encrypts it with DPAPI bound to the current Windows user plus
    /// SettingsEntropy, and returns ProtectedValuePrefix plus the Base64 text. Only the same user
    /// can reverse it, through UnprotectFromStorage.
    /// </summary>
    private static string ProtectForStorage(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(value),
            SettingsEntropy,
            DataProtectionScope.CurrentUser);

        return ProtectedValuePrefix + Convert.ToBase64String(protectedBytes);
    }

    private static string UnprotectFromStorage(string? value, out bool migrated)
    {
        migrated = false;
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // Three cases: the exact current prefix is decrypted; any other prefix starting with
        // dpapi-, in any case, is an unknown protection version and fails; anything else is a
        // plain-text string returned unchanged with migrated set.
        if (!value.StartsWith(ProtectedValuePrefix, StringComparison.Ordinal))
        {
            if (value.StartsWith("dpapi-", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("El archivo de estación usa una versión de protección de credenciales no compatible.");

            // Migración silenciosa desde versiones anteriores que guardaban la cadena en claro.
            migrated = true;
            return value;
        }

        try
        {
            // The range slice strips the prefix before Base64 decoding; entropy and scope must
            // match ProtectForStorage or Unprotect fails.
            var protectedBytes = Convert.FromBase64String(value[ProtectedValuePrefix.Length..]);
            var unprotectedBytes = ProtectedData.Unprotect(protectedBytes, SettingsEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotectedBytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Both a damaged Base64 payload and a DPAPI failure, such as a file written under
            // another Windows user, become InvalidOperationException, which GetSettings rethrows.
            throw new InvalidOperationException(
                "No se pudo descifrar la configuración de estación con la cuenta actual de Windows. " +
                "Se conservó el archivo; inicia la aplicación con el mismo usuario que lo configuró.",
                ex);
        }
    }

    /// <summary>
    /// Runs the conversion on both strings through locals, since properties cannot be passed by
    /// ref, and reports whether either changed. Both calls always run; neither is short-circuited.
    /// </summary>
    private static bool NormalizeLegacyRaldatixAuthentication(StationSettings settings)
    {
        var connectionString = settings.ConnectionString;
        var layoutConnectionString = settings.LayoutConnectionString;
        var main = ConvertRaldatixSqlLoginToWindowsAuth(ref connectionString);
        var layout = ConvertRaldatixSqlLoginToWindowsAuth(ref layoutConnectionString);
        settings.ConnectionString = connectionString;
        settings.LayoutConnectionString = layoutConnectionString;
        return main || layout;
    }

    /// <summary>
    /// Returns true only when the string parsed and its user was "raldatix", in any case. A string
    /// the builder cannot parse is left untouched and reported as unchanged.
    /// </summary>
    private static bool ConvertRaldatixSqlLoginToWindowsAuth(ref string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return false;

        try
        {
            // Parsing is the step that can throw on a malformed string, and the catch below then
            // reports no change. The user comparison ignores case.
            var builder = new SqlConnectionStringBuilder(connectionString);
            if (!string.Equals(builder.UserID, "raldatix", StringComparison.OrdinalIgnoreCase))
                return false;

            // La cuenta RALDATIX solo se usa para preparar/cifrar/migrar la base. El flujo operativo
            // debe conectarse con Windows Authentication y derechos mínimos; no debe migrarse solo.
            builder.UserID = string.Empty;
            // Clearing the password and turning off PersistSecurityInfo takes the SQL credentials
            // out of the rewritten string, which carries Integrated Security instead.
            builder.Password = string.Empty;
            builder.IntegratedSecurity = true;
            builder.PersistSecurityInfo = false;
            connectionString = builder.ConnectionString;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True once station.json exists, whether from an earlier run or any save; defaults returned by
    /// GetSettings do not count.
    /// </summary>
    public bool HasSavedSettings()
    {
        return File.Exists(_settingsPath);
    }

    /// <summary>
    /// Only drops the cache; the next GetSettings rereads the file and applies any migration again.
    /// </summary>
    public void Reload()
    {
        _cached = null;
    }

    /// <summary>
    /// Copies every key of baseConn and swaps only the database for RestaurantPOS_Layout, keeping
    /// the same server and authentication. If the builder rejects baseConn, returns a fixed local
    /// SQL Express string with Windows authentication.
    /// </summary>
    public static string BuildLayoutConnectionString(string? baseConn)
    {
        try
        {
            var builder = new SqlConnectionStringBuilder(baseConn) { InitialCatalog = "RestaurantPOS_Layout" };
            return builder.ConnectionString;
        }
        catch
        {
            return "Server=.\\SQLEXPRESS;Database=RestaurantPOS_Layout;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true";
        }
    }

    /// <summary>
    /// A blank server becomes .\SQLEXPRESS and a blank database becomes RestaurantPOS; other values
    /// are trimmed. Encryption is always mandatory, with a 5-second connect timeout. Windows auth
    /// sets only Integrated Security; otherwise the user is trimmed, the password is used as given,
    /// and PersistSecurityInfo is set.
    /// </summary>
    public static string BuildConnectionString(string server, string database, bool useWindowsAuth, string? sqlUser, string? sqlPassword, bool trustServerCertificate = true)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = string.IsNullOrWhiteSpace(server) ? ".\\SQLEXPRESS" : server.Trim(),
            InitialCatalog = string.IsNullOrWhiteSpace(database) ? "RestaurantPOS" : database.Trim(),
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = trustServerCertificate,
            MultipleActiveResultSets = true,
            ConnectTimeout = 5
        };

        if (useWindowsAuth)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = sqlUser?.Trim() ?? string.Empty;
            builder.Password = sqlPassword ?? string.Empty;
            builder.PersistSecurityInfo = true;
        }

        return builder.ConnectionString;
    }

    public static bool TryValidate(string? connectionString, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            error = "Cadena de conexión vacía.";
            return false;
        }

        try
        {
            // The test always encrypts and keeps the string's own certificate trust, so a
            // self-signed certificate passes only when the string trusts it.
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                Encrypt = SqlConnectionEncryptOption.Mandatory,
                ConnectTimeout = 5
            };
            using var conn = new SqlConnection(builder.ConnectionString);
            using var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(6));
            // Blocks the calling thread until the open finishes. The 6-second token runs one
            // second past the 5-second ConnectTimeout, so a hang the driver does not end itself
            // becomes OperationCanceledException.
            conn.OpenAsync(cts.Token).GetAwaiter().GetResult();
            return true;
        }
        catch (OperationCanceledException)
        {
            error = "Tiempo de espera agotado al intentar conectar con SQL Server.";
            return false;
        }
        catch (Exception ex)
        {
            var message = ex.Message ?? string.Empty;
            // These two English driver message fragments mean Windows authentication was refused
            // across domains and get a specific hint. Every other failure, including an unparsable
            // string, returns the driver's message unchanged.
            if (message.Contains("untrusted domain", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("cannot be used with Windows authentication", StringComparison.OrdinalIgnoreCase))
            {
                error = "El servidor rechazó la Autenticación de Windows (dominio no confiable). " +
                        "En la caja usa Autenticación SQL (usuario/contraseña) o une ambas PCs al mismo dominio.";
                return false;
            }

            error = message;
            return false;
        }
    }
}
