/*
 * Decides whether a promotion applies at a given moment. It checks the date range, then the
 * allowed weekdays, then the time-of-day window, and returns false at the first check that fails.
 * A setting that is not present places no limit.
 */
namespace RestaurantPOS.Core.Services;

public static class PromotionSchedule
{
    private static readonly string[] DayCodes = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];

    public static bool IsAvailable(Models.Promotion promotion, DateTime dateTime)
    {
        // Dates are compared by calendar day only, so the ValidFrom and ValidTo days both count in
        // full.
        if (promotion.ValidFrom.HasValue && promotion.ValidFrom.Value.Date > dateTime.Date) return false;
        if (promotion.ValidTo.HasValue && promotion.ValidTo.Value.Date < dateTime.Date) return false;

        if (!string.IsNullOrWhiteSpace(promotion.ValidDays))
        {
            // DayOfWeek runs from Sunday as 0 to Saturday as 6, which is the order of DayCodes.
            var day = DayCodes[(int)dateTime.DayOfWeek];
            // ValidDays may separate entries with commas, semicolons, pipes or spaces; for example
            // "lun, mie|vie" splits into lun, mie and vie and allows Monday, Wednesday and Friday.
            var allowed = promotion.ValidDays
                .Split([',', ';', '|', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(value => MatchesDay(value, day));
            if (!allowed) return false;
        }

        if (promotion.StartTime.HasValue && promotion.EndTime.HasValue)
        {
            var now = dateTime.TimeOfDay;
            var start = promotion.StartTime.Value;
            var end = promotion.EndTime.Value;

            // Support happy hours crossing midnight, for example 22:00 to 02:00.
            bool withinWindow = start <= end
                ? now >= start && now <= end
                : now >= start || now <= end;

            // Both ends of the window are included: with 22:00 to 02:00, 23:30 passes the first
            // test and 01:00 the second, while 12:00 fails both.
            if (!withinWindow) return false;
        }
        else
        {
            // When only one bound is set, it acts as an open-ended opening time or closing time.
            if (promotion.StartTime.HasValue && dateTime.TimeOfDay < promotion.StartTime.Value) return false;
            if (promotion.EndTime.HasValue && dateTime.TimeOfDay > promotion.EndTime.Value) return false;
        }

        return true;
    }

    private static bool MatchesDay(string value, string code)
    {
        var normalized = value.Trim().ToLowerInvariant();
        var aliases = code switch
        {
            "Sun" => new[] { "sun", "sunday", "dom", "domingo" },
            "Mon" => new[] { "mon", "monday", "lun", "lunes" },
            "Tue" => new[] { "tue", "tues", "tuesday", "mar", "martes" },
            "Wed" => new[] { "wed", "wednesday", "mie", "mié", "miercoles", "miércoles" },
            "Thu" => new[] { "thu", "thur", "thurs", "thursday", "jue", "jueves" },
            "Fri" => new[] { "fri", "friday", "vie", "viernes" },
            "Sat" => new[] { "sat", "saturday", "sab", "sáb", "sabado", "sábado" },
            _ => Array.Empty<string>()
        };

        // Matching ignores case, so "Lunes" and "MIÉ" both match; a code outside the seven gives
        // an empty alias list and matches nothing.
        return aliases.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }
}
