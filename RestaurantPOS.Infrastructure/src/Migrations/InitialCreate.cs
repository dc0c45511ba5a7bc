/*
 * Builds the starting SQL Server schema of the POS. It covers the catalog (categories, products,
 * extras and their groups), inventory (units, items, recipes, stock movements), sales (orders,
 * items, item extras, payments), cash handling (terminals, cash register sessions, drawer
 * movements), two job tables and standalone printer and promotion settings. Up creates every
 * referenced table before the tables whose foreign keys point at it, seeds five units and one
 * user, and then adds the indexes. Down drops the tables in the reverse dependency order. Integer
 * keys are SQL Server identity columns that start at 1 and step by 1, and each table's delete
 * rules are set in its foreign key definitions.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RestaurantPOS.Infrastructure.Data;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace RestaurantPOS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(RestaurantDbContext))]
    [Migration("20261001000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Categories form a tree through the nullable ParentCategoryId, where null marks a
            // top-level category. Name is capped at 50 characters and Description at 200, and
            // Description may be null.
            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ParentCategoryId = table.Column<int>(type: "int", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Categories", x => x.Id);
                    // This self-referencing key uses Restrict, so a category that still has child
                    // categories cannot be deleted. SQL Server would refuse a cascading key on a
                    // self-reference, because the cascade would form a cycle.
                    table.ForeignKey(
                        name: "FK_Categories_Categories_ParentCategoryId",
                        column: x => x.ParentCategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Name, Phone and Address are all required text. Phone is capped at 40 characters and
            // gets a non-unique index further down, so two customers can share a number.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    Address = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // MinSelections, MaxSelections and DisplayOrder are plain ints with no check
            // constraint in this schema. Any relation between them, such as the minimum not
            // exceeding the maximum, is kept only by the code that writes the rows.
            migrationBuilder.CreateTable(
                name: "ExtraGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    IsRequired = table.Column<bool>(type: "bit", nullable: false),
                    MinSelections = table.Column<int>(type: "int", nullable: false),
                    MaxSelections = table.Column<int>(type: "int", nullable: false),
                    DisplayOrder = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExtraGroups", x => x.Id);
                });

            // PreparationAreas has no foreign key in either direction. Printer settings are held
            // as text and ints, with PrinterName allowed to be null and PaperWidth and CutMode
            // stored as numbers. Products refer to areas only through the KitchenArea int and
            // CustomAreaName text, which nothing in the database ties to this table.
            migrationBuilder.CreateTable(
                name: "PreparationAreas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    PrinterName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    PaperWidth = table.Column<int>(type: "int", nullable: false),
                    CutMode = table.Column<int>(type: "int", nullable: false),
                    IsBuiltIn = table.Column<bool>(type: "bit", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PreparationAreas", x => x.Id);
                });

            // The Guid key has no identity annotation, so the database does not produce it and
            // every insert must carry an Id. OrderId is a plain int with no foreign key, so a job
            // neither blocks deleting an order nor is removed with it. Kind and Status are strings
            // of up to 30 characters. ResultJson is unbounded, and Error is capped at 1000
            // characters.
            migrationBuilder.CreateTable(
                name: "PrintDispatchJobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RequestKey = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    OrderId = table.Column<int>(type: "int", nullable: false),
                    Kind = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    Status = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    ResultJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Error = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrintDispatchJobs", x => x.Id);
                });

            // Each row maps a Zone number to a printer, and PrinterName is required here, unlike
            // in PreparationAreas. No foreign key and no index beyond the key touch this table, so
            // the schema does not stop two rows from having the same Zone.
            migrationBuilder.CreateTable(
                name: "PrinterConfigs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Zone = table.Column<int>(type: "int", nullable: false),
                    PrinterName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    PaperWidth = table.Column<int>(type: "int", nullable: false),
                    CutMode = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrinterConfigs", x => x.Id);
                });

            // Name and Description are required and unbounded. The date window, the day list and
            // the daily time window (stored as SQL time) are all nullable. ValidDays and the
            // Applicable* columns hold lists as text, so the database does not check the ids in
            // them against Products or Categories. DiscountValue is decimal(18,2), while
            // BuyQuantity and PayQuantity are plain ints.
            migrationBuilder.CreateTable(
                name: "Promotions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Type = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    ValidFrom = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ValidTo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ValidDays = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    StartTime = table.Column<TimeSpan>(type: "time", nullable: true),
                    EndTime = table.Column<TimeSpan>(type: "time", nullable: true),
                    DiscountValue = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    BuyQuantity = table.Column<int>(type: "int", nullable: false),
                    PayQuantity = table.Column<int>(type: "int", nullable: false),
                    IsAutomatic = table.Column<bool>(type: "bit", nullable: false),
                    ApplicableProductIds = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ApplicableProductQuantities = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ApplicableCategoryIds = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Promotions", x => x.Id);
                });

            // Width, Height, XPosition and YPosition are float columns holding C# doubles. Name is
            // capped at 20 characters and SalonName at 80. The index on SalonName and Name added
            // below is not unique, so two tables in one salon can share a name.
            migrationBuilder.CreateTable(
                name: "Tables",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Capacity = table.Column<int>(type: "int", nullable: false),
                    SalonName = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                    Width = table.Column<double>(type: "float", nullable: false),
                    Height = table.Column<double>(type: "float", nullable: false),
                    XPosition = table.Column<double>(type: "float", nullable: false),
                    YPosition = table.Column<double>(type: "float", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tables", x => x.Id);
                });

            // Code is capped at 20 characters and made unique by an index below. MachineId,
            // LocalIdentifier, LastSeenAt and Notes are nullable, while Mode is a required int.
            migrationBuilder.CreateTable(
                name: "Terminals",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Code = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Mode = table.Column<int>(type: "int", nullable: false),
                    MachineId = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    LocalIdentifier = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    LastSeenAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Terminals", x => x.Id);
                });

            // ConversionFactor is decimal(18,2), so it keeps two decimal places: SQL Server stores
            // a value of 0.001 as 0.00. Type is free text up to 20 characters, and the seed rows
            // below use it to group units.
            migrationBuilder.CreateTable(
                name: "Units",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Abbreviation = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    Type = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    IsBaseUnit = table.Column<bool>(type: "bit", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "decimal(18,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Units", x => x.Id);
                });

            // Username, PasswordHash and FullName are unbounded required text with no index, and
            // Role is an int. CashierAllowedSections is capped at 1000 characters and may be null,
            // as it is for the seeded user.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Username = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FullName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Role = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CashierAllowedSections = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Price is decimal(18,2), which is wider than the decimal(10,2) used for order
            // amounts. KitchenArea and CustomAreaName have no foreign key to PreparationAreas.
            // StockInventoryItemId is a nullable int with no foreign key to InventoryItems, so the
            // database does not check it.
            migrationBuilder.CreateTable(
                name: "Products",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Price = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    CategoryId = table.Column<int>(type: "int", nullable: false),
                    KitchenArea = table.Column<int>(type: "int", nullable: false),
                    CustomAreaName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ImagePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    InventoryType = table.Column<int>(type: "int", nullable: false),
                    StockInventoryItemId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Products", x => x.Id);
                    // With this cascade, deleting a category deletes its products. From those
                    // products, the delete reaches their ProductExtraGroups, ProductExtras,
                    // Recipes and OrderItems rows, and from them further rows through their own
                    // cascades.
                    table.ForeignKey(
                        name: "FK_Products_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Price is decimal(10,2), so the largest price an extra can hold is 99,999,999.99.
            // ExtraGroupId is nullable, so an extra may belong to no group.
            migrationBuilder.CreateTable(
                name: "Extras",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Price = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    ExtraGroupId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Extras", x => x.Id);
                    // SetNull: deleting a group keeps its extras and clears their ExtraGroupId.
                    table.ForeignKey(
                        name: "FK_Extras_ExtraGroups_ExtraGroupId",
                        column: x => x.ExtraGroupId,
                        principalTable: "ExtraGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // GlobalId defaults to NEWID() in the database, so a row inserted without it still
            // gets a Guid, and a unique index below enforces one row per value. CurrentStock and
            // MinimumStock are decimal(10,3), which holds up to 9,999,999.999. CostPerUnit is
            // decimal(16,8), so a cost like 0.00012345 is kept exactly. LegacyUnit is required
            // text kept beside the UnitId link.
            migrationBuilder.CreateTable(
                name: "InventoryItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    GlobalId = table.Column<Guid>(type: "uniqueidentifier", nullable: false, defaultValueSql: "NEWID()"),
                    Name = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    UnitId = table.Column<int>(type: "int", nullable: false),
                    LegacyUnit = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CurrentStock = table.Column<decimal>(type: "decimal(10,3)", nullable: false),
                    MinimumStock = table.Column<decimal>(type: "decimal(10,3)", nullable: false),
                    CostPerUnit = table.Column<decimal>(type: "decimal(16,8)", nullable: false),
                    IsArchived = table.Column<bool>(type: "bit", nullable: false),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InventoryItems", x => x.Id);
                    // With this cascade, deleting a unit deletes every inventory item using it.
                    // From those items, the delete reaches their ExtraIngredients, RecipeDetails,
                    // RecipeIngredients and InventoryTransactions rows.
                    table.ForeignKey(
                        name: "FK_InventoryItems_Units_UnitId",
                        column: x => x.UnitId,
                        principalTable: "Units",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TerminalId is nullable, but TerminalCodeSnapshot is required, so the terminal code
            // is stored as text beside the optional link. The money columns are decimal(10,2).
            // ClosedAt and ClosingBalance are nullable, while the totals and Difference are not.
            // Observations is capped at 1000 characters.
            migrationBuilder.CreateTable(
                name: "CashRegisters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    TerminalId = table.Column<int>(type: "int", nullable: true),
                    TerminalCodeSnapshot = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    SessionNumber = table.Column<int>(type: "int", nullable: false),
                    OpenedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    OpeningBalance = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    ClosingBalance = table.Column<decimal>(type: "decimal(10,2)", nullable: true),
                    TotalCash = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    TotalCard = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    TotalMixed = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    TotalTips = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    Difference = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    Observations = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashRegisters", x => x.Id);
                    // No onDelete is given, so the key uses NoAction. A terminal named by any cash
                    // register cannot be deleted, and the link is never cleared by the database.
                    table.ForeignKey(
                        name: "FK_CashRegisters_Terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalTable: "Terminals",
                        principalColumn: "Id");
                    // With this cascade, deleting a user deletes that user's cash register rows.
                    // The delete fails if any payment or drawer movement still points at one of
                    // them, because those keys use NoAction.
                    table.ForeignKey(
                        name: "FK_CashRegisters_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TableId and CustomerId are nullable, so an order may have no table or customer.
            // UserId is required. The amount columns are decimal(10,2). OperationId is a nullable
            // Guid with no index, and ClosedAt stays null until set.
            migrationBuilder.CreateTable(
                name: "Orders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TableId = table.Column<int>(type: "int", nullable: true),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    CustomerId = table.Column<int>(type: "int", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    CancellationLevel = table.Column<int>(type: "int", nullable: false),
                    OperationId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Subtotal = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    Tax = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    Total = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    DiscountType = table.Column<int>(type: "int", nullable: false),
                    DiscountValue = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    PromotionDiscountAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Orders", x => x.Id);
                    // SetNull: deleting a customer keeps their orders and clears CustomerId.
                    table.ForeignKey(
                        name: "FK_Orders_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Restrict: a table referenced by any order cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Orders_Tables_TableId",
                        column: x => x.TableId,
                        principalTable: "Tables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // With this cascade, deleting a user deletes their orders. From those orders,
                    // the delete reaches OrderItems, Payments and InventoryProcessingJobs.
                    table.ForeignKey(
                        name: "FK_Orders_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ProductExtraGroups is a link table between products and extra groups with its own
            // identity key. There is no unique index on the pair, so the same product and group
            // can be linked more than once.
            migrationBuilder.CreateTable(
                name: "ProductExtraGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    ExtraGroupId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductExtraGroups", x => x.Id);
                    // Both keys of the link cascade, so a link row goes away when either its group
                    // or its product is deleted.
                    table.ForeignKey(
                        name: "FK_ProductExtraGroups_ExtraGroups_ExtraGroupId",
                        column: x => x.ExtraGroupId,
                        principalTable: "ExtraGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ProductExtraGroups_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A recipe row holds only its ProductId, and its lines live in RecipeIngredients. The
            // ProductId index below is not unique, so a product may have several recipes.
            migrationBuilder.CreateTable(
                name: "Recipes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProductId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Recipes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Recipes_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ProductExtras links products to individual extras. Like ProductExtraGroups, it
            // cascades from both sides and has no unique index on the pair.
            migrationBuilder.CreateTable(
                name: "ProductExtras",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    ExtraId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductExtras", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProductExtras_Extras_ExtraId",
                        column: x => x.ExtraId,
                        principalTable: "Extras",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ProductExtras_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row gives the amount of one inventory item used by an extra. Quantity is
            // decimal(10,3), so 0.125 is kept but a fourth decimal place is rounded away.
            migrationBuilder.CreateTable(
                name: "ExtraIngredients",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ExtraId = table.Column<int>(type: "int", nullable: false),
                    InventoryItemId = table.Column<int>(type: "int", nullable: false),
                    Quantity = table.Column<decimal>(type: "decimal(10,3)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExtraIngredients", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ExtraIngredients_Extras_ExtraId",
                        column: x => x.ExtraId,
                        principalTable: "Extras",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ExtraIngredients_InventoryItems_InventoryItemId",
                        column: x => x.InventoryItemId,
                        principalTable: "InventoryItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ReferenceId has no foreign key, and Type (text up to 20 characters) tells what kind
            // of row it refers to. The only key is to InventoryItems. The unique index below on
            // Type, ReferenceId and InventoryItemId allows each inventory item once per Type and
            // reference.
            migrationBuilder.CreateTable(
                name: "RecipeDetails",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ReferenceId = table.Column<int>(type: "int", nullable: false),
                    InventoryItemId = table.Column<int>(type: "int", nullable: false),
                    Type = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Quantity = table.Column<decimal>(type: "decimal(10,3)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecipeDetails", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RecipeDetails_InventoryItems_InventoryItemId",
                        column: x => x.InventoryItemId,
                        principalTable: "InventoryItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every foreign key here is nullable and none has a delete rule, so each uses
            // NoAction. TerminalCodeSnapshot is required even when TerminalId is null. Reason is
            // required text of up to 500 characters, and Amount is decimal(10,2).
            migrationBuilder.CreateTable(
                name: "CashDrawerMovements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TerminalId = table.Column<int>(type: "int", nullable: true),
                    CashRegisterId = table.Column<int>(type: "int", nullable: true),
                    Type = table.Column<int>(type: "int", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    Reason = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    TerminalCodeSnapshot = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    AuthorizedByUserId = table.Column<int>(type: "int", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashDrawerMovements", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CashDrawerMovements_CashRegisters_CashRegisterId",
                        column: x => x.CashRegisterId,
                        principalTable: "CashRegisters",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_CashDrawerMovements_Terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalTable: "Terminals",
                        principalColumn: "Id");
                    // Neither user key cascades, so a user named as creator or authorizer of a
                    // movement cannot be deleted while the movement exists. Two cascading keys to
                    // Users from one table would also be refused by SQL Server as multiple cascade
                    // paths.
                    table.ForeignKey(
                        name: "FK_CashDrawerMovements_Users_AuthorizedByUserId",
                        column: x => x.AuthorizedByUserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_CashDrawerMovements_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // The unique index on OrderId below allows at most one job per order. Attempts counts
            // tries, NextAttemptAt has its own index, and LastError is required text capped at
            // 1000 characters.
            migrationBuilder.CreateTable(
                name: "InventoryProcessingJobs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrderId = table.Column<int>(type: "int", nullable: false),
                    Attempts = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    NextAttemptAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastError = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InventoryProcessingJobs", x => x.Id);
                    // With this cascade, a job row is deleted with its order.
                    table.ForeignKey(
                        name: "FK_InventoryProcessingJobs_Orders_OrderId",
                        column: x => x.OrderId,
                        principalTable: "Orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Quantity is an int, so an order line cannot hold a fractional quantity. UnitPrice is
            // decimal(10,2). Status and SendState are ints. CustomName (150 characters) and
            // RedirectAreaName (100 characters) are optional, and Notes is unbounded.
            migrationBuilder.CreateTable(
                name: "OrderItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrderId = table.Column<int>(type: "int", nullable: false),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    Quantity = table.Column<int>(type: "int", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    CustomName = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    SendState = table.Column<int>(type: "int", nullable: false),
                    RedirectAreaName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrderItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_OrderItems_Orders_OrderId",
                        column: x => x.OrderId,
                        principalTable: "Orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // With this cascade, deleting a product also deletes every order line for it,
                    // and through them their OrderItemExtras. The delete fails if an
                    // InventoryTransactions row points at one of those lines.
                    table.ForeignKey(
                        name: "FK_OrderItems_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Amount sits beside separate CashAmount, CardAmount and TransferAmount columns plus
            // Tip, all decimal(10,2) and required, so split payments are recorded in one row.
            // PaymentMethod is text up to 20 characters. LocalFolioNumber, LocalFolioText,
            // ReferenceFolio and CashRegisterId are nullable. IsCountedInCut is a required flag.
            migrationBuilder.CreateTable(
                name: "Payments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrderId = table.Column<int>(type: "int", nullable: false),
                    OperationId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    TerminalId = table.Column<int>(type: "int", nullable: true),
                    TerminalCodeSnapshot = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    LocalFolioNumber = table.Column<int>(type: "int", nullable: true),
                    LocalFolioText = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    CashRegisterId = table.Column<int>(type: "int", nullable: true),
                    IsCountedInCut = table.Column<bool>(type: "bit", nullable: false),
                    PaymentMethod = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    CashAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    CardAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    TransferAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    ReferenceFolio = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: true),
                    Tip = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Payments", x => x.Id);
                    // NoAction: a cash register referenced by any payment cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Payments_CashRegisters_CashRegisterId",
                        column: x => x.CashRegisterId,
                        principalTable: "CashRegisters",
                        principalColumn: "Id");
                    // With this cascade, deleting an order deletes its payments.
                    table.ForeignKey(
                        name: "FK_Payments_Orders_OrderId",
                        column: x => x.OrderId,
                        principalTable: "Orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Payments_Terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalTable: "Terminals",
                        principalColumn: "Id");
                });

            // Each row is one ingredient line of a recipe. Quantity is decimal(10,3), the same
            // scale as the stock columns it is measured against.
            migrationBuilder.CreateTable(
                name: "RecipeIngredients",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecipeId = table.Column<int>(type: "int", nullable: false),
                    InventoryItemId = table.Column<int>(type: "int", nullable: false),
                    Quantity = table.Column<decimal>(type: "decimal(10,3)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecipeIngredients", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RecipeIngredients_InventoryItems_InventoryItemId",
                        column: x => x.InventoryItemId,
                        principalTable: "InventoryItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Both keys cascade, so an ingredient line is deleted with its recipe or with
                    // its inventory item.
                    table.ForeignKey(
                        name: "FK_RecipeIngredients_Recipes_RecipeId",
                        column: x => x.RecipeId,
                        principalTable: "Recipes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Quantity is decimal(10,3). ReferenceId has no foreign key and is indexed together
            // with Type below. OrderItemId is an optional link to the order line that caused the
            // movement, and Note is capped at 200 characters.
            migrationBuilder.CreateTable(
                name: "InventoryTransactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Type = table.Column<int>(type: "int", nullable: false),
                    InventoryItemId = table.Column<int>(type: "int", nullable: false),
                    Quantity = table.Column<decimal>(type: "decimal(10,3)", nullable: false),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ReferenceId = table.Column<int>(type: "int", nullable: true),
                    OrderItemId = table.Column<int>(type: "int", nullable: true),
                    Note = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InventoryTransactions", x => x.Id);
                    // With this cascade, deleting an inventory item deletes its stock movements.
                    table.ForeignKey(
                        name: "FK_InventoryTransactions_InventoryItems_InventoryItemId",
                        column: x => x.InventoryItemId,
                        principalTable: "InventoryItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict on OrderItemId means an order line with stock movements cannot be
                    // deleted. This also applies when the delete arrives by cascade from its
                    // order, its product or the order's user, so the whole delete fails.
                    table.ForeignKey(
                        name: "FK_InventoryTransactions_OrderItems_OrderItemId",
                        column: x => x.OrderItemId,
                        principalTable: "OrderItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row is an extra chosen on an order line, with its own Quantity and UnitPrice.
            // ExtraGroupId is nullable and records the group through which the extra was chosen.
            migrationBuilder.CreateTable(
                name: "OrderItemExtras",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrderItemId = table.Column<int>(type: "int", nullable: false),
                    ExtraId = table.Column<int>(type: "int", nullable: false),
                    ExtraGroupId = table.Column<int>(type: "int", nullable: true),
                    Quantity = table.Column<int>(type: "int", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "decimal(10,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrderItemExtras", x => x.Id);
                    // SetNull: deleting a group keeps the order line extras and clears their
                    // ExtraGroupId.
                    table.ForeignKey(
                        name: "FK_OrderItemExtras_ExtraGroups_ExtraGroupId",
                        column: x => x.ExtraGroupId,
                        principalTable: "ExtraGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Restrict: an extra that appears on any order line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_OrderItemExtras_Extras_ExtraId",
                        column: x => x.ExtraId,
                        principalTable: "Extras",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // With this cascade, the extras of an order line are deleted with the line.
                    table.ForeignKey(
                        name: "FK_OrderItemExtras_OrderItems_OrderItemId",
                        column: x => x.OrderItemId,
                        principalTable: "OrderItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds five units with explicit Ids 1 to 5. The three base units have factor 1, one
            // per Type. Each non-base unit has factor 1000 and shares its Type with a base unit.
            // Because explicit Ids higher than the current identity value move that value up, the
            // next unit added gets Id 6.
            migrationBuilder.InsertData(
                table: "Units",
                columns: new[] { "Id", "Abbreviation", "ConversionFactor", "IsBaseUnit", "Name", "Type" },
                values: new object[,]
                {
                    { 1, "g", 1m, true, "Gramo", "Peso" },
                    { 2, "kg", 1000m, false, "Kilogramo", "Peso" },
                    { 3, "ml", 1m, true, "Mililitro", "Volumen" },
                    { 4, "L", 1000m, false, "Litro", "Volumen" },
                    { 5, "pza", 1m, true, "Pieza", "Unidad" }
                });

            // Seeds one active user with Id 1 and Role stored as 0. CreatedAt is a fixed value
            // written into the migration, not the time the migration runs.
            migrationBuilder.InsertData(
                table: "Users",
                columns: new[] { "Id", "CashierAllowedSections", "CreatedAt", "FullName", "IsActive", "PasswordHash", "Role", "Username" },
                values: new object[] { 1, null, new DateTime(2026, 10, 23, 21, 42, 13, 93, DateTimeKind.Local).AddTicks(9032), "Administrator", true, "admin", 0, "admin" });

            // Most indexes from here on cover a single foreign key column, so lookups and delete
            // checks on the referenced row do not scan the child table.
            migrationBuilder.CreateIndex(
                name: "IX_CashDrawerMovements_AuthorizedByUserId",
                table: "CashDrawerMovements",
                column: "AuthorizedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_CashDrawerMovements_CashRegisterId",
                table: "CashDrawerMovements",
                column: "CashRegisterId");

            migrationBuilder.CreateIndex(
                name: "IX_CashDrawerMovements_CreatedByUserId",
                table: "CashDrawerMovements",
                column: "CreatedByUserId");

            // This composite index leads with TerminalId, so it also serves the TerminalId foreign
            // key, and no separate TerminalId index exists for this table. It fits queries by
            // terminal, then cash register, ranked by CreatedAt.
            migrationBuilder.CreateIndex(
                name: "IX_CashDrawerMovements_TerminalId_CashRegisterId_CreatedAt",
                table: "CashDrawerMovements",
                columns: new[] { "TerminalId", "CashRegisterId", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_CashRegisters_TerminalId",
                table: "CashRegisters",
                column: "TerminalId");

            migrationBuilder.CreateIndex(
                name: "IX_CashRegisters_UserId",
                table: "CashRegisters",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_Categories_ParentCategoryId",
                table: "Categories",
                column: "ParentCategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_Phone",
                table: "Customers",
                column: "Phone");

            migrationBuilder.CreateIndex(
                name: "IX_ExtraIngredients_ExtraId",
                table: "ExtraIngredients",
                column: "ExtraId");

            migrationBuilder.CreateIndex(
                name: "IX_ExtraIngredients_InventoryItemId",
                table: "ExtraIngredients",
                column: "InventoryItemId");

            migrationBuilder.CreateIndex(
                name: "IX_Extras_ExtraGroupId",
                table: "Extras",
                column: "ExtraGroupId");

            // Unique: a second inventory item with the same GlobalId is rejected by the database.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryItems_GlobalId",
                table: "InventoryItems",
                column: "GlobalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InventoryItems_UnitId",
                table: "InventoryItems",
                column: "UnitId");

            // Lets a query filter or rank jobs by NextAttemptAt without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryProcessingJobs_NextAttemptAt",
                table: "InventoryProcessingJobs",
                column: "NextAttemptAt");

            // Unique, so inserting a second job for the same order fails with a duplicate key
            // error. The index also serves the OrderId foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryProcessingJobs_OrderId",
                table: "InventoryProcessingJobs",
                column: "OrderId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InventoryTransactions_InventoryItemId",
                table: "InventoryTransactions",
                column: "InventoryItemId");

            migrationBuilder.CreateIndex(
                name: "IX_InventoryTransactions_OrderItemId",
                table: "InventoryTransactions",
                column: "OrderItemId");

            // Leads with ReferenceId, so lookups by ReferenceId alone, or by ReferenceId and Type,
            // can use it. It is not unique, so several movements may share both values.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryTransactions_ReferenceId_Type",
                table: "InventoryTransactions",
                columns: new[] { "ReferenceId", "Type" });

            migrationBuilder.CreateIndex(
                name: "IX_OrderItemExtras_ExtraGroupId",
                table: "OrderItemExtras",
                column: "ExtraGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_OrderItemExtras_ExtraId",
                table: "OrderItemExtras",
                column: "ExtraId");

            migrationBuilder.CreateIndex(
                name: "IX_OrderItemExtras_OrderItemId",
                table: "OrderItemExtras",
                column: "OrderItemId");

            migrationBuilder.CreateIndex(
                name: "IX_OrderItems_OrderId",
                table: "OrderItems",
                column: "OrderId");

            migrationBuilder.CreateIndex(
                name: "IX_OrderItems_ProductId",
                table: "OrderItems",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_Orders_CustomerId",
                table: "Orders",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_Orders_TableId",
                table: "Orders",
                column: "TableId");

            migrationBuilder.CreateIndex(
                name: "IX_Orders_UserId",
                table: "Orders",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_CashRegisterId",
                table: "Payments",
                column: "CashRegisterId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_OrderId",
                table: "Payments",
                column: "OrderId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_TerminalId",
                table: "Payments",
                column: "TerminalId");

            // Unique: a second job with the same RequestKey fails with a duplicate key error, so
            // one key maps to one job row.
            migrationBuilder.CreateIndex(
                name: "IX_PrintDispatchJobs_RequestKey",
                table: "PrintDispatchJobs",
                column: "RequestKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProductExtraGroups_ExtraGroupId",
                table: "ProductExtraGroups",
                column: "ExtraGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductExtraGroups_ProductId",
                table: "ProductExtraGroups",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductExtras_ExtraId",
                table: "ProductExtras",
                column: "ExtraId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductExtras_ProductId",
                table: "ProductExtras",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_Products_CategoryId",
                table: "Products",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_RecipeDetails_InventoryItemId",
                table: "RecipeDetails",
                column: "InventoryItemId");

            // Unique over Type, ReferenceId and InventoryItemId, so adding the same item twice to
            // one Type and reference fails. Because Type leads, the separate InventoryItemId index
            // above is kept for the foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_RecipeDetails_Type_ReferenceId_InventoryItemId",
                table: "RecipeDetails",
                columns: new[] { "Type", "ReferenceId", "InventoryItemId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_RecipeIngredients_InventoryItemId",
                table: "RecipeIngredients",
                column: "InventoryItemId");

            migrationBuilder.CreateIndex(
                name: "IX_RecipeIngredients_RecipeId",
                table: "RecipeIngredients",
                column: "RecipeId");

            migrationBuilder.CreateIndex(
                name: "IX_Recipes_ProductId",
                table: "Recipes",
                column: "ProductId");

            // Not unique: it speeds lookups by salon and name but allows repeats.
            migrationBuilder.CreateIndex(
                name: "IX_Tables_SalonName_Name",
                table: "Tables",
                columns: new[] { "SalonName", "Name" });

            // Unique: two terminals cannot share a Code.
            migrationBuilder.CreateIndex(
                name: "IX_Terminals_Code",
                table: "Terminals",
                column: "Code",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops tables that only reference others first. Tables that are referenced are
            // dropped only after every table pointing at them is gone, so no drop fails on a
            // foreign key.
            migrationBuilder.DropTable(
                name: "CashDrawerMovements");

            migrationBuilder.DropTable(
                name: "ExtraIngredients");

            migrationBuilder.DropTable(
                name: "InventoryProcessingJobs");

            migrationBuilder.DropTable(
                name: "InventoryTransactions");

            migrationBuilder.DropTable(
                name: "OrderItemExtras");

            migrationBuilder.DropTable(
                name: "Payments");

            migrationBuilder.DropTable(
                name: "PreparationAreas");

            migrationBuilder.DropTable(
                name: "PrintDispatchJobs");

            migrationBuilder.DropTable(
                name: "PrinterConfigs");

            migrationBuilder.DropTable(
                name: "ProductExtraGroups");

            migrationBuilder.DropTable(
                name: "ProductExtras");

            migrationBuilder.DropTable(
                name: "Promotions");

            migrationBuilder.DropTable(
                name: "RecipeDetails");

            migrationBuilder.DropTable(
                name: "RecipeIngredients");

            // OrderItems is dropped only after InventoryTransactions and OrderItemExtras, whose
            // keys point at it.
            migrationBuilder.DropTable(
                name: "OrderItems");

            // CashRegisters is dropped only after CashDrawerMovements and Payments, which
            // reference it.
            migrationBuilder.DropTable(
                name: "CashRegisters");

            migrationBuilder.DropTable(
                name: "Extras");

            migrationBuilder.DropTable(
                name: "InventoryItems");

            migrationBuilder.DropTable(
                name: "Recipes");

            // Orders is dropped only after InventoryProcessingJobs, OrderItems and Payments are
            // gone.
            migrationBuilder.DropTable(
                name: "Orders");

            migrationBuilder.DropTable(
                name: "Terminals");

            migrationBuilder.DropTable(
                name: "ExtraGroups");

            migrationBuilder.DropTable(
                name: "Units");

            // Products is dropped only after Recipes, OrderItems, ProductExtras and
            // ProductExtraGroups, which all point at it.
            migrationBuilder.DropTable(
                name: "Products");

            migrationBuilder.DropTable(
                name: "Customers");

            migrationBuilder.DropTable(
                name: "Tables");

            // Users is dropped only after Orders, CashRegisters and CashDrawerMovements, which
            // hold user keys.
            migrationBuilder.DropTable(
                name: "Users");

            // Categories goes last because Products referenced it, and its self-referencing key is
            // dropped with the table.
            migrationBuilder.DropTable(
                name: "Categories");
        }
    }
}
