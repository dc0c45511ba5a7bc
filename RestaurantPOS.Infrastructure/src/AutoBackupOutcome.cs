/*
 * Names the three results of an automatic backup attempt: not yet due, completed, or failed.
 */
namespace RestaurantPOS.Infrastructure;

public enum AutoBackupOutcome
{
    NotDue = 0,
    Done = 1,
    Failed = 2,
}
