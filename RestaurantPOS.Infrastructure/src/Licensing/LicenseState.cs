/*
 * Licence states, covering trial, active, grace, expired and a clock problem.
 */
namespace RestaurantPOS.Infrastructure.Licensing;

public enum LicenseState
{
    Trial,
    Active,
    Grace,
    Expired,
    ClockProblem
}
