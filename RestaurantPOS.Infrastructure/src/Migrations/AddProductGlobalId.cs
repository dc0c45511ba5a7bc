/*
 * Gives every product a GUID GlobalId kept unique by an index.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RestaurantPOS.Infrastructure.Data;

#nullable disable

namespace RestaurantPOS.Infrastructure.Migrations
{
    [DbContext(typeof(RestaurantDbContext))]
    [Migration("20261012120000_AddProductGlobalId")]
    public class AddProductGlobalId : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NEWID() is evaluated per row, so products already present each receive a distinct
            // value and the unique index below can be built. A fixed default value would make two
            // existing rows collide.
            migrationBuilder.AddColumn<Guid>(
                name: "GlobalId",
                table: "Products",
                type: "uniqueidentifier",
                nullable: false,
                defaultValueSql: "NEWID()");

            migrationBuilder.CreateIndex(
                name: "IX_Products_GlobalId",
                table: "Products",
                column: "GlobalId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before the column it covers, since SQL Server will not drop an
            // indexed column.
            migrationBuilder.DropIndex(
                name: "IX_Products_GlobalId",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "GlobalId",
                table: "Products");
        }
    }
}
