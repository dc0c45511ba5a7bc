/*
 * Exercises the fiscal layer at three levels: the recovery policy that picks an action from
 * provider capabilities, the retry schedule that spaces out attempts per payment, and an
 * end-to-end sale through a cloud TSE and a USB TSE. Both backend tests run the shared
 * SignThenRecoverAsync scenario, passing a provider factory and two callbacks that take the TSE
 * away and bring it back. Afterwards each checks the stored fiscal rows for its provider. The
 * scenario builds a fresh coordinator, store and workflow on every call, so no tracked state
 * carries over between the outage and the recovery.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using RestaurantPOS.Infrastructure.Tse;
using RestaurantPOS.Stubs;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class FiscalTests
{
    /// <summary>
    /// The same idempotent flag fills all three trailing positions, so a single bool switches every
    /// retry capability on or off together.
    /// </summary>
    private static FiscalProviderCapabilities Capabilities(bool lookup, bool idempotent, string name = "Fiskaly") =>
        new(name, true, lookup, idempotent, idempotent, idempotent);

    [Fact]
    public void RecoveryPrefersAProviderQueryThenAnIdempotentRetryElseAPerson()
    {
        // Lookup outranks retry: with lookup and idempotency both on, the policy still asks the
        // provider first. Without lookup, idempotency selects the matching retry for finish,
        // cancel or start, and without either a person has to step in.
        Assert.Equal(FiscalRecoveryAction.QueryProvider, FiscalRecoveryPolicy.GetFinishRecoveryAction(Capabilities(true, true)));
        Assert.Equal(FiscalRecoveryAction.RetryFinish, FiscalRecoveryPolicy.GetFinishRecoveryAction(Capabilities(false, true)));
        Assert.Equal(FiscalRecoveryAction.RetryCancel, FiscalRecoveryPolicy.GetCancelRecoveryAction(Capabilities(false, true)));
        Assert.Equal(FiscalRecoveryAction.RetryStart, FiscalRecoveryPolicy.GetStartRecoveryAction(Capabilities(false, true)));
        Assert.Equal(FiscalRecoveryAction.ManualIntervention, FiscalRecoveryPolicy.GetFinishRecoveryAction(Capabilities(false, false)));
        // A test or no-op provider is never trusted for recovery.
        Assert.Throws<InvalidOperationException>(() => FiscalRecoveryPolicy.GetStartRecoveryAction(Capabilities(true, true, " noop ")));
    }

    /// <summary>
    /// Time stands still until the test moves Now by hand, which makes the schedule's due checks
    /// deterministic.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void RetriesBackOffFromTenSecondsToTwoMinutesAndSuccessForgetsThem()
    {
        var clock = new Clock();
        var schedule = new FiscalRetrySchedule(clock);
        var payment = Guid.NewGuid();
        // A payment with no recorded failure is due at once.
        Assert.True(schedule.IsDue(payment));

        var waits = new List<int>();
        // After each of six failures the clock is stepped one second at a time until the payment
        // is due again, and the number of steps is recorded as the wait.
        for (var i = 0; i < 6; i++)
        {
            schedule.Failed(payment);
            var waited = 0;
            while (!schedule.IsDue(payment)) { clock.Now = clock.Now.AddSeconds(1); waited++; }
            waits.Add(waited);
        }

        // The wait doubles from 10 to 80 seconds; the next doubling would give 160, but it is held
        // at 120 from then on.
        Assert.Equal([10, 20, 40, 80, 120, 120], waits);
        // Success clears the failure count, so the next failure waits 10 seconds again rather than
        // 120.
        schedule.Succeeded(payment);
        schedule.Failed(payment);
        Assert.False(schedule.IsDue(payment));
        clock.Now = clock.Now.AddSeconds(10);
        Assert.True(schedule.IsDue(payment));
    }

    /// <summary>
    /// A take-away sale through the fiscal workflow is signed; a second one paid while the TSE is
    /// away stays open, and the recovery workflow finishes it once the TSE is back.
    /// </summary>
    private static async Task SignThenRecoverAsync(PosDb pos, Func<IFiscalTransactionService> provider, Func<Task> goAway, Func<Task> comeBack)
    {
        // The service is cast to IFiscalProviderIdentity, so any provider the factory returns must
        // implement it. The store is passed in both of its roles.
        FiscalTransactionCoordinator Coordinator()
        {
            var store = new FiscalTransactionStore(pos.Scope());
            var service = provider();
            return new FiscalTransactionCoordinator(service, (IFiscalProviderIdentity)service, store, store);
        }
        FiscalPosWorkflow Workflow() => new(pos.Orders, pos.Payments, Coordinator());
        // Each new order is a take-away order with one unit of product 6.
        async Task<Order> NewOrderAsync() => await Workflow().CreateOrderWithFirstItemAsync(
            new Order { RestaurantId = pos.RestaurantId, Type = OrderType.TakeAway },
            new OrderItem { ProductId = (await pos.ProductAsync(6)).Id, Quantity = 1 });

        // Pays 10.00 in cash. Both the signature and the TSE serial must come back filled.
        var signed = await Workflow().ProcessPaymentAsync((await NewOrderAsync()).Id, PaymentMethod.Cash, 10.00m);
        Assert.True(signed.IsFiscalizationComplete, signed.FiscalizationError?.Message);
        Assert.False(string.IsNullOrEmpty(signed.FiscalTransaction!.SignatureValue));
        Assert.False(string.IsNullOrEmpty(signed.FiscalTransaction.TseSerialNumber));

        // The order is created before the outage, so only the payment runs while the TSE is away.
        var order = await NewOrderAsync();
        await goAway();
        var unsigned = await Workflow().ProcessPaymentAsync(order.Id, PaymentMethod.Card);
        Assert.True(unsigned.RequiresFiscalRecovery);
        // The payment still completes and marks the order Paid. Only the fiscal transaction is
        // left open for recovery.
        Assert.Equal(OrderStatus.Paid, (await pos.Orders.GetByIdAsync(order.Id))!.Status);

        var store = new FiscalTransactionStore(pos.Scope());
        var identity = (IFiscalProviderIdentity)provider();
        // Recovery by an idempotent finish, as the provider repeats a finish without a second receipt.
        var capabilities = new FiscalProviderCapabilities(identity.ProviderName, true, false, true, true, true);
        var recovery = new FiscalRecoveryWorkflow(
            new FiscalRecoveryAssessmentService(store, pos.Orders, pos.Payments),
            new FiscalRecoveryExecutor(store, Coordinator(), new NoLookup(), pos.Payments));
        var open = Assert.Single(await recovery.PreviewOpenTransactionsAsync(pos.RestaurantId, capabilities));
        Assert.Equal((order.Id, FiscalRecoveryAction.RetryFinish), (open.FiscalTransaction.OrderId, open.RecommendedAction));
        // While the TSE is still away, executing the recovery fails.
        await Assert.ThrowsAnyAsync<Exception>(() => recovery.ExecuteAsync(open, capabilities));

        await comeBack();
        // The same preview entry is executed again once the TSE is back.
        var done = await recovery.ExecuteAsync(open, capabilities);
        Assert.True(done.IsResolved, done.Message);
        Assert.Equal(FiscalTransactionStatus.Finished, done.FiscalTransaction.Status);
        // The recovered sale is signed by the same TSE, but under a new signature counter.
        Assert.Equal(signed.FiscalTransaction.TseSerialNumber, done.FiscalTransaction.TseSerialNumber);
        Assert.NotEqual(signed.FiscalTransaction.SignatureCounter, done.FiscalTransaction.SignatureCounter);
        Assert.Empty(await recovery.PreviewOpenTransactionsAsync(pos.RestaurantId, capabilities));

        // The closing counts both orders as signed.
        var register = await pos.Registers.EnsureAsync(pos.RestaurantId);
        // The closing window runs from an hour ago to now, which covers both payments.
        var closing = await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow);
        Assert.Equal(2, (await pos.CashClosings.GetReportAsync(closing.Id)).SignedOrderCount);
    }

    /// <summary>The executor needs a lookup service; recovery by retry never asks it.</summary>
    private sealed class NoLookup : IFiscalTransactionLookupService
    {
        /// <summary>
        /// Fails loudly if recovery ever reaches for a lookup.
        /// </summary>
        public Task<FiscalTransactionLookupResult> LookupAsync(string transactionReference, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("Lookup is not used when recovering by retry.");
    }

    [Fact]
    public async Task TheCloudTseSignsAPaymentAndRecoveryFinishesOnePaidDuringAnOutage()
    {
        await using var cloud = new SigningServiceStandIn("key-1", "secret-1", "tss-1", "client-1", "REG-0001");
        await cloud.StartAsync();
        using var pos = await PosDb.CreateAsync();
        using var http = new HttpClient();
        // One service (and HttpClient) for the whole till, as its token is cached per instance.
        var service = new FiskalyFiscalTransactionService(http, new FiskalyFiscalOptions
        {
            BaseUrl = cloud.BaseUrl, ApiKey = "key-1", ApiSecret = "secret-1", TssId = "tss-1", ClientId = "client-1",
        });

        await SignThenRecoverAsync(pos, () => service, cloud.StopAsync, cloud.StartAsync);

        // Sorting by creation time makes index 0 the first sale and index 1 the recovered one.
        var fiscal = await pos.Db.FiscalTransactions.AsNoTracking().OrderBy(f => f.CreatedAtUtc).ToListAsync();
        Assert.All(fiscal, f => Assert.Equal((FiskalyFiscalTransactionService.Provider, cloud.TseSerialNumber, "REG-0001"),
            (f.Provider, f.TseSerialNumber, f.RecordingSystemSerialNumber)));
        // A lost answer is recovered by asking the service about the operation.
        var started = await service.LookupStartedByOperationIdAsync(fiscal[0].OperationId!.Value);
        Assert.Equal(fiscal[0].TransactionReference, started!.TransactionReference);
        Assert.Equal(FiscalProviderTransactionStatus.Finished, (await service.LookupAsync(fiscal[1].TransactionReference!)).Status);
        // An operation id the service never saw gives null rather than an error.
        Assert.Null(await service.LookupStartedByOperationIdAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task TheUsbTseSignsAPaymentAndRecoveryFinishesOnePaidWhileTheStickWasOut()
    {
        // The temp folder holds both the fake drive folder and the TSE settings file that the
        // environment variable points to. The finally block removes both.
        var folder = Directory.CreateTempSubdirectory("usb-tse-").FullName;
        var drive = Path.Combine(folder, "stick");
        Directory.CreateDirectory(drive);
        Environment.SetEnvironmentVariable("RESTAURANTPOS_TSE_FILE", Path.Combine(folder, "tse.json"));
        try
        {
            using var stick = new UsbTseDriverStandIn("Swissbit");
            var service = new UsbTseFiscalTransactionService([stick]);
            // Before any settings are saved, the status is NotSetUp.
            Assert.Equal(TseHealth.NotSetUp, TseStatus.Check("DE", service.HasDriver));
            TseSetup.Save(new TseSettings { Mode = TseMode.UsbStick, Vendor = "Epson", DrivePath = drive, ClientId = "REG-0001" });
            Assert.Equal(TseHealth.DriverMissing, TseStatus.Check("DE", service.HasDriver));
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.CancelAsync("x", DateTime.UtcNow));
            TseSetup.Save(new TseSettings { Mode = TseMode.UsbStick, Vendor = "Swissbit", DrivePath = drive, ClientId = "REG-0001" });
            // With matching settings, a "DE" check is Ready while an "IQ" check reports that no
            // TSE is needed.
            Assert.Equal((TseHealth.Ready, TseHealth.NotNeeded), (TseStatus.Check("DE", service.HasDriver), TseStatus.Check("IQ", service.HasDriver)));
            using var pos = await PosDb.CreateAsync();

            // Each factory call creates a new service over the same stick. Renaming the drive
            // folder simulates pulling the stick out, which the status reports as StickMissing,
            // and renaming it back plugs it in again.
            await SignThenRecoverAsync(pos, () => new UsbTseFiscalTransactionService([stick]),
                () => { Directory.Move(drive, drive + "-out"); Assert.Equal(TseHealth.StickMissing, TseStatus.Check("DE", service.HasDriver)); return Task.CompletedTask; },
                () => { Directory.Move(drive + "-out", drive); return Task.CompletedTask; });

            Assert.All(await pos.Db.FiscalTransactions.AsNoTracking().ToListAsync(), f =>
                Assert.Equal((UsbTseFiscalTransactionService.Provider, "REG-0001"), (f.Provider, f.RecordingSystemSerialNumber)));
        }
        finally
        {
            // Clears the settings override so that later tests do not read a deleted file.
            Environment.SetEnvironmentVariable("RESTAURANTPOS_TSE_FILE", null);
            Directory.Delete(folder, true);
        }
    }
}
