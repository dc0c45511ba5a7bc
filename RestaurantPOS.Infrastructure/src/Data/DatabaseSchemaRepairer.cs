/*
 * Compares the EF Core design-time relational model with the SQL Server catalog views, and then
 * reports or creates the tables and columns the model expects but the database lacks. Tables and
 * columns are matched as "schema.table" and "schema.table.column" strings. A null schema counts as
 * dbo, and keys are compared without regard to case. Missing tables are rebuilt from a diff
 * against an empty model, with schema, table, index, foreign key and seed-data operations run in
 * that order inside one transaction. Missing columns are added only by replaying
 * AddColumnOperation entries from the migrations assembly that can safely be applied to existing
 * rows.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;

namespace RestaurantPOS.Infrastructure.Data;

public static class DatabaseSchemaRepairer
{
    /// <summary>
    /// Lists a "schema.table" key for each model table absent from the database, and a
    /// "schema.table.column" key for each model column absent from a table that does exist. A
    /// missing table's columns are not listed separately because the loop continues after adding
    /// the table. Only presence is checked, not store types or nullability.
    /// </summary>
    public static IReadOnlyList<string> FindMissingSchemaObjects(DbContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The execution strategy may rerun the delegate, so the connection is opened and closed
        // inside it. The catalog readers call ExecuteReader directly on the DbConnection and need
        // it already open.
        return context.Database.CreateExecutionStrategy().Execute(() =>
        {
            context.Database.OpenConnection();
            try
            {
                var tables = context.GetService<IDesignTimeModel>().Model.GetRelationalModel().Tables;
                var existingTables = ReadExistingTables(context);
                var existingColumns = ReadExistingColumns(context);
                var missing = new List<string>();

                foreach (var table in tables)
                {
                    // A table without a schema is checked under dbo; for example, a model table
                    // "Orders" becomes "dbo.Orders". This matches how the catalog rows are keyed.
                    var schema = table.Schema ?? "dbo";
                    var tableKey = GetTableKey(schema, table.Name);
                    if (!existingTables.Contains(tableKey))
                    {
                        missing.Add(tableKey);
                        continue;
                    }

                    foreach (var column in table.Columns)
                    {
                        var columnKey = GetColumnKey(schema, table.Name, column.Name);
                        if (!existingColumns.Contains(columnKey))
                            missing.Add($"{tableKey}.{column.Name}");
                    }
                }

                return missing;
            }
            finally { context.Database.CloseConnection(); }
        });
    }

    /// <summary>
    /// Creates the model tables missing from the database and returns their keys, or an empty list
    /// when none are missing.
    /// </summary>
    public static IReadOnlyList<string> RepairMissingTables(DbContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        return context.Database.CreateExecutionStrategy().Execute(() =>
        {
            context.Database.OpenConnection();
            try { return RepairMissingTablesWithOpenConnection(context); }
            finally { context.Database.CloseConnection(); }
        });
    }

    /// <summary>
    /// Repairs existing tables that predate a model column.
    /// </summary>
    public static IReadOnlyList<string> RepairMissingColumns(DbContext context)
    {
        // A null set of applied ids means every migration in the assembly may supply AddColumn
        // operations, not just the ones recorded as applied.
        return RepairMissingColumns(context, null);
    }

    /// <summary>
    /// Same as RepairMissingColumns, but it replays only migrations listed in the history table. If
    /// dbo.__EFMigrationsHistory does not exist, it returns an empty list before
    /// GetAppliedMigrations is called.
    /// </summary>
    public static IReadOnlyList<string> RepairMissingColumnsFromAppliedMigrations(DbContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var connection = context.Database.GetDbConnection();
        // The connection is closed afterwards only if this method opened it, so a caller's open
        // connection stays open.
        var shouldClose = connection.State != ConnectionState.Open;
        if (shouldClose)
            context.Database.OpenConnection();

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT CASE WHEN OBJECT_ID(N'dbo.__EFMigrationsHistory', N'U') IS NULL THEN 0 ELSE 1 END
                """;
            // OBJECT_ID with type U yields NULL unless a user table of that name exists, and the
            // CASE turns this into 0 or 1.
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
                return [];
        }
        finally
        {
            if (shouldClose)
                context.Database.CloseConnection();
        }

        var appliedMigrationIds = context.Database.GetAppliedMigrations()
            .ToHashSet(StringComparer.Ordinal);

        return RepairMissingColumns(context, appliedMigrationIds);
    }

    /// <summary>
    /// Works out which model columns are missing from existing tables and finds, for each one, the
    /// earliest eligible AddColumnOperation in the migrations. It executes all of them in one
    /// transaction and returns the keys of the columns added.
    /// </summary>
    private static IReadOnlyList<string> RepairMissingColumns(
        DbContext context,
        IReadOnlySet<string>? appliedMigrationIds)
    {
        ArgumentNullException.ThrowIfNull(context);

        return context.Database.CreateExecutionStrategy().Execute(() =>
        {
            context.Database.OpenConnection();
            try
            {
                var model = context.GetService<IDesignTimeModel>().Model;
                var relationalModel = model.GetRelationalModel();
                var existingTables = ReadExistingTables(context);
                var existingColumns = ReadExistingColumns(context);
                // Maps each model column key to its current column, so the store type and
                // nullability in a migration operation can be checked against what the model now
                // expects.
                var currentColumns = relationalModel.Tables
                    .SelectMany(table => table.Columns.Select(column => new
                    {
                        Key = GetColumnKey(table.Schema, table.Name, column.Name),
                        Column = column
                    }))
                    .ToDictionary(item => item.Key, item => item.Column, StringComparer.OrdinalIgnoreCase);
                // Only tables that already exist are considered; columns of missing tables are
                // left to RepairMissingTables.
                var missingColumns = relationalModel.Tables
                    .Where(table => existingTables.Contains(GetTableKey(table.Schema, table.Name)))
                    .SelectMany(table => table.Columns
                        .Where(column => !existingColumns.Contains(GetColumnKey(table.Schema, table.Name, column.Name)))
                        .Select(column => GetColumnKey(table.Schema, table.Name, column.Name)))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (missingColumns.Count == 0)
                    return [];

                var migrationsAssembly = context.GetService<IMigrationsAssembly>();
                var providerName = context.Database.ProviderName
                    ?? throw new InvalidOperationException("No se identificó el proveedor de base de datos para reparar el esquema.");
                // Migrations are ordered by id and the first operation per column is kept.
                // Operations that are neither nullable nor have a default or computed SQL are
                // dropped, since they cannot be added to a table that holds rows. The last filter
                // also drops operations whose ColumnType or nullability no longer match the model.
                // For example, if a migration added Notes as nvarchar(max) but the model now has
                // nvarchar(500), that column stays missing. A null ColumnType never matches.
                var migrations = migrationsAssembly.Migrations
                    .Where(migration => appliedMigrationIds is null || appliedMigrationIds.Contains(migration.Key))
                    .OrderBy(migration => migration.Key, StringComparer.Ordinal)
                    .Select(migration => migrationsAssembly.CreateMigration(migration.Value, providerName))
                    .SelectMany(migration => migration.UpOperations.OfType<AddColumnOperation>())
                    .Where(operation => missingColumns.Contains(
                        GetColumnKey(operation.Schema, operation.Table, operation.Name)))
                    .GroupBy(
                        operation => GetColumnKey(operation.Schema, operation.Table, operation.Name),
                        StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .Where(operation => operation.IsNullable
                        || operation.DefaultValue is not null
                        || !string.IsNullOrWhiteSpace(operation.DefaultValueSql)
                        || !string.IsNullOrWhiteSpace(operation.ComputedColumnSql))
                    .Where(operation =>
                    {
                        var columnKey = GetColumnKey(operation.Schema, operation.Table, operation.Name);
                        return currentColumns.TryGetValue(columnKey, out var currentColumn)
                            && string.Equals(
                                operation.ColumnType,
                                currentColumn.StoreType,
                                StringComparison.OrdinalIgnoreCase)
                            && operation.IsNullable == currentColumn.IsNullable;
                    })
                    .ToArray();
                if (migrations.Length == 0)
                    return [];

                // All column additions share one transaction, so if one ALTER fails, disposal
                // without Commit rolls back the earlier ones from this call.
                using var transaction = context.Database.BeginTransaction();
                foreach (var migration in migrations)
                {
                    foreach (var command in context.GetService<IMigrationsSqlGenerator>()
                        .Generate([migration], model))
                    {
                        context.Database.ExecuteSqlRaw(command.CommandText);
                    }
                }
                transaction.Commit();

                // The returned keys are built from the executed operations, in migration order.
                return migrations.Select(
                        migration => GetColumnKey(migration.Schema, migration.Table, migration.Name))
                    .ToArray();
            }
            finally { context.Database.CloseConnection(); }
        });
    }

    /// <summary>
    /// Needs an open connection. Diffing from a null source model yields operations for the whole
    /// schema, and only those touching tables missing from the database are kept.
    /// </summary>
    private static IReadOnlyList<string> RepairMissingTablesWithOpenConnection(DbContext context)
    {
        var model = context.GetService<IDesignTimeModel>().Model;
        var relationalModel = model.GetRelationalModel();
        var differences = context.GetService<IMigrationsModelDiffer>()
            .GetDifferences(null, relationalModel);
        var existingTables = ReadExistingTables(context);
        var missingTables = relationalModel.Tables
            .Where(table => !existingTables.Contains(GetTableKey(table.Schema, table.Name)))
            .Select(table => GetTableKey(table.Schema, table.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (missingTables.Count == 0) return [];

        var createTables = differences.OfType<CreateTableOperation>()
            .Where(operation => missingTables.Contains(GetTableKey(operation.Schema, operation.Name)))
            .ToList();
        // Foreign keys are taken out of each CreateTableOperation and cleared there, so the CREATE
        // TABLE statements omit them. They run after every table exists, which lets a key refer to
        // another table created in the same call.
        var foreignKeys = new List<AddForeignKeyOperation>();
        foreach (var createTable in createTables)
        {
            foreignKeys.AddRange(createTable.ForeignKeys);
            createTable.ForeignKeys.Clear();
        }
        foreignKeys.AddRange(differences.OfType<AddForeignKeyOperation>()
            .Where(operation => missingTables.Contains(GetTableKey(operation.Schema, operation.Table))));

        var repaired = new List<string>();
        using var transaction = context.Database.BeginTransaction();
        // Only runs ensure-schema operations whose name equals the schema of a table being
        // created.
        foreach (var operation in differences.OfType<EnsureSchemaOperation>()
            .Where(operation => createTables.Any(table => string.Equals(
                table.Schema, operation.Name, StringComparison.OrdinalIgnoreCase))))
        {
            ExecuteOperation(context, model, operation);
        }
        // Tables are created in the order the differ produced them, and each one's key is recorded
        // for the seed-data step.
        foreach (var operation in createTables)
        {
            ExecuteOperation(context, model, operation);
            repaired.Add(GetTableKey(operation.Schema, operation.Name));
        }
        // Indexes are created only on tables repaired in this call, and an index whose name
        // already exists on that table is skipped.
        foreach (var operation in differences.OfType<CreateIndexOperation>())
        {
            var tableKey = GetTableKey(operation.Schema, operation.Table);
            if (!missingTables.Contains(tableKey)
                || IndexExists(context, operation.Schema, operation.Table, operation.Name))
            {
                continue;
            }

            ExecuteOperation(context, model, operation);
        }
        // Foreign keys are checked by name on their dependent table, so a key already present is
        // not added twice.
        foreach (var operation in foreignKeys)
        {
            var tableKey = GetTableKey(operation.Schema, operation.Table);
            if (!missingTables.Contains(tableKey)
                || ForeignKeyExists(context, operation.Schema, operation.Table, operation.Name))
            {
                continue;
            }

            ExecuteOperation(context, model, operation);
        }
        // Seed rows are inserted only into tables created in this call, so tables that already
        // existed are never reseeded.
        foreach (var operation in differences.OfType<InsertDataOperation>())
        {
            if (repaired.Contains(
                    GetTableKey(operation.Schema, operation.Table),
                    StringComparer.OrdinalIgnoreCase))
            {
                ExecuteOperation(context, model, operation);
            }
        }
        transaction.Commit();
        return repaired;
    }

    /// <summary>
    /// Reads every user table from sys.tables as a "schema.table" key, for example "dbo.Orders".
    /// </summary>
    private static HashSet<string> ReadExistingTables(DbContext context)
    {
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = context.Database.GetDbConnection().CreateCommand();
        // SqlClient rejects a command on a connection with a pending local transaction unless the
        // command is enlisted in it. Attaching the current transaction, if any, lets this reader
        // run during a repair.
        command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
        command.CommandText = "SELECT SCHEMA_NAME(schema_id), name FROM sys.tables";
        using var reader = command.ExecuteReader();
        while (reader.Read()) tables.Add(GetTableKey(reader.GetString(0), reader.GetString(1)));
        return tables;
    }

    /// <summary>
    /// Reads every column of every user table as a "schema.table.column" key. The joins limit the
    /// rows to columns belonging to tables.
    /// </summary>
    private static HashSet<string> ReadExistingColumns(DbContext context)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = context.Database.GetDbConnection().CreateCommand();
        command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
        command.CommandText = """
            SELECT s.name, t.name, c.name
            FROM sys.columns c
            INNER JOIN sys.tables t ON t.object_id = c.object_id
            INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read()) columns.Add(GetColumnKey(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return columns;
    }

    /// <summary>
    /// Looks up an index by name on the given table. A null schema is treated as dbo so it matches
    /// the keying used elsewhere.
    /// </summary>
    private static bool IndexExists(DbContext context, string? schema, string table, string index)
    {
        return Exists(context, """
            SELECT 1 FROM sys.indexes i
            INNER JOIN sys.tables t ON t.object_id = i.object_id
            INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
            WHERE s.name = @schema AND t.name = @table AND i.name = @name
            """, schema ?? "dbo", table, index);
    }

    /// <summary>
    /// Looks up a foreign key by name, joined through its parent (dependent) table.
    /// </summary>
    private static bool ForeignKeyExists(DbContext context, string? schema, string table, string name)
    {
        return Exists(context, """
            SELECT 1 FROM sys.foreign_keys f
            INNER JOIN sys.tables t ON t.object_id = f.parent_object_id
            INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
            WHERE s.name = @schema AND t.name = @table AND f.name = @name
            """, schema ?? "dbo", table, name);
    }

    /// <summary>
    /// Runs a one-row existence query with three string parameters. ExecuteScalar returns null when
    /// no row matches, which gives false.
    /// </summary>
    private static bool Exists(DbContext context, string sql, string schema, string table, string name)
    {
        using var command = context.Database.GetDbConnection().CreateCommand();
        command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
        command.CommandText = sql;
        AddParameter(command, "@schema", schema);
        AddParameter(command, "@table", table);
        AddParameter(command, "@name", name);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Builds parameters through the provider-neutral IDbCommand interface, so the values are sent
    /// as parameters rather than spliced into the SQL.
    /// </summary>
    private static void AddParameter(IDbCommand command, string name, string value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// One operation can produce several SQL commands, and they are executed in order, joining any
    /// current transaction.
    /// </summary>
    private static void ExecuteOperation(DbContext context, IModel model, MigrationOperation operation)
    {
        foreach (var command in context.GetService<IMigrationsSqlGenerator>().Generate([operation], model))
            context.Database.ExecuteSqlRaw(command.CommandText);
    }

    /// <summary>
    /// GetTableKey(null, "Orders") gives "dbo.Orders", and GetColumnKey("sales", "Orders", "Total")
    /// gives "sales.Orders.Total".
    /// </summary>
    private static string GetTableKey(string? schema, string table) => $"{schema ?? "dbo"}.{table}";
    private static string GetColumnKey(string? schema, string table, string column) => $"{GetTableKey(schema, table)}.{column}";
}
