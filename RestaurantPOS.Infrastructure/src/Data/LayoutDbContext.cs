/*
 * Entity Framework Core context for the table layout data: table visuals and layout items. Options
 * passed to the second constructor are used as given. Otherwise OnConfiguring builds its own SQL
 * Server connection, and the model keeps each TableVisual's TableId unique.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
namespace RestaurantPOS.Infrastructure.Data;

public class LayoutDbContext : DbContext
{
    public DbSet<TableVisual> TableVisuals { get; set; }
    public DbSet<LayoutItem> LayoutItems { get; set; }

    public LayoutDbContext() { }

    public LayoutDbContext(DbContextOptions<LayoutDbContext> options) : base(options) { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // This block is skipped when a provider is already set, so the environment variable, the
        // built-in default and the retry settings apply only when no options were configured.
        if (!optionsBuilder.IsConfigured)
        {
            // Cadena de conexión: apuntando a Trusted_Connection para el usuario actual
            var connectionString = Environment.GetEnvironmentVariable("RESTAURANTPOS_LAYOUT_CONN") ??
                "Server=.\\SQLEXPRESS;Database=RestaurantPOS_Layout;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true";
            
            optionsBuilder.UseSqlServer(connectionString, sqlOptions =>
            {
                sqlOptions.UseCompatibilityLevel(120);
                // Transient SQL errors are retried up to five times, with delays capped at 30
                // seconds.
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount: 5,
                    maxRetryDelay: TimeSpan.FromSeconds(30),
                    errorNumbersToAdd: null);
            });
        }
    }    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // At most one visual row per table id; saving a second TableVisual with the same TableId
        // fails.
        modelBuilder.Entity<TableVisual>()
            .HasIndex(v => v.TableId)
            .IsUnique();
    }
}
