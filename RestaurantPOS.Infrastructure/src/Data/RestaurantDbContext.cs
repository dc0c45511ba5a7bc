/*
 * Maps the restaurant point-of-sale model onto a SQL Server database through Entity Framework
 * Core. Each DbSet exposes one table. OnConfiguring supplies a connection only when the caller has
 * not already passed options, and OnModelCreating adds the keys, unique indexes, delete rules,
 * column limits, seed rows and trigger declarations that conventions alone would not produce.
 * Several entities get a GlobalId with a database default and a unique index, so the server fills
 * that column whenever an insert leaves it at its default value.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Infrastructure.Data;

public class RestaurantDbContext : DbContext
{
    public DbSet<User> Users { get; set; }
    public DbSet<Table> Tables { get; set; }
    public DbSet<Category> Categories { get; set; }
    public DbSet<Product> Products { get; set; }
    public DbSet<Order> Orders { get; set; }
    public DbSet<Customer> Customers { get; set; }
    public DbSet<OrderItem> OrderItems { get; set; }
    public DbSet<Payment> Payments { get; set; }
    public DbSet<CashRegister> CashRegisters { get; set; }
    public DbSet<CashDrawerMovement> CashDrawerMovements { get; set; }
    public DbSet<Terminal> Terminals { get; set; }
    public DbSet<InventoryItem> InventoryItems { get; set; }
    public DbSet<Unit> Units { get; set; }
    public DbSet<Promotion> Promotions { get; set; }
    public DbSet<PrinterConfig> PrinterConfigs { get; set; }
    public DbSet<PreparationArea> PreparationAreas { get; set; }

    /// <summary>
    /// Product customization: groups of extras, their links to products, and the extras chosen on
    /// each order item.
    /// </summary>
    public DbSet<ExtraGroup> ExtraGroups { get; set; }
    public DbSet<Extra> Extras { get; set; }
    public DbSet<ProductExtraGroup> ProductExtraGroups { get; set; }
    public DbSet<ProductExtra> ProductExtras { get; set; }
    public DbSet<OrderItemExtra> OrderItemExtras { get; set; }

    /// <summary>
    /// Recipes, inventory movements and the background job tables used by printing and inventory
    /// processing.
    /// </summary>
    public DbSet<Recipe> Recipes { get; set; }
    public DbSet<RecipeIngredient> RecipeIngredients { get; set; }
    public DbSet<ExtraIngredient> ExtraIngredients { get; set; }
    public DbSet<RecipeDetail> RecipeDetails { get; set; }
    public DbSet<InventoryTransaction> InventoryTransactions { get; set; }
    public DbSet<PrintDispatchJob> PrintDispatchJobs { get; set; }
    public DbSet<OrderTableLink> OrderTableLinks { get; set; }
    public DbSet<OrderAccountEvent> OrderAccountEvents { get; set; }
    public DbSet<InventoryProcessingJob> InventoryProcessingJobs { get; set; }

    /// <summary>
    /// With no options the builder arrives unconfigured, so OnConfiguring supplies the SQL Server
    /// connection on its own.
    /// </summary>
    public RestaurantDbContext() { }
    public RestaurantDbContext(DbContextOptions<RestaurantDbContext> options) : base(options) { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options passed through the other constructor win, and this block is skipped entirely.
        if (!optionsBuilder.IsConfigured)
        {
            // The environment variable, when present, replaces the built-in local connection
            // string.
            string connectionString = Environment.GetEnvironmentVariable("RESTAURANTPOS_CONN")
                                      ?? "Server=.\\SQLEXPRESS;Database=RestaurantPOS;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true";
            
            optionsBuilder.UseSqlServer(connectionString, sqlOptions =>
            {
                // Keeps generated SQL within what database compatibility level 120 supports, so
                // query translation avoids constructs that only newer levels accept.
                sqlOptions.UseCompatibilityLevel(120);
                // Transient SQL errors are retried up to five times with delays capped at thirty
                // seconds. With a retrying strategy, transactions begun manually must run inside
                // an execution strategy, or EF Core throws.
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount: 5,
                    maxRetryDelay: TimeSpan.FromSeconds(30),
                    errorNumbersToAdd: null);
            });
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<PrintDispatchJob>(entity =>
        {
            entity.HasKey(value => value.Id);
            // A unique RequestKey makes a second insert with the same key fail, so a repeated
            // request cannot create a duplicate job.
            entity.HasIndex(value => value.RequestKey).IsUnique();
            entity.Property(value => value.RequestKey).IsRequired().HasMaxLength(100);
            entity.Property(value => value.Kind).IsRequired().HasMaxLength(30);
            entity.Property(value => value.Status).IsRequired().HasMaxLength(30);
            // Error is limited to 1000 characters, so longer messages must be trimmed before
            // saving.
            entity.Property(value => value.Error).HasMaxLength(1000);
        });

        modelBuilder.Entity<InventoryProcessingJob>(entity =>
        {
            // At most one processing job exists per order. Because the relationship cascades,
            // deleting the order also deletes its job.
            entity.HasIndex(value => value.OrderId).IsUnique();
            entity.HasIndex(value => value.NextAttemptAt);
            entity.HasOne(value => value.Order)
                .WithMany()
                .HasForeignKey(value => value.OrderId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Same pattern for Category, PreparationArea, ExtraGroup, Extra and InventoryItem below: a
        // NEWID() default for GlobalId plus a unique index on it.
        modelBuilder.Entity<Product>().Property(product => product.GlobalId).HasDefaultValueSql("NEWID()");

        modelBuilder.Entity<Product>().HasIndex(product => product.GlobalId).IsUnique();

        modelBuilder.Entity<Category>().Property(value => value.GlobalId).HasDefaultValueSql("NEWID()");

        modelBuilder.Entity<Category>().HasIndex(value => value.GlobalId).IsUnique();
        // Restrict means a category that still has subcategories cannot be deleted until they are
        // moved or removed. SQL Server also rejects cascading paths on a self-reference.
        modelBuilder.Entity<Category>()
            .HasOne(value => value.ParentCategory)
            .WithMany(value => value.Subcategories)
            .HasForeignKey(value => value.ParentCategoryId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<PreparationArea>().Property(value => value.GlobalId).HasDefaultValueSql("NEWID()");

        modelBuilder.Entity<PreparationArea>().HasIndex(value => value.GlobalId).IsUnique();

        modelBuilder.Entity<ExtraGroup>().Property(value => value.GlobalId).HasDefaultValueSql("NEWID()");

        modelBuilder.Entity<ExtraGroup>().HasIndex(value => value.GlobalId).IsUnique();

        modelBuilder.Entity<Extra>().Property(value => value.GlobalId).HasDefaultValueSql("NEWID()");

        modelBuilder.Entity<Extra>().HasIndex(value => value.GlobalId).IsUnique();

        modelBuilder.Entity<InventoryItem>().Property(value => value.GlobalId).HasDefaultValueSql("NEWID()");
        modelBuilder.Entity<InventoryItem>().HasIndex(value => value.GlobalId).IsUnique();

        // Composite index for lookups by reference and transaction type together.
        modelBuilder.Entity<InventoryTransaction>().HasIndex(value => new { value.ReferenceId, value.Type });
        modelBuilder.Entity<InventoryTransaction>().HasIndex(value => value.OrderItemId);
        // The relationship has no navigation on either side. Restrict blocks deleting an order
        // item while inventory transactions point at it.
        modelBuilder.Entity<InventoryTransaction>()
            .HasOne<OrderItem>()
            .WithMany()
            .HasForeignKey(value => value.OrderItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // Only one row may exist per inventory item for a given Type and ReferenceId pair.
        modelBuilder.Entity<RecipeDetail>()
            .HasIndex(value => new { value.Type, value.ReferenceId, value.InventoryItemId })
            .IsUnique();

        // Seed rows are written by migrations. CreatedAt is a fixed literal so the model snapshot
        // does not change on every migration.
        modelBuilder.Entity<User>().HasData(
            new User
            {
                Id = 1,
                Username = "admin",
                PasswordHash = "admin",
                FullName = "Administrator",
                Role = UserRole.Admin,
                IsActive = true,
                CreatedAt = new DateTime(2026, 10, 23, 21, 42, 13, 93, DateTimeKind.Local).AddTicks(9032)
            }
        );

        // Factors are relative to the base unit of the same Type. For example, 2 kg at factor 1000
        // against the gram's 1 corresponds to 2000 g.
        modelBuilder.Entity<Unit>().HasData(
            new Unit { Id = 1, Name = "Gramo", Abbreviation = "g", Type = "Peso", IsBaseUnit = true, ConversionFactor = 1 },
            new Unit { Id = 2, Name = "Kilogramo", Abbreviation = "kg", Type = "Peso", IsBaseUnit = false, ConversionFactor = 1000 },
            new Unit { Id = 3, Name = "Mililitro", Abbreviation = "ml", Type = "Volumen", IsBaseUnit = true, ConversionFactor = 1 },
            new Unit { Id = 4, Name = "Litro", Abbreviation = "L", Type = "Volumen", IsBaseUnit = false, ConversionFactor = 1000 },
            new Unit { Id = 5, Name = "Pieza", Abbreviation = "pza", Type = "Unidad", IsBaseUnit = true, ConversionFactor = 1 }
        );

        // SetNull requires ExtraGroupId to be nullable. Deleting a group leaves its extras
        // ungrouped rather than removing them.
        modelBuilder.Entity<Extra>()
            .HasOne(e => e.ExtraGroup)
            .WithMany()
            .HasForeignKey(e => e.ExtraGroupId)
            .OnDelete(DeleteBehavior.SetNull);

        // Both relationships cascade, so a product-group link disappears when either its product
        // or its group is deleted.
        modelBuilder.Entity<ProductExtraGroup>()
            .HasOne(pe => pe.Product)
            .WithMany(p => p.ExtraGroups)
            .HasForeignKey(pe => pe.ProductId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ProductExtraGroup>()
            .HasOne(pe => pe.ExtraGroup)
            .WithMany()
            .HasForeignKey(pe => pe.ExtraGroupId)
            .OnDelete(DeleteBehavior.Cascade);

        // Both sides cascade, just like the group links above.
        modelBuilder.Entity<ProductExtra>()
            .HasOne(pe => pe.Product)
            .WithMany(p => p.Extras)
            .HasForeignKey(pe => pe.ProductId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ProductExtra>()
            .HasOne(pe => pe.Extra)
            .WithMany()
            .HasForeignKey(pe => pe.ExtraId)
            .OnDelete(DeleteBehavior.Cascade);

        // Chosen extras are deleted together with their order item.
        modelBuilder.Entity<OrderItemExtra>()
            .HasOne(oe => oe.OrderItem)
            .WithMany(oi => oi.Extras)
            .HasForeignKey(oe => oe.OrderItemId)
            .OnDelete(DeleteBehavior.Cascade);

        // An extra that appears on any order item cannot be deleted, so past orders keep their
        // extras.
        modelBuilder.Entity<OrderItemExtra>()
            .HasOne(oe => oe.Extra)
            .WithMany()
            .HasForeignKey(oe => oe.ExtraId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<OrderItemExtra>()
            .HasOne(oe => oe.ExtraGroup)
            .WithMany()
            .HasForeignKey(oe => oe.ExtraGroupId)
            .OnDelete(DeleteBehavior.SetNull);

        // Each terminal code can be assigned to only one terminal.
        modelBuilder.Entity<Terminal>()
            .HasIndex(t => t.Code)
            .IsUnique();

        // Supports reading a terminal's drawer movements for one register in time order.
        modelBuilder.Entity<CashDrawerMovement>()
            .HasIndex(m => new { m.TerminalId, m.CashRegisterId, m.CreatedAt });

        // A table referenced by orders cannot be deleted.
        modelBuilder.Entity<Order>()
            .HasOne(o => o.Table)
            .WithMany()
            .HasForeignKey(o => o.TableId)
            .OnDelete(DeleteBehavior.Restrict);

        // An order that others were merged into cannot be deleted while they still point to it.
        modelBuilder.Entity<Order>()
            .HasOne(o => o.MergedIntoOrder)
            .WithMany()
            .HasForeignKey(o => o.MergedIntoOrderId)
            .OnDelete(DeleteBehavior.Restrict);

        // Orders inserted without a label get an empty string instead of null.
        modelBuilder.Entity<Order>()
            .Property(o => o.AccountLabel)
            .HasMaxLength(120)
            .HasDefaultValue(string.Empty);

        // As a SQL Server rowversion, this column makes any update or delete that carries a stale
        // version throw DbUpdateConcurrencyException.
        modelBuilder.Entity<Order>()
            .Property(o => o.RowVersion)
            .IsRowVersion();

        modelBuilder.Entity<Order>()
            .HasIndex(o => o.MergedIntoOrderId);

        // This index is not unique, so duplicate names within a salon are not blocked here.
        modelBuilder.Entity<Table>()
            .HasIndex(table => new { table.SalonName, table.Name });


        modelBuilder.Entity<OrderTableLink>(entity =>
        {
            // A given table can be linked to the same order only once.
            entity.HasIndex(link => new { link.OrderId, link.TableId }).IsUnique();
            // The filter makes uniqueness apply only to active links. A table can therefore be
            // active for just one order at a time, while any number of inactive links may remain.
            entity.HasIndex(link => link.TableId)
                .IsUnique()
                .HasFilter("[IsActive] = 1");
            entity.Property(link => link.TableNameSnapshot).HasMaxLength(120).HasDefaultValue(string.Empty);
            // Links are deleted with their order. Tables, by contrast, cannot be deleted while any
            // link references them.
            entity.HasOne(link => link.Order)
                .WithMany(order => order.LinkedTables)
                .HasForeignKey(link => link.OrderId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(link => link.Table)
                .WithMany()
                .HasForeignKey(link => link.TableId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<OrderAccountEvent>(entity =>
        {
            // Supports reading an order's account events in chronological order.
            entity.HasIndex(eventRow => new { eventRow.OrderId, eventRow.CreatedAt });
            entity.Property(eventRow => eventRow.EventType).HasMaxLength(30).IsRequired();
            entity.Property(eventRow => eventRow.FromLabel).HasMaxLength(120);
            entity.Property(eventRow => eventRow.ToLabel).HasMaxLength(120);
            entity.Property(eventRow => eventRow.Details).HasMaxLength(500);
        });

        // Phone is indexed for lookup but may repeat across customers.
        modelBuilder.Entity<Customer>()
            .HasIndex(c => c.Phone);

        // Deleting a customer keeps their orders and clears CustomerId.
        modelBuilder.Entity<Order>()
            .HasOne(o => o.Customer)
            .WithMany()
            .HasForeignKey(o => o.CustomerId)
            .OnDelete(DeleteBehavior.SetNull);

        // Declaring the triggers makes EF Core avoid a plain OUTPUT clause in SaveChanges, which
        // SQL Server rejects on tables with triggers. Each of these tables must keep its
        // declaration while the trigger exists.
        modelBuilder.Entity<OrderItem>(tb => tb.ToTable(t => t.HasTrigger("trg_OrderItems_CostSnapshot")));
        modelBuilder.Entity<OrderItemExtra>(tb => tb.ToTable(t => t.HasTrigger("trg_OrderItemExtras_CostSnapshot")));
        modelBuilder.Entity<Product>(tb => tb.ToTable(t => t.HasTrigger("trg_Products_Audit")));
        modelBuilder.Entity<Order>(tb => tb.ToTable(t => t.HasTrigger("trg_Orders_Audit")));
        modelBuilder.Entity<Table>(tb => tb.ToTable(t => t.HasTrigger("TR_Tables_PreventDuplicateNamePerSalon")));
        modelBuilder.Entity<CashDrawerMovement>(tb => tb.ToTable(t => t.HasTrigger("trg_CashDrawer_Audit")));
        modelBuilder.Entity<Payment>(tb => tb.ToTable(t => t.HasTrigger("trg_Payments_Audit")));
    }
}
