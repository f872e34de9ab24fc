using System;

namespace DordaNia.Core.Models
{
    /// <summary>
    /// Represents a single item in the playout queue (PGM deck).
    /// Created by converting a Track, Advertisement, Bumper, or URL stream entry when added to the queue.
    /// </summary>
    public class PlayoutItem
    {
        /// <summary>Unique identifier for this queue entry.</summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>Track/item type.</summary>
        public PlayoutItemType Type { get; set; }

        /// <summary>Song/track title.</summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>Artist name.</summary>
        public string Artist { get; set; } = string.Empty;

        /// <summary>Local file path for playback.</summary>
        public string FilePath { get; set; } = string.Empty;

        /// <summary>Duration of the audio file.</summary>
        public TimeSpan Duration { get; set; }

        /// <summary>Target output loudness for this item, in LUFS. -16 LUFS is a common broadcast target.</summary>
        public float TargetLufs { get; set; } = -16f;

        /// <summary>
        /// Integrated loudness of the source file in LUFS (ITU-R BS.1770-4).
        /// float.NaN means not yet measured — normalization will be skipped for this item.
        /// Populated from Track.LufsIntegrated when the track is enqueued.
        /// </summary>
        public float LufsIntegrated { get; set; } = float.NaN;

        /// <summary>Fade in duration in seconds.</summary>
        public float FadeIn { get; set; } = 0f;

        /// <summary>Fade out duration in seconds.</summary>
        public float FadeOut { get; set; } = 2f;

        /// <summary>
        /// When true, the item plays through its full duration without auto-triggering the fade.
        /// Copied from Track.EchoTail when the track is enqueued.
        /// </summary>
        public bool EchoTail { get; set; }

        /// <summary>
        /// Cue-in point in seconds. Playback starts here instead of 0.
        /// Used by ads to skip any leading silence. 0 = no trim.
        /// </summary>
        public float CueIn { get; set; } = 0f;

        /// <summary>
        /// Cue-out point in seconds. Playback ends here instead of at the file's end.
        /// Used by ads to trim trailing silence. 0 = no trim.
        /// </summary>
        public float CueOut { get; set; } = 0f;

        /// <summary>
        /// ID of the commercial block this item was queued as part of, if any.
        /// Empty string if queued individually.
        /// </summary>
        public string CommercialBlockId { get; set; } = string.Empty;

        /// <summary>
        /// Comma or pipe-separated content/show tags from the Track database row.
        /// Used by the engine to reset the EnergyMonitor at content boundaries.
        /// </summary>
        public string Tags { get; set; } = string.Empty;

        /// <summary>
        /// HTTP/mms/rtsp stream URL for UrlStream type items.
        /// Empty for all other item types.
        /// </summary>
        public string StreamUrl { get; set; } = string.Empty;

        /// <summary>Current playback status.</summary>
        public PlayoutStatus Status { get; set; } = PlayoutStatus.Queued;

        /// <summary>
        /// UTC time this item is scheduled to start, or null if unscheduled.
        /// Used in the Playout grid "Scheduled" column.
        /// </summary>
        public DateTime? ScheduledAt { get; set; }

        /// <summary>Actual start time. Set when playback actually begins.</summary>
        public DateTime StartedAt { get; set; }

        /// <summary>Actual duration (may differ from planned for streams).</summary>
        public TimeSpan ActualDuration { get; set; }

        // ── Categorisation (driven by Config.xml) ─────────────────────────

        /// <summary>
        /// The Clock Wheel category ID this item belongs to.
        /// Determines its identity colour in the Playout grid.
        /// </summary>
        public int? CategoryId { get; set; }

        // ── Track-specific ────────────────────────────────────────────────

        /// <summary>Database ID of the source Track. Null for non-track items.</summary>
        public int? TrackId { get; set; }

        // ── Advertisement-specific ────────────────────────────────────────

        /// <summary>Database ID of the source Advertisement. Null for non-ad items.</summary>
        public int? AdvertisementId { get; set; }

        // ── Playlist / UrlStream specific ──────────────────────────────────

        /// <summary>
        /// Database ID of the source playlist, if this item was queued as part of a playlist.
        /// Null for items queued directly (not from a playlist).
        /// </summary>
        public int? PlaylistId { get; set; }

        // ── Intro sweeper ─────────────────────────────────────────────────

        /// <summary>
        /// Seconds from the start of the track/clip to the end of its intro.
        /// When an incoming ad is starting and a guide track is at HOLD, the engine plays
        /// seconds 0 – IntroEnd of this track so listeners still hear the track's introduction.
        /// 0 = not configured — falls back to the global AdIntroEndSec setting.
        /// </summary>
        public float IntroEnd { get; set; } = 0f;

