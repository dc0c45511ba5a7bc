namespace RestaurantPOS.Infrastructure;

/// <summary>What happened when the safety copy was checked at start-up.</summary>
public enum AutoBackupOutcome
{
    NotDue,
    Done,
    Failed
}
