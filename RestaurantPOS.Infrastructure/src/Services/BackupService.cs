/*
 * Copies the live SQLite database out to a file and copies a chosen file back over it, using
 * SQLite's backup API on the context's own connection. Both methods call RequirePermission for
 * ManageSettings first. A restore opens the file read-only and checks its integrity, its required
 * tables and its latest migration before the current database is overwritten and tracked entities
 * are dropped. The shared connection is opened only if it was closed, and is closed again
 * afterwards.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;

namespace RestaurantPOS.Infrastructure.Services;

public class BackupService : IBackupService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public BackupService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// BackupDatabase replaces the destination's contents with the current database, and the
    /// default connection mode creates the file if it does not exist.
    /// </summary>
    public async Task CreateBackupAsync(string destinationFilePath)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);

        if (string.IsNullOrWhiteSpace(destinationFilePath))
        {
            throw new ArgumentException("A backup destination is required.", nameof(destinationFilePath));
        }

        var connection = _context.Database.GetDbConnection() as SqliteConnection;
        if (connection is null)
        {
            throw new InvalidOperationException("The database connection is not SQLite.");
        }

        // Remembers whether this method opened the connection, so the finally block closes only
        // what it opened and leaves a connection the context already held open.
        var shouldCloseConnection = connection.State != System.Data.ConnectionState.Open;
        if (shouldCloseConnection)
        {
            await connection.OpenAsync();
        }

        try
        {
            await using var backupConnection = new SqliteConnection($"Data Source={destinationFilePath}");
            await backupConnection.OpenAsync();
            connection.BackupDatabase(backupConnection);
        }
        finally
        {
            if (shouldCloseConnection)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Overwrites the live database only after ValidateBackupAsync accepts the file, so any failure
    /// before the copy leaves the current data untouched.
    /// </summary>
    public async Task RestoreBackupAsync(string backupFilePath)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);

        if (string.IsNullOrWhiteSpace(backupFilePath))
        {
            throw new ArgumentException("A backup file is required.", nameof(backupFilePath));
        }

        if (!File.Exists(backupFilePath))
        {
            throw new FileNotFoundException("The selected backup file was not found.", backupFilePath);
        }

        // Mode=ReadOnly keeps validation and copying from altering the chosen file.
        await using var backupConnection = new SqliteConnection($"Data Source={backupFilePath};Mode=ReadOnly");
        await backupConnection.OpenAsync();
        await ValidateBackupAsync(backupConnection);

        var currentConnection = _context.Database.GetDbConnection() as SqliteConnection;
        if (currentConnection is null)
        {
            throw new InvalidOperationException("The current database connection is not SQLite.");
        }

        var shouldCloseConnection = currentConnection.State != System.Data.ConnectionState.Open;
        if (shouldCloseConnection)
        {
            await currentConnection.OpenAsync();
        }

        try
        {
            // The direction is the reverse of CreateBackupAsync: the backup is the source and the
            // context's connection is the destination, so every page of the live database is
            // replaced.
            backupConnection.BackupDatabase(currentConnection);
            // Entities tracked before the restore may describe rows that are gone or changed, so
            // they are detached to keep a later SaveChanges from writing stale values.
            _context.ChangeTracker.Clear();
        }
        finally
        {
            if (shouldCloseConnection)
            {
                await currentConnection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Every failed check surfaces as InvalidOperationException, including SQLite errors, which are
    /// wrapped below.
    /// </summary>
    private async Task ValidateBackupAsync(SqliteConnection connection)
    {
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            var result = await command.ExecuteScalarAsync();
            // integrity_check returns the single row "ok" for a sound file; otherwise the first
            // row is an error description, which fails this comparison.
            if (!string.Equals(result?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The selected backup file is damaged or invalid.");
            }

            var requiredTables = new[]
            {
                "Restaurants",
                "Products",
                "Tables",
                "Orders",
                "OrderItems",
                "Payments",
                "Users",
                "__EFMigrationsHistory"
            };
            foreach (var tableName in requiredTables)
            {
                await using var tableCommand = connection.CreateCommand();
                tableCommand.CommandText = """
SELECT COUNT(*)
FROM sqlite_master
WHERE type = 'table'
  AND name = $tableName;
""";
                tableCommand.Parameters.AddWithValue("$tableName", tableName);
                if (Convert.ToInt32(await tableCommand.ExecuteScalarAsync()) != 1)
                {
                    throw new InvalidOperationException($"The selected backup is missing required database table '{tableName}'.");
                }
            }

            // The last migration known to this build is the newest schema, and the backup must
            // list that exact ID as applied. A backup missing it is rejected even if older
            // migrations are present, while one that also has later migrations still passes. If
            // the build has no migrations, the check is skipped.
            var latestMigration = _context.Database.GetMigrations().LastOrDefault();
            if (!string.IsNullOrWhiteSpace(latestMigration))
            {
                await using var migrationCommand = connection.CreateCommand();
                migrationCommand.CommandText = """
SELECT COUNT(*)
FROM "__EFMigrationsHistory"
WHERE "MigrationId" = $migrationId;
""";
                migrationCommand.Parameters.AddWithValue("$migrationId", latestMigration);
                if (Convert.ToInt32(await migrationCommand.ExecuteScalarAsync()) != 1)
                {
                    throw new InvalidOperationException("The selected backup was created with an incompatible database version.");
                }
            }
        }
        catch (SqliteException ex)
        {
            // A query failure, such as opening a file that is not a database, is rethrown with the
            // original error kept as the inner exception.
            throw new InvalidOperationException("The selected file is not a valid Restaurant POS database backup.", ex);
        }
    }
}
