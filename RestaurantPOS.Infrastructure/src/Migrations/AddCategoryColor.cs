/*
 * Adds a required ColorHex column to Categories; Down removes it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RestaurantPOS.Infrastructure.Data;

#nullable disable

namespace RestaurantPOS.Infrastructure.Migrations
{
    [DbContext(typeof(RestaurantDbContext))]
    [Migration("20261010120000_AddCategoryColor")]
    public class AddCategoryColor : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing categories receive #5C2D91; the limit of 7 fits a '#' plus six hex digits,
            // such as that value.
            migrationBuilder.AddColumn<string>(
                name: "ColorHex",
                table: "Categories",
                type: "nvarchar(7)",
                maxLength: 7,
                nullable: false,
                defaultValue: "#5C2D91");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored colour, so a later Up restores only the
            // default.
            migrationBuilder.DropColumn(
                name: "ColorHex",
                table: "Categories");
        }
    }
}
