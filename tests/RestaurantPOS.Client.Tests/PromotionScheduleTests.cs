/*
 * Checks PromotionSchedule.IsAvailable against each of a promotion's limits on its own: the date
 * range, the weekday list and the daily time window.
 */
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Services;
using Xunit;

namespace RestaurantPOS.Client.Tests;

public class PromotionScheduleTests
{
    [Fact]
    public void DateRangeIsInclusiveWholeDays()
    {
        // The times on ValidFrom and ValidTo are ignored: May 4 at 8:00 is in though before 18:00,
        // and May 10 at 23:00 is in though after 9:00.
        var promotion = new Promotion { ValidFrom = new DateTime(2026, 5, 4, 18, 0, 0), ValidTo = new DateTime(2026, 5, 10, 9, 0, 0) };

        Assert.True(PromotionSchedule.IsAvailable(promotion, new DateTime(2026, 5, 4, 8, 0, 0)));
        Assert.True(PromotionSchedule.IsAvailable(promotion, new DateTime(2026, 5, 10, 23, 0, 0)));
        Assert.False(PromotionSchedule.IsAvailable(promotion, new DateTime(2026, 5, 3, 23, 59, 0)));
        Assert.False(PromotionSchedule.IsAvailable(promotion, new DateTime(2026, 5, 11, 0, 0, 0)));
    }

    [Fact]
    public void WeekdaysAreReadInSpanishOrEnglish()
    {
        // 2026-05-04 is a Monday.
        var spanish = new Promotion { ValidDays = "lunes, Miércoles" };
        // Days may be separated by comma or semicolon and written in any case, either as full
        // Spanish names with accents or as English abbreviations; May 9 is a Saturday and May 10 a
        // Sunday.
        var english = new Promotion { ValidDays = "fri;SAT" };

        Assert.True(PromotionSchedule.IsAvailable(spanish, new DateTime(2026, 5, 4, 12, 0, 0)));
        Assert.True(PromotionSchedule.IsAvailable(spanish, new DateTime(2026, 5, 6, 12, 0, 0)));
        Assert.False(PromotionSchedule.IsAvailable(spanish, new DateTime(2026, 5, 5, 12, 0, 0)));
        Assert.True(PromotionSchedule.IsAvailable(english, new DateTime(2026, 5, 9, 12, 0, 0)));
        Assert.False(PromotionSchedule.IsAvailable(english, new DateTime(2026, 5, 10, 12, 0, 0)));
    }

    [Fact]
    public void TimeWindowMayCrossMidnight()
    {
        var happyHour = new Promotion { StartTime = new TimeSpan(22, 0, 0), EndTime = new TimeSpan(2, 0, 0) };

        Assert.True(PromotionSchedule.IsAvailable(happyHour, new DateTime(2026, 5, 4, 23, 30, 0)));
        // Past midnight the window runs up to its end time inclusive: 2:00:00 is in, and one
        // second later is out.
        Assert.True(PromotionSchedule.IsAvailable(happyHour, new DateTime(2026, 5, 5, 2, 0, 0)));
        Assert.False(PromotionSchedule.IsAvailable(happyHour, new DateTime(2026, 5, 5, 2, 0, 1)));
        Assert.False(PromotionSchedule.IsAvailable(happyHour, new DateTime(2026, 5, 5, 12, 0, 0)));
    }
}
