namespace DordaNia.Core.Models
{
    // ─────────────────────────────────────────────────────────────────────────
    // Playlist — a user-managed playout template.
    //
    // Normal playlists are queued manually by the presenter or dispatcher.
    // Scheduled playlists are stored in the engine as recurring or one-time
    // playout templates. When their computed next-run time arrives, the
    // engine clones Items into the live playout queue — so a template can
    // never be marked consumed by its own playback.
    // ─────────────────────────────────────────────────────────────────────────
    public class Playlist
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;

        // ── Scheduling ────────────────────────────────────────────────────
        // ScheduleMode defines whether this playlist is a normal queue item
        // or a time-triggered playout template.
        public PlaylistScheduleMode ScheduleMode { get; set; } = PlaylistScheduleMode.Normal;
        public DaysOfWeekFlags Days { get; set; } = DaysOfWeekFlags.All;
        /// <summary>
        /// Used with Days for recurring modes; OneTime mode reads ScheduledAt instead.
        /// </summary>
        public TimeOnly StartTime { get; set; } = new(8, 0);

        // For OneTime mode only — exact UTC DateTime to fire (date + time).
        public DateTime? ScheduledAt { get; set; }

        // AutoHold behaviour:
        //   0              = hold indefinitely until operator manually releases
        //   > 0            = release after this many minutes regardless of operator action
        public int MaxWaitMinutes { get; set; } = 3;

        // Recurring templates track their last local run here so restarts or the
        // 60-second minimum cadence cannot fire the same slot twice in that minute.
        public DateTime? LastFiredAt { get; set; }

        /// <summary>
        /// Inactive playlists keep their Items and schedule but are expected not to fire.
        /// </summary>
        public bool IsActive { get; set; } = true;

        // Navigation
        public ICollection<PlaylistItem> Items { get; set; } = new List<PlaylistItem>();
    }
}
