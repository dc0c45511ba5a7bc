/*
 * Keeps an in-memory backoff per Guid key. Failed records an attempt count and the time the key
 * becomes due again, IsDue reports whether that time has passed, and Succeeded clears the entry so
 * the next failure starts again at one attempt.
 */
namespace RestaurantPOS.Application;

/// <summary>
/// Tracks per-transaction retry cadence and backoff for fiscal queue processing.
/// </summary>
public sealed class FiscalRetrySchedule
{
    private readonly TimeProvider clock;
    private readonly Dictionary<Guid, (int, DateTimeOffset)> failures;

    public FiscalRetrySchedule(TimeProvider? clock = null)
    {
        this.clock = clock ?? TimeProvider.System;
        failures = new Dictionary<Guid, (int, DateTimeOffset)>();
    }

    public bool IsDue(Guid paymentId)
    {
        return !failures.TryGetValue(paymentId, out var value)
            ||
            clock.GetUtcNow() >= value.Item2;
    }

    public void Failed(Guid paymentId)
    {
        var attempts =
            failures.TryGetValue(
                paymentId,
                out var existing
            )
            ? Math.Min(existing.Item1 + 1, 5)
            : 1;

        // Delay is 5 × 2^attempts seconds, capped at 120: attempts 1 to 4 wait 10, 20, 40 and 80
        // seconds, and attempt 5 (160) is cut to 120; the count never exceeds 5.
        failures[paymentId] =
        (
            attempts,
            clock.GetUtcNow().AddSeconds(
                Math.Min(120, 5 * (1 << attempts))
            )
        );
    }

    public void Succeeded(Guid paymentId)
    {
        failures.Remove(paymentId);
    }
}
