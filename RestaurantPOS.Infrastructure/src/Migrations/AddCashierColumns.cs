/*
 * Adds a closing user and two money totals to cash registers, and links each payment to a cashier
 * in Users. Down undoes the same changes in reverse dependency order, removing the foreign key and
 * its index before the payment column they depend on.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RestaurantPOS.Infrastructure.Data;

#nullable disable

namespace RestaurantPOS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(RestaurantDbContext))]
    [Migration("20261015090000_AddCashierColumns")]
    public class AddCashierColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so registers already in the table get null rather than a user id.
            migrationBuilder.AddColumn<int>(
                name: "ClosedByUserId",
                table: "CashRegisters",
                type: "int",
                nullable: true);

            // Existing rows are filled with 0; decimal(10,2) holds up to eight digits before the
            // point, e.g. 99999999.99.
            migrationBuilder.AddColumn<decimal>(
                name: "TotalExpected",
                table: "CashRegisters",
                type: "decimal(10,2)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "TotalSold",
                table: "CashRegisters",
                type: "decimal(10,2)",
                nullable: false,
                defaultValue: 0m);

            // Nullable so payments recorded before this column existed stay valid with no cashier.
            migrationBuilder.AddColumn<int>(
                name: "CashierUserId",
                table: "Payments",
                type: "int",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Payments_CashierUserId",
                table: "Payments",
                column: "CashierUserId");

            // Points CashierUserId at Users.Id; a null value satisfies the key, so payments
            // without a cashier are unaffected.
            migrationBuilder.AddForeignKey(
                name: "FK_Payments_Users_CashierUserId",
                table: "Payments",
                column: "CashierUserId",
                principalTable: "Users",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first because SQL Server will not drop the CashierUserId
            // column while the key still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_Payments_Users_CashierUserId",
                table: "Payments");

            migrationBuilder.DropIndex(
                name: "IX_Payments_CashierUserId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "CashierUserId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "ClosedByUserId",
                table: "CashRegisters");

            migrationBuilder.DropColumn(
                name: "TotalExpected",
                table: "CashRegisters");

            migrationBuilder.DropColumn(
                name: "TotalSold",
                table: "CashRegisters");
        }
    }
}
