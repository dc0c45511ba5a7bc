/*
 * Brings an existing SQL Server database up to the columns and tables the app needs at runtime.
 * Each T-SQL statement is guarded so it acts only when its object is missing, and repeated runs
 * change nothing. Both methods swallow every exception, so a failed upgrade lets startup continue
 * without any signal.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsSchemaService
{
    public static void EnsureRuntimeSchema(IServiceProvider services)
    {
        try
        {
            // The context comes from a fresh scope, which disposes it when the method returns.
            using var scope = services.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
            // Adding a NOT NULL column with a default fills existing rows with that default, so
            // older OrderItems get the current time as CreatedAt and older Payments get a
            // TransferAmount of 0. The Payments changes also check that the table exists.
            database.Database.ExecuteSqlRaw(@"
                IF COL_LENGTH('OrderItems', 'CreatedAt') IS NULL
                    ALTER TABLE [OrderItems] ADD [CreatedAt] datetime2 NOT NULL CONSTRAINT [DF_OrderItems_CreatedAt] DEFAULT (GETDATE());
                IF OBJECT_ID('Payments','U') IS NOT NULL AND COL_LENGTH('Payments', 'TransferAmount') IS NULL
                    ALTER TABLE [Payments] ADD [TransferAmount] decimal(10,2) NOT NULL DEFAULT(0);
                IF OBJECT_ID('Payments','U') IS NOT NULL AND COL_LENGTH('Payments', 'ReferenceFolio') IS NULL
                    ALTER TABLE [Payments] ADD [ReferenceFolio] nvarchar(80) NULL;
            ");
        }
        catch
        {
        }
    }

    public static void EnsureLayoutTables(RestaurantPOS.Infrastructure.Data.LayoutDbContext layoutDatabase)
    {
        try
        {
            // EnsureCreated runs first to create the database and model schema when absent. The
            // raw SQL below then creates TableVisuals and LayoutItems if they are still missing.
            layoutDatabase.Database.EnsureCreated();
            // The unique index allows one TableVisuals row per TableId. The final ALTERs add the
            // label offset columns only to TableVisuals tables created without them, since a table
            // made by the CREATE above already has them.
            layoutDatabase.Database.ExecuteSqlRaw(@"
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
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_TableVisuals_TableId' AND object_id = OBJECT_ID('TableVisuals'))
                CREATE UNIQUE INDEX [IX_TableVisuals_TableId] ON [TableVisuals]([TableId]);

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

                IF COL_LENGTH('TableVisuals', 'LabelOffsetX') IS NULL
                    ALTER TABLE [TableVisuals] ADD [LabelOffsetX] float NOT NULL DEFAULT(0);
                IF COL_LENGTH('TableVisuals', 'LabelOffsetY') IS NULL
                    ALTER TABLE [TableVisuals] ADD [LabelOffsetY] float NOT NULL DEFAULT(0);
            ");
        }
        catch
        {
        }
    }
}
