/*
 * Switches the Categories colour default from #7C3AED to #5C2D91 and rewrites rows still holding
 * the old value; Down restores the old default only.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RestaurantPOS.Infrastructure.Data;

#nullable disable

namespace RestaurantPOS.Infrastructure.Migrations
{
    [DbContext(typeof(RestaurantDbContext))]
    [Migration("20261010153000_UpdateCategoryPurpleTone")]
    public class UpdateCategoryPurpleTone : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only exact matches on the old value change, so categories given any other colour
            // keep it.
            migrationBuilder.Sql(
                "UPDATE dbo.Categories SET ColorHex = '#5C2D91' WHERE ColorHex = '#7C3AED';");

            // The existing default constraint's name is looked up in the catalog because it need
            // not be known in advance. ALTER TABLE needs a literal name, so the drop runs as
            // dynamic SQL with QUOTENAME escaping it. Recreating the constraint as
            // DF_Categories_ColorHex gives it a fixed name.
            migrationBuilder.Sql(
                """
DECLARE @constraintName sysname;
SELECT @constraintName = dc.name
FROM sys.default_constraints dc
JOIN sys.columns c ON c.default_object_id = dc.object_id
WHERE dc.parent_object_id = OBJECT_ID('dbo.Categories') AND c.name = 'ColorHex';
IF @constraintName IS NOT NULL
BEGIN
    DECLARE @dropConstraintSql nvarchar(max) = N'ALTER TABLE dbo.Categories DROP CONSTRAINT ' + QUOTENAME(@constraintName);
    EXEC sys.sp_executesql @dropConstraintSql;
END;
ALTER TABLE dbo.Categories ADD CONSTRAINT DF_Categories_ColorHex DEFAULT('#5C2D91') FOR ColorHex;
""");
        }

        /// <summary>
        /// Only the default goes back to #7C3AED; rows rewritten by Up keep #5C2D91.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(
                """
DECLARE @constraintName sysname;
SELECT @constraintName = dc.name
FROM sys.default_constraints dc
JOIN sys.columns c ON c.default_object_id = dc.object_id
WHERE dc.parent_object_id = OBJECT_ID('dbo.Categories') AND c.name = 'ColorHex';
IF @constraintName IS NOT NULL
BEGIN
    DECLARE @dropConstraintSql nvarchar(max) = N'ALTER TABLE dbo.Categories DROP CONSTRAINT ' + QUOTENAME(@constraintName);
    EXEC sys.sp_executesql @dropConstraintSql;
END;
ALTER TABLE dbo.Categories ADD CONSTRAINT DF_Categories_ColorHex DEFAULT('#7C3AED') FOR ColorHex;
""");
        }
    }
}
