namespace RestaurantPOS.Infrastructure.Licensing;

/// <summary>Clock-free inputs to the state machine. 'Now', First-run and Last-seen are supplied; the evaluator only does the comparisons.</summary>
public record LicenseFacts(
    DateTime NowUtc,
    DateTime? FirstRunUtc,
    DateTime? LastSeenUtc,
    DateTime? DatabaseCreatedUtc,
    DateTime? LastActivityUtc,
    MelsaRix.Licensing.LicenseInfo? License);

public record LicenseEvaluation(LicenseStatus Status, DateTime FirstRunUtc, DateTime? LastSeenUtc);

/// <summary>
/// The licence state machine, kept pure so it is testable without a database,
/// file system or clock.
/// </summary>
public static class LicenseEvaluator
{
    public const int TrialDays = 15;
    public const int GraceDays = 10;

    public static LicenseEvaluation Evaluate(LicenseFacts facts)
    {
        var now = facts.NowUtc;
        var today = DateOnly.FromDateTime(now.ToLocalTime());

        // Trusted clock: if the machine time ever runs backwards, judge by the
        // highest date we have ever seen. Rolling the date back must not resurrect
        // an expired subscription; a rollback of more than a day is reported as a
        // clock problem, and the floor only ratchets forward, so normal operation
        // is unaffected.
        var trusted = facts.LastSeenUtc;
        // Each later activity timestamp only raises the trusted floor, never lowers it.
        foreach (var activity in new[] { facts.LastActivityUtc })
        {
            if (activity is { } a && (trusted is null || a > trusted))
            {
                trusted = a;
            }
        }

        // With no recorded first run the database's copy counts, so removing the local state does
        // not restart the trial; with neither, the trial starts now and a fresh install gets all
        // 15 days.
        var firstRun = facts.FirstRunUtc ?? facts.DatabaseCreatedUtc ?? now;
        // One day of slack allows small corrections; e.g. last seen 10:00 on day 5 and now 09:00
        // on day 4 is still fine, but anything earlier is a clock problem.
        if (trusted is not null && now < trusted.Value.AddDays(-1))
        {
            return new LicenseEvaluation(new LicenseStatus(LicenseState.ClockProblem, 0, null, null), firstRun, trusted);
        }
        // The floor only moves forward, so a slightly behind clock never lowers the stored
        // last-seen time.
        var newLastSeen = trusted is null || now > trusted.Value ? now : trusted;

        var license = facts.License;
        if (license is not null)
        {
            // Days are compared in local calendar dates, so the licence is Active through its
            // whole final day (0 days left).
            var licenceDays = license.ValidUntil.DayNumber - today.DayNumber;
            if (licenceDays >= 0)
            {
                return new LicenseEvaluation(new LicenseStatus(LicenseState.Active, licenceDays, license.ValidUntil, license.LicensedTo), firstRun, newLastSeen);
            }
            if (licenceDays >= -GraceDays)
            {
                // Grace days left count down from 10; e.g. 3 days past ValidUntil gives 10 + (-3)
                // = 7.
                return new LicenseEvaluation(new LicenseStatus(LicenseState.Grace, GraceDays + licenceDays, license.ValidUntil, license.LicensedTo), firstRun, newLastSeen);
            }
        }

        // A licence past its grace period falls through to the trial check, which a first run
        // older than 15 days fails.
        var trialDaysUsed = today.DayNumber - DateOnly.FromDateTime(firstRun.ToLocalTime()).DayNumber;
        var trialDaysLeft = TrialDays - trialDaysUsed;
        // On day 15 after first run trialDaysLeft is 0, so the trial has ended.
        if (trialDaysLeft > 0)
        {
            return new LicenseEvaluation(new LicenseStatus(LicenseState.Trial, trialDaysLeft, today.AddDays(trialDaysLeft), null), firstRun, newLastSeen);
        }

        return new LicenseEvaluation(new LicenseStatus(LicenseState.Expired, 0, facts.License?.ValidUntil, facts.License?.LicensedTo), firstRun, newLastSeen);
    }
}
