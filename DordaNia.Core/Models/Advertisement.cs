/*
 * Holds one stored advertisement: its audio file and loudness value, the validity window and
 * weekday mask that decide when it may air, its priority, its play counters, its category, its
 * per-play cost and the client's contact details.
 */
namespace DordaNia.Core.Models
{
    public class Advertisement
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Client { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string FileName => Path.GetFileName(FilePath);
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// Starts at -99 until a measured value is stored.
        /// </summary>
        public float LufsIntegrated { get; set; } = -99f;
        /// <summary>Cue-out point in seconds. 0 = plays to the end of the file.</summary>
        public float CueOut { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Both defaults are computed when the object is created, running from today's UTC date to
        /// the same date one year later.
        /// </summary>
        public DateTime ValidFrom { get; set; } = DateTime.UtcNow.Date;
        public DateTime ValidTo { get; set; } = DateTime.UtcNow.Date.AddYears(1);
        public DaysOfWeekFlags AllowedDays { get; set; } = DaysOfWeekFlags.All;
        /// <summary>The lowest value wins when several ads are eligible.</summary>
        public int Priority { get; set; } = 5;
        public DateTime? LastPlayed { get; set; }
        public DateTime LastResetDate { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// These counters are stored with the ad, and nothing in this class resets them.
        /// </summary>
        public int PlaysToday { get; set; }
        public int PlaysThisHour { get; set; }
        public AdCategory Category { get; set; } = AdCategory.Commercial;
        public double CostPerPlay { get; set; }
        public string ClientPhone { get; set; } = string.Empty;
        public string ClientEmail { get; set; } = string.Empty;
        public string ClientContact { get; set; } = string.Empty;
        public string ClientNotes { get; set; } = string.Empty;
        /// <summary>JSON array of "HH:mm" strings.</summary>
        public string ScheduledSlots { get; set; } = "[]";
    }
}
