/*
 * Lists the five states a license can be in, from trial and active through grace, expired and
 * clock problem.
 */
namespace RestaurantPOS.Infrastructure.Licensing;

public enum LicenseState
{
    Trial = 0,
    Active = 1,
    Grace = 2,
    Expired = 3,
    ClockProblem = 4,
}
