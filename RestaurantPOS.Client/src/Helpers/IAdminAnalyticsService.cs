/*
 * Gets admin analytics and menu engineering rows for a date range.
 */
namespace RestaurantPOS.Client.Helpers;

public interface IAdminAnalyticsService
{
    Task<AdminAnalyticsResult> GetAsync(DateTime from, DateTime to);
    Task<List<MenuEngineeringRow>> GetMenuEngineeringAsync(DateTime from, DateTime to);
}
