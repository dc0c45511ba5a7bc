/*
 * Builds an AppDbContext for EF Core design-time tools, pointing SQLite at the path in
 * RESTAURANTPOS_DB_PATH or, when that variable is unset or blank, at restaurantpos.db in the
 * working directory.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace RestaurantPOS.Infrastructure;

public class AppDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args)
    {
        var configured = Environment.GetEnvironmentVariable("RESTAURANTPOS_DB_PATH");
        var connectionString = string.IsNullOrWhiteSpace(configured)
            ? "Data Source=restaurantpos.db"
            : "Data Source=" + configured;

        var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
        optionsBuilder.UseSqlite(connectionString);

        return new AppDbContext(optionsBuilder.Options);
    }
}
