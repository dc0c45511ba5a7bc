/*
 * EF Core context for the POS entities that adds a licence step to every save. Each constructor
 * call points LicenseService.DatabaseDates at a reader over the single LicenseState row.
 * SaveChanges and SaveChangesAsync both run BeforeSave first. When BeforeSave reports pending
 * writes, they create or advance that row before the base save, so the row is written in the same
 * save.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure.Licensing;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// The POS database. Every save first passes the licence gate (LicenseGuard) and keeps the
/// database's own copy of the licence dates, which LicenseService reads through DatabaseDates.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
        // This is a static hook, so the most recently built context replaces any earlier reader.
        // The reader captures only the options, not this instance.
        LicenseService.DatabaseDates = () =>
        {
            // A fresh context for each call, disposed when the call returns, so reading the dates
            // never touches this context's tracked changes.
            using var db = new AppDbContext(options);
            // SingleOrDefault throws if more than one row exists; no row yields (null, null).
            var state = db.Set<LicenseDatabaseState>().AsNoTracking().SingleOrDefault();
            // Both values are marked as UTC, whatever kind the provider returned.
            return state is null
                ? (null, null)
                : (DateTime.SpecifyKind(state.FirstRunUtc, DateTimeKind.Utc),
                   DateTime.SpecifyKind(state.LastActivityUtc, DateTimeKind.Utc));
        };
    }

    public DbSet<Restaurant> Restaurants => Set<Restaurant>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Table> Tables => Set<Table>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<OrderItem> OrderItems => Set<OrderItem>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<PaymentAuditEntry> PaymentAuditEntries => Set<PaymentAuditEntry>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<ProductPriceVariant> ProductPriceVariants => Set<ProductPriceVariant>();
    public DbSet<ProductImage> ProductImages => Set<ProductImage>();
    public DbSet<AddOnGroup> AddOnGroups => Set<AddOnGroup>();
    public DbSet<ProductAddOnGroup> ProductAddOnGroups => Set<ProductAddOnGroup>();
    public DbSet<Reservation> Reservations => Set<Reservation>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<DeliveryOrder> DeliveryOrders => Set<DeliveryOrder>();
    public DbSet<DeliveryDriver> DeliveryDrivers => Set<DeliveryDriver>();
    public DbSet<DeliveryZone> DeliveryZones => Set<DeliveryZone>();
    public DbSet<DriverSettlement> DriverSettlements => Set<DriverSettlement>();
    public DbSet<WorkShift> WorkShifts => Set<WorkShift>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<CashBookEntry> CashBookEntries => Set<CashBookEntry>();
    public DbSet<CashClosing> CashClosings => Set<CashClosing>();
    public DbSet<CashRegisterIdentity> CashRegisterIdentities => Set<CashRegisterIdentity>();
    public DbSet<BusinessReceipt> BusinessReceipts => Set<BusinessReceipt>();
    public DbSet<FiscalTransaction> FiscalTransactions => Set<FiscalTransaction>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Order>().HasMany(o => o.Items).WithOne().HasForeignKey(i => i.OrderId);
        modelBuilder.Entity<OrderItem>().Ignore(i => i.AddOnOptionIds);
        modelBuilder.Entity<AddOnGroup>().HasMany(g => g.Options).WithOne().HasForeignKey(o => o.GroupId);
        // Composite key, so a product can link a given group only once.
        modelBuilder.Entity<ProductAddOnGroup>().HasKey(x => new { x.ProductId, x.GroupId });
        // The product id is the key, so there is at most one image per product.
        modelBuilder.Entity<ProductImage>().HasKey(x => x.ProductId);
        modelBuilder.Entity<LicenseDatabaseState>().ToTable("LicenseState");
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // The licence row is loaded only when the save has changes. It is added or updated before
        // the base save, so it is written in the same save.
        if (BeforeSave()) TouchLicenseState(Set<LicenseDatabaseState>().SingleOrDefault());
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        if (BeforeSave()) TouchLicenseState(await Set<LicenseDatabaseState>().SingleOrDefaultAsync(cancellationToken));
        return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>The licence gate; true when the save writes something.</summary>
    private bool BeforeSave()
    {
        // DetectChanges runs first so that Entries() includes edits made to tracked objects
        // without an explicit Update, both for LicenseGuard and for the check below.
        ChangeTracker.DetectChanges();
        LicenseGuard.Check(ChangeTracker.Entries());
        // With nothing pending this returns false and the row is not touched; LicenseGuard.Check
        // has still run.
        return ChangeTracker.Entries().Any(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted);
    }

    /// <summary>
    /// The database's first run is its first save; the last activity only moves forward, so a
    /// clock set back cannot lower it.
    /// </summary>
    private void TouchLicenseState(LicenseDatabaseState? state)
    {
        var now = DateTime.UtcNow;
        // The first save creates the row with Id 1. Later saves move LastActivityUtc only when the
        // clock is past it: with 10:00 stored and 09:30 now, the value stays 10:00.
        if (state is null)
            Set<LicenseDatabaseState>().Add(new LicenseDatabaseState { Id = 1, FirstRunUtc = now, LastActivityUtc = now });
        else if (now > state.LastActivityUtc)
            state.LastActivityUtc = now;
    }
}

/// <summary>The licence dates kept in the database itself: one row.</summary>
internal sealed class LicenseDatabaseState
{
    public int Id { get; set; }
    public DateTime FirstRunUtc { get; set; }
    public DateTime LastActivityUtc { get; set; }
}
