/*
 * Adds a uniqueidentifier GlobalId with a unique index to Categories, PreparationAreas, Extras and
 * ExtraGroups through raw T-SQL guarded by existence checks. Each statement acts only when its
 * table exists and its column or index is missing. Running Up on a database that already has some
 * of these pieces skips them instead of failing. Down removes indexes, then named default
 * constraints, then columns, in the order SQL Server requires.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RestaurantPOS.Infrastructure.Data;

#nullable disable

namespace RestaurantPOS.Infrastructure.Migrations
{
    [DbContext(typeof(RestaurantDbContext))]
    [Migration("20261012123000_AddCatalogGlobalIds")]
    public class AddCatalogGlobalIds : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each table gets two guarded steps: OBJECT_ID(...,'U') confirms the user table
            // exists, and COL_LENGTH returns null when the column is absent. Adding the column as
            // NOT NULL with a NEWID() default makes SQL Server fill every existing row with its
            // own value. That is what lets the unique index that follows be created; with a
            // constant default the index would fail as soon as a table had two rows.
            migrationBuilder.Sql("""
IF OBJECT_ID('dbo.Categories','U') IS NOT NULL AND COL_LENGTH('dbo.Categories','GlobalId') IS NULL
    ALTER TABLE dbo.Categories ADD GlobalId uniqueidentifier NOT NULL CONSTRAINT DF_Categories_GlobalId DEFAULT(NEWID());
IF OBJECT_ID('dbo.Categories','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Categories_GlobalId' AND object_id=OBJECT_ID('dbo.Categories'))
    CREATE UNIQUE INDEX IX_Categories_GlobalId ON dbo.Categories(GlobalId);
IF OBJECT_ID('dbo.PreparationAreas','U') IS NOT NULL AND COL_LENGTH('dbo.PreparationAreas','GlobalId') IS NULL
    ALTER TABLE dbo.PreparationAreas ADD GlobalId uniqueidentifier NOT NULL CONSTRAINT DF_PreparationAreas_GlobalId DEFAULT(NEWID());
IF OBJECT_ID('dbo.PreparationAreas','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_PreparationAreas_GlobalId' AND object_id=OBJECT_ID('dbo.PreparationAreas'))
    CREATE UNIQUE INDEX IX_PreparationAreas_GlobalId ON dbo.PreparationAreas(GlobalId);
IF OBJECT_ID('dbo.Extras','U') IS NOT NULL AND COL_LENGTH('dbo.Extras','GlobalId') IS NULL
    ALTER TABLE dbo.Extras ADD GlobalId uniqueidentifier NOT NULL CONSTRAINT DF_Extras_GlobalId DEFAULT(NEWID());
IF OBJECT_ID('dbo.Extras','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Extras_GlobalId' AND object_id=OBJECT_ID('dbo.Extras'))
    CREATE UNIQUE INDEX IX_Extras_GlobalId ON dbo.Extras(GlobalId);
IF OBJECT_ID('dbo.ExtraGroups','U') IS NOT NULL AND COL_LENGTH('dbo.ExtraGroups','GlobalId') IS NULL
    ALTER TABLE dbo.ExtraGroups ADD GlobalId uniqueidentifier NOT NULL CONSTRAINT DF_ExtraGroups_GlobalId DEFAULT(NEWID());
IF OBJECT_ID('dbo.ExtraGroups','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_ExtraGroups_GlobalId' AND object_id=OBJECT_ID('dbo.ExtraGroups'))
    CREATE UNIQUE INDEX IX_ExtraGroups_GlobalId ON dbo.ExtraGroups(GlobalId);
""");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes go first and default constraints second because SQL Server rejects DROP
            // COLUMN while an index or default constraint depends on the column. OBJECT_ID with
            // type 'D' finds each default by the name Up gave it. Every guard makes a repeated
            // Down, or one on a table that never got the column, do nothing.
            migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Categories_GlobalId' AND object_id=OBJECT_ID('dbo.Categories')) DROP INDEX IX_Categories_GlobalId ON dbo.Categories;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_PreparationAreas_GlobalId' AND object_id=OBJECT_ID('dbo.PreparationAreas')) DROP INDEX IX_PreparationAreas_GlobalId ON dbo.PreparationAreas;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Extras_GlobalId' AND object_id=OBJECT_ID('dbo.Extras')) DROP INDEX IX_Extras_GlobalId ON dbo.Extras;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_ExtraGroups_GlobalId' AND object_id=OBJECT_ID('dbo.ExtraGroups')) DROP INDEX IX_ExtraGroups_GlobalId ON dbo.ExtraGroups;
IF OBJECT_ID('dbo.DF_Categories_GlobalId','D') IS NOT NULL ALTER TABLE dbo.Categories DROP CONSTRAINT DF_Categories_GlobalId;
IF OBJECT_ID('dbo.DF_PreparationAreas_GlobalId','D') IS NOT NULL ALTER TABLE dbo.PreparationAreas DROP CONSTRAINT DF_PreparationAreas_GlobalId;
IF OBJECT_ID('dbo.DF_Extras_GlobalId','D') IS NOT NULL ALTER TABLE dbo.Extras DROP CONSTRAINT DF_Extras_GlobalId;
IF OBJECT_ID('dbo.DF_ExtraGroups_GlobalId','D') IS NOT NULL ALTER TABLE dbo.ExtraGroups DROP CONSTRAINT DF_ExtraGroups_GlobalId;
IF OBJECT_ID('dbo.Categories','U') IS NOT NULL AND COL_LENGTH('dbo.Categories','GlobalId') IS NOT NULL ALTER TABLE dbo.Categories DROP COLUMN GlobalId;
IF OBJECT_ID('dbo.PreparationAreas','U') IS NOT NULL AND COL_LENGTH('dbo.PreparationAreas','GlobalId') IS NOT NULL ALTER TABLE dbo.PreparationAreas DROP COLUMN GlobalId;
IF OBJECT_ID('dbo.Extras','U') IS NOT NULL AND COL_LENGTH('dbo.Extras','GlobalId') IS NOT NULL ALTER TABLE dbo.Extras DROP COLUMN GlobalId;
IF OBJECT_ID('dbo.ExtraGroups','U') IS NOT NULL AND COL_LENGTH('dbo.ExtraGroups','GlobalId') IS NOT NULL ALTER TABLE dbo.ExtraGroups DROP COLUMN GlobalId;
""");
        }
    }
}
