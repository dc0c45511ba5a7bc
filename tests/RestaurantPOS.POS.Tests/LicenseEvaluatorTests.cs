using RestaurantPOS.Infrastructure.Licensing;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class LicenseEvaluatorTests
{
    private static readonly DateTime Start = new(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TrialRunsFifteenDaysThenExpiresAndStopsWrites()
    {
        // The evaluation time is Start plus 3 days and the third value is a day earlier. Fifteen
        // trial days minus three leaves 12.
        var day3 = LicenseEvaluator.Evaluate(new LicenseFacts(Start.AddDays(3), Start, Start.AddDays(2), null, null, null));
        Assert.Equal(LicenseState.Trial, day3.Status.State);
        Assert.Equal(12, day3.Status.DaysLeft);
        Assert.True(day3.Status.CanWrite);

        // On day 15 nothing is left, so the trial has expired and writes are blocked.
        var day15 = LicenseEvaluator.Evaluate(new LicenseFacts(Start.AddDays(15), Start, Start.AddDays(14), null, null, null));
        Assert.Equal(LicenseState.Expired, day15.Status.State);
        Assert.False(day15.Status.CanWrite);
    }

    [Fact]
    public void ClockSetBackMoreThanADayIsAClockProblem()
    {
        // The evaluation time, day 2, lies three days behind the third value, day 5, so the
        // evaluator reports ClockProblem instead of Trial.
        var result = LicenseEvaluator.Evaluate(new LicenseFacts(Start.AddDays(2), Start, Start.AddDays(5), null, null, null));
        Assert.Equal(LicenseState.ClockProblem, result.Status.State);
        Assert.False(result.Status.CanWrite);
    }
}

public class LicenseServerTests
{
    [Fact]
    public async Task TheStartsBackgroundLooksInstallNoKeyAndOfferNoUpdateFromAServerThatPublishesNone()
    {
        await using var server = new RestaurantPOS.Stubs.PosLicenseServerStandIn();
        await server.StartAsync();
        Environment.SetEnvironmentVariable("RESTAURANTPOS_LICENSE_URL", server.BaseUrl);
        Environment.SetEnvironmentVariable("RESTAURANTPOS_UPDATE_URL", server.BaseUrl);
        var before = Directory.GetFiles(PosDb.LicenseFolder);

        Assert.Equal(LicenseSyncResult.NoKeyYet, await LicenseSync.FetchAsync());
        Assert.Equal(UpdateCheckResult.Unreachable, await UpdateService.CheckAsync());

        // Requests are recorded in order: first the key for this machine, then the latest-version
        // file.
        Assert.Equal($"/keys/{LicenseService.MachineCode}.txt", server.Requests[0]);
        Assert.Equal("/latest.txt", server.Requests[1]);
        // With no key published, the license folder keeps exactly the files it had before.
        Assert.Equal(before, Directory.GetFiles(PosDb.LicenseFolder));
        Assert.Null(UpdateService.Available);
    }
}
