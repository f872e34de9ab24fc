/*
 * Checks advertisements against the local clock, validity window, active flag and weekday mask to
 * pick the next one to air and to classify each one's state.
 */
using DordaNia.Core.Models;

namespace DordaNia.Core.Audio.Engine;

public static class AdvertisementScheduler
{
    public static Advertisement? SelectNext(IEnumerable<Advertisement> pool)
    {
        var now = DateTime.Now;
        // Shifts DayOfWeek so Monday (1) becomes bit 0 and Sunday (0) becomes (0 - 1 + 7) % 7 = 6,
        // bit 6.
        var today = (DaysOfWeekFlags)(1 << (((int)now.DayOfWeek - 1 + 7) % 7));

        return pool
            .Where(a => a.IsActive)
            .Where(a => a.ValidFrom <= now && a.ValidTo >= now)
            .Where(a => (a.AllowedDays & today) != 0)
            .OrderBy(a => a.Priority)
            .ThenBy(a => a.LastPlayed ?? DateTime.MinValue)
            .FirstOrDefault();
    }

    public static bool IsEligible(Advertisement ad)
    {
        var now = DateTime.Now;
        var today = (DaysOfWeekFlags)(1 << (((int)now.DayOfWeek - 1 + 7) % 7));

        return ad.IsActive &&
               ad.ValidFrom <= now &&
               ad.ValidTo >= now &&
               (ad.AllowedDays & today) != 0;
    }

    public static CommercialStatus GetStatus(Advertisement ad)
    {
        var now = DateTime.Now;

        if (!ad.IsActive)
            return CommercialStatus.Inactive;

        if (now > ad.ValidTo)
            return CommercialStatus.Expired;

        if (now < ad.ValidFrom)
            return CommercialStatus.Scheduled;

        var daysUntilExpiry = (ad.ValidTo - now).TotalDays;
        if (daysUntilExpiry <= 7.0)
            return CommercialStatus.ExpiringSoon;

        return CommercialStatus.Active;
    }
}