        /// <summary>
        /// Per-item override for how to handle ads when a guide track is at HOLD.
        /// Defaults to the intro sweeper behaviour inherited from the loaded track.
        /// </summary>
        public IntroSweeperMode SweeperMode { get; set; } = IntroSweeperMode.Default;

        /// <summary>
        /// Queue-only override for this item. Null means inherit the track's
        /// intro sweeper setting; a value changes playback for this queued
        /// instance without changing the Library or Rotation defaults.
        /// </summary>
        public IntroSweeperMode? QueueSweeperOverride { get; set; }

        /// <summary>
        /// Creates a shallow clone of this item with a fresh ID and reset playback state.
        /// Use this when replaying an item from the history grid so the original
        /// record stays intact and independent state tracking is maintained.
        /// </summary>
        public PlayoutItem CloneForReplay()
        {
            // MemberwiseClone copies references and value fields as they are; the string fields
            // are immutable, so sharing them with the original is harmless, and only the playback
            // state below is reset.
            var clone = (PlayoutItem)MemberwiseClone();
            // A fresh Guid keeps the replayed entry distinct from the history row it came from, so
            // queue lookups by Id never match both.
            clone.Id = Guid.NewGuid();
            clone.Status = PlayoutStatus.Queued;
            clone.StartedAt = DateTime.MinValue;
            clone.ActualDuration = TimeSpan.Zero;
            // Clearing ScheduledAt makes the replay an unscheduled entry instead of inheriting the
            // original slot time.
            clone.ScheduledAt = null;
            return clone;
        }

        /// <summary>Creates a PlayoutItem from a Track.</summary>
        public static PlayoutItem FromTrack(Track track) => new()
        {
            Type                   = PlayoutItemType.Track,
            Title                  = track.Title,
            Artist                 = track.Artist,
            FilePath               = track.FilePath,
            Duration               = track.Duration,
            LufsIntegrated         = track.LufsIntegrated,
            FadeIn                 = track.FadeIn,
            FadeOut                = track.FadeOut,
            EchoTail               = track.EchoTail,
            CueIn                  = track.CueIn,
            CueOut                 = track.CueOut,
            TrackId                = track.Id,
            IntroEnd               = track.IntroEnd,
            SweeperMode            = track.SweeperMode,
            CategoryId             = track.CategoryId
        };

        /// <summary>Creates a PlayoutItem from an Advertisement.</summary>
        public static PlayoutItem FromAdvertisement(Advertisement ad) => new()
        {
            Type                = PlayoutItemType.Advertisement,
            Title               = ad.Name,
            Artist              = ad.Client,
            FilePath            = ad.FilePath,
            Duration            = ad.Duration,
            LufsIntegrated      = ad.LufsIntegrated,
            CueOut              = ad.CueOut,
            FadeOut             = 1f,
            AdvertisementId     = ad.Id
        };

        /// <summary>Creates a PlayoutItem from a station bumper/ID.</summary>
        public static PlayoutItem FromBumper(string filePath, string label) => new()
        {
            Type     = PlayoutItemType.Jingle,
            Title    = label,
            Artist   = "Station ID",
            FilePath = filePath,
            FadeOut  = 0f
        };

        /// <summary>Creates a PlayoutItem from a URL stream entry.</summary>
        public static PlayoutItem FromStreamUrl(StreamUrlEntry entry) => new()
        {
            Type      = PlayoutItemType.UrlStream,
            Title     = entry.Name,
            Artist    = entry.Url,
            FilePath  = entry.Url,   // Track the stream URL
            StreamUrl = entry.Url,
            Duration  = TimeSpan.Zero,
            FadeIn    = 0f,
            FadeOut   = 0f
        };

        /// <summary>
        /// Creates a PlayoutItem representing a live input switchover.
        /// <paramref name="name"/> is the device name shown in the Engine Control dropdown.
        /// <paramref name="inputType"/> is used as the Artist field in the PGM grid — "SAT" or "FILE".
        /// Duration is zero and FadeIn/FadeOut are zero: the engine calls StartSwitch() directly
        /// rather than routing this item through the fade state machine.
        /// </summary>
        public static PlayoutItem FromLiveInput(string name, string inputType = "SAT") => new()
        {
            Type     = PlayoutItemType.LiveInput,
            Title    = name,
            Artist   = inputType,
            Duration = TimeSpan.Zero,
            FadeIn   = 0f,
            FadeOut  = 0f
        };
    }
}
