/*
 * Runs the schema SQL returned by OrderAccountSchemaRepairer.GetSqlSteps as one migration, issuing
 * the statements through the builder in the order the sequence yields them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RestaurantPOS.Infrastructure.Data;

#nullable disable

namespace RestaurantPOS.Infrastructure.Migrations
{
    [DbContext(typeof(RestaurantDbContext))]
    [Migration("20261014090000_AddBarAccountsAndJoinedTables")]
    public sealed class AddBarAccountsAndJoinedTables : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each string is queued as its own SQL operation.
            foreach (var sql in OrderAccountSchemaRepairer.GetSqlSteps())
                migrationBuilder.Sql(sql);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
