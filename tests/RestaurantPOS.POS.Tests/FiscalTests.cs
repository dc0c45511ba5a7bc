using RestaurantPOS.Application;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class FiscalTests
{
    private static FiscalProviderCapabilities Capabilities(bool lookup, bool idempotent, string name = "Fiskaly") =>
        new(name, true, lookup, idempotent, idempotent, idempotent);

    [Fact]
    public void RecoveryPrefersAProviderQueryThenAnIdempotentRetryElseAPerson()
    {
        Assert.Equal(FiscalRecoveryAction.QueryProvider, FiscalRecoveryPolicy.GetFinishRecoveryAction(Capabilities(true, true)));
        Assert.Equal(FiscalRecoveryAction.RetryFinish, FiscalRecoveryPolicy.GetFinishRecoveryAction(Capabilities(false, true)));
        Assert.Equal(FiscalRecoveryAction.RetryCancel, FiscalRecoveryPolicy.GetCancelRecoveryAction(Capabilities(false, true)));
        Assert.Equal(FiscalRecoveryAction.RetryStart, FiscalRecoveryPolicy.GetStartRecoveryAction(Capabilities(false, true)));
        Assert.Equal(FiscalRecoveryAction.ManualIntervention, FiscalRecoveryPolicy.GetFinishRecoveryAction(Capabilities(false, false)));
        // A test or no-op provider is never trusted for recovery.
        Assert.Throws<InvalidOperationException>(() => FiscalRecoveryPolicy.GetStartRecoveryAction(Capabilities(true, true, " noop ")));
    }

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
        Assert.True(schedule.IsDue(payment));

        var waits = new List<int>();
        for (var i = 0; i < 6; i++)
        {
            schedule.Failed(payment);
            var waited = 0;
            while (!schedule.IsDue(payment)) { clock.Now = clock.Now.AddSeconds(1); waited++; }
            waits.Add(waited);
        }

        Assert.Equal([10, 20, 40, 80, 120, 120], waits);
        schedule.Succeeded(payment);
        schedule.Failed(payment);
        Assert.False(schedule.IsDue(payment));
        clock.Now = clock.Now.AddSeconds(10);
        Assert.True(schedule.IsDue(payment));
    }
}
