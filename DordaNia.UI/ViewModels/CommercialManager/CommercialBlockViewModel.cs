/*
 * Wraps a CommercialBlock for display, passing its id, name and active flag straight through and
 * turning its schedule and day flags into short labels. TimeStr reads ScheduledTimes as a JSON
 * array of strings, and DaysStr turns the day flags into abbreviations.
 */
using System.Linq;
using System.Text.Json;
using DordaNia.UI.Services;
using DordaNia.Core.Models;

namespace DordaNia.UI.ViewModels.CommercialManager;

public class CommercialBlockViewModel : BaseViewModel
{
    private readonly CommercialBlock _block;

    public int    Id       => _block.Id;
    public string Name     => _block.Name;
    public bool   IsActive => _block.IsActive;

    public string TimeStr
    {
        get
        {
            // Any exception while parsing or reading the array lands in the catch and falls back
            // to StartTime. Empty strings are dropped, so "[]" also shows StartTime, while
            // ["08:00","12:00","18:00"] shows the first time followed by " +2".
            try
            {
                using var doc = JsonDocument.Parse(_block.ScheduledTimes);
                var times = doc.RootElement.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToList();
                return times.Count switch
                {
                    0 => TimeFormat.Short(_block.StartTime),
                    1 => TimeFormat.Short(times[0]),
                    _ => $"{TimeFormat.Short(times[0])} +{times.Count - 1}",
                };
            }
            catch { return TimeFormat.Short(_block.StartTime); }
        }
    }

    public string DaysStr
    {
        get
        {
            var flags = _block.Days;
            // The three named sets are matched by exact equality, so Weekdays plus Saturday falls
            // through and lists six abbreviations. If none of the seven day flags is set, the join
            // yields an empty string.
            if (flags == DaysOfWeekFlags.All)      return "Todos los días";
            if (flags == DaysOfWeekFlags.Weekdays)  return "Lun–Vie";
            if (flags == DaysOfWeekFlags.Weekend)   return "Sáb–Dom";

            var names = new List<string>();
            if (flags.HasFlag(DaysOfWeekFlags.Monday))    names.Add("Lun");
            if (flags.HasFlag(DaysOfWeekFlags.Tuesday))   names.Add("Mar");
            if (flags.HasFlag(DaysOfWeekFlags.Wednesday)) names.Add("Mié");
            if (flags.HasFlag(DaysOfWeekFlags.Thursday))  names.Add("Jue");
            if (flags.HasFlag(DaysOfWeekFlags.Friday))    names.Add("Vie");
            if (flags.HasFlag(DaysOfWeekFlags.Saturday))  names.Add("Sáb");
            if (flags.HasFlag(DaysOfWeekFlags.Sunday))    names.Add("Dom");
            return string.Join(", ", names);
        }
    }

    public CommercialBlock GetBlock() => _block;

    /// <summary>
    /// Every property reads through this stored reference on each access, so later changes to the
    /// block appear on the next read.
    /// </summary>
    public CommercialBlockViewModel(CommercialBlock block) => _block = block;
}
