/*
 * Covers first-run setup, backup and restore, licence trial enforcement, the fiscalized payment
 * workflow and the SMTP password store. Each database test gets its own in-memory POS database
 * from PosDb. The licence tests write the state file in the fixture's temporary licence folder and
 * switch enforcement on, which is process-wide state. They therefore undo it in finally through
 * ResetLicence, so that later tests run inside the trial again.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using RestaurantPOS.Infrastructure.Licensing;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class SetupTests
{
    [Fact]
    public async Task FirstRunSetupCreatesTheRestaurantTheAdminAndTheStarterMenuOnce()
    {
        using var pos = await PosDb.CreateAsync(setUp: false);
        var setup = new FirstRunSetupService(pos.Db);
        Assert.True(await setup.IsSetupRequiredAsync());
        // The short password is refused, and the next call still sets the restaurant up, so the
        // refused call left nothing behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.InitializeAsync("Zum Hirschen", "anna", "short", "Anna"));

        // Given padded names and a lower-case "iq", the assertions show trimmed names, the
        // username "anna", country IQ with currency IQD, and 80 mm thermal receipts.
        await setup.InitializeAsync(" Zum Hirschen ", " Anna ", "long-enough", "Anna Admin", "iq");

        Assert.False(await setup.IsSetupRequiredAsync());
        var restaurant = await pos.Db.Restaurants.AsNoTracking().SingleAsync();
        Assert.Equal(("Zum Hirschen", "IQ", "IQD", ReceiptPaperSize.Thermal80mm), (restaurant.Name, restaurant.CountryCode, restaurant.CurrencyCode, restaurant.ReceiptPaperSize));
        var admin = await pos.Db.Users.AsNoTracking().SingleAsync();
        Assert.Equal(("anna", UserRole.Admin, restaurant.Id), (admin.Username, admin.Role, admin.RestaurantId));
        Assert.True(UserPasswordHasher.VerifyPassword("long-enough", admin.PasswordHash));
        var categories = await pos.Db.ProductCategories.AsNoTracking().ToListAsync();
        // The starter menu has 5 categories and 25 products, and Drinks is kept off the kitchen.
        Assert.Equal(5, categories.Count);
        Assert.True(categories.Single(c => c.Name == "Drinks").ExcludeFromKitchen);
        var products = await pos.Db.Products.AsNoTracking().ToListAsync();
        Assert.Equal(25, products.Count);
        Assert.All(products, p => Assert.Equal(0m, p.TaxRate));                 // no VAT in Iraq
        // Once a restaurant exists, a second setup is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.InitializeAsync("Again", "bob", "long-enough", "Bob"));
    }

    [Fact]
    public async Task ABackupPassesItsIntegrityCheckAndRestoresTheData()
    {
        using var pos = await PosDb.CreateAsync();
        var file = Path.Combine(Directory.CreateTempSubdirectory("pos-backup-").FullName, "backup.db");
        try
        {
            // The backup is taken before the order exists, so after the restore the order count is
            // back to 0 while the 25 starter products remain.
            await pos.Backups.CreateBackupAsync(file);
            await pos.OrderAsync(OrderType.TakeAway, 6);
            Assert.Equal(1, await pos.Db.Orders.CountAsync());

            await pos.Backups.RestoreBackupAsync(file);
            Assert.Equal(0, await pos.Scope().Orders.CountAsync());
            Assert.Equal(25, await pos.Scope().Products.CountAsync());

            // A file that is not a database fails the restore with InvalidOperationException.
            await File.WriteAllTextAsync(file, "not a database");
            await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Backups.RestoreBackupAsync(file));
        }
        finally
        {
            // Deleting the whole temporary folder removes the backup file with it.
            Directory.Delete(Path.GetDirectoryName(file)!, true);
        }
    }

    /// <summary>
    /// The fixture points the licence service at its temporary folder through an environment
    /// variable, so this file stands for the machine's licence state.
    /// </summary>
    private static readonly string StateFile = Path.Combine(PosDb.LicenseFolder, "license-state.json");

    [Fact]
    public async Task AnExpiredLicenceRefusesNewSalesButLetsEditsThrough()
    {
        using var pos = await PosDb.CreateAsync();
        // This order is created while the trial is still running, before the state is backdated.
        var open = await pos.OrderAsync(OrderType.TakeAway, 6);
        try
        {
            // A first run 20 days ago puts the trial past its end; Refresh reloads the file, and
            // Enforced makes the services act on the result.
            File.WriteAllText(StateFile, JsonSerializer.Serialize(new { FirstRunUtc = DateTime.UtcNow.AddDays(-20), LastSeenUtc = DateTime.UtcNow }));
            LicenseService.Refresh();
            LicenseService.Enforced = true;
            Assert.Equal(LicenseState.Expired, LicenseService.GetStatus().State);

            // New orders and new items are refused, but a discount and a payment on the existing
            // order still go through and leave it Paid.
            await Assert.ThrowsAsync<LicenseExpiredException>(() => pos.OrderAsync(OrderType.TakeAway, 6));
            var cola = await pos.ProductAsync(11);
            await Assert.ThrowsAsync<LicenseExpiredException>(() =>
                pos.Orders.AddItemToOrderAsync(open.Id, new OrderItem { ProductId = cola.Id, Quantity = 1 }));
            await pos.Orders.ApplyDiscountAsync(open.Id, 5m);
            await pos.Payments.ProcessPaymentAsync(open.Id, PaymentMethod.Card);
            Assert.Equal(OrderStatus.Paid, (await pos.Orders.GetByIdAsync(open.Id))!.Status);
        }
        finally
        {
            ResetLicence();
        }
    }

    [Fact]
    public async Task RemovingTheLocalLicenceStateDoesNotRestartTheTrial()
    {
        using var pos = await PosDb.CreateAsync();
        try
        {
            // The database keeps its own first-run date, written by its first save.
            var first = await pos.Db.Database.SqlQueryRaw<DateTime>("SELECT FirstRunUtc AS Value FROM LicenseState").SingleAsync();
            // The database's first-run date was written when the fixture first saved, so it lies
            // within the last few minutes.
            Assert.True(DateTime.UtcNow - first < TimeSpan.FromMinutes(5));
            // Only the database copy is backdated and the file is deleted; the status still comes
            // out Expired, so removing the file does not give a fresh trial.
            await pos.Db.Database.ExecuteSqlRawAsync("UPDATE LicenseState SET FirstRunUtc = {0}", DateTime.UtcNow.AddDays(-20));
            File.Delete(StateFile);
            LicenseService.Refresh();

            Assert.Equal(LicenseState.Expired, LicenseService.GetStatus().State);
        }
        finally
        {
            ResetLicence();
        }
    }

    private static void ResetLicence()
    {
        // Turns enforcement off, removes the file and reloads, so that every later test starts
        // inside the trial again.
        LicenseService.Enforced = false;
        File.Delete(StateFile);
        LicenseService.Refresh();
    }

    [Fact]
    public async Task APaymentIsFiscalizedThroughTheNoOpProviderAsNotFiscalized()
    {
        using var pos = await PosDb.CreateAsync();
        var order = await pos.OrderAsync(OrderType.TakeAway, 6);
        var workflow = new FiscalizedPaymentWorkflow(pos.Payments, pos.Orders, new NoOpFiscalizationService());

        // Dish 6 costs 9.50, so 10.00 in cash leaves 0.50 change; the no-op provider reports the
        // payment as not fiscalized under the name "NO-OP".
        var result = await workflow.ProcessAsync(order.Id, PaymentMethod.Cash, 10.00m);

        Assert.Equal((9.50m, 0.50m), (result.Payment.Amount, result.Payment.ChangeAmount!.Value));
        Assert.Equal((false, "NO-OP"), (result.Fiscalization.IsFiscalized, result.Fiscalization.Provider));
        // An order id that does not exist makes the workflow throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.ProcessAsync(Guid.NewGuid(), PaymentMethod.Card));
    }

    [Fact]
    public async Task APaymentCancelledWhileItIsTakenIsStillFiscalized()
    {
        using var pos = await PosDb.CreateAsync();
        var order = await pos.OrderAsync(OrderType.TakeAway, 6);
        using var cancel = new CancellationTokenSource();
        var db = pos.Scope();
        // The token is cancelled as soon as the payment's context has saved, so cancellation
        // arrives after the payment is stored, and a fiscalization result is still returned.
        db.SavedChanges += (_, _) => cancel.Cancel();
        var workflow = new FiscalizedPaymentWorkflow(new PaymentService(db, pos.Auth), pos.Orders, new NoOpFiscalizationService());

        var result = await workflow.ProcessAsync(order.Id, PaymentMethod.Cash, 10.00m, cancel.Token);

        Assert.Equal((9.50m, "NO-OP"), (result.Payment.Amount, result.Fiscalization.Provider));
    }

    [Fact]
    public async Task TheSmtpPasswordIsKeptOutOfTheRestaurantAndOnlyForItsUser()
    {
        var store = new SmtpCredentialStore();
        var restaurant = Guid.NewGuid();
        // There is no password before the first save, and the second save replaces the first; a
        // value containing ';' and '@' comes back unchanged.
        Assert.Null(await store.GetPasswordAsync(restaurant));
        await store.SavePasswordAsync(restaurant, "old");
        await store.SavePasswordAsync(restaurant, "p@ss;word");
        Assert.Equal("p@ss;word", await store.GetPasswordAsync(restaurant));
        // Outside Windows, the file named after the restaurant Guid in "N" form under local
        // application data must be readable and writable by its owner only.
        if (!OperatingSystem.IsWindows())
        {
            var file = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RestaurantPOS", "smtp"), restaurant.ToString("N")).Single();
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        }

        await store.DeletePasswordAsync(restaurant);
        Assert.Null(await store.GetPasswordAsync(restaurant));
    }
}
