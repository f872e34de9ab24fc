namespace DordaNia.Core.Models;

// ─────────────────────────────────────────────────────────────────────────────
// CommercialBlock  (DB entity)
// A named, reusable group of advertisements that plays as a unit.
// Each block can share its own intro/outro bumpers that wrap every ad inside.
// The block itself can be scheduled on specific days and at a specific time,
// similar to CartWall but for commercials.
// Blocks are assigned to schedule slots via ScheduleBlock.CommercialBlockId.
// ─────────────────────────────────────────────────────────────────────────────
public class CommercialBlock
{
    public int       Id               { get; set; }
    public string    Name             { get; set; } = string.Empty;

    // ── Schedule ──────────────────────────────────────────────────────────────
    public DaysOfWeekFlags Days       { get; set; } = DaysOfWeekFlags.All;
    /// <summary>
    /// Used only when ScheduledTimes is the empty array "[]"; defaults to 08:00.
    /// </summary>
    public TimeOnly        StartTime  { get; set; } = new(8, 0); // 08:00

    // ── Bumpers ───────────────────────────────────────────────────────────────
    // Stored as FK reference to audio_bumpers table.
    // The bumper's file path is resolved at play time via AudioBumperService.GetPathById().
    // NULL means "no bumper" for that slot.
    public int?    IntroBumperTrackId { get; set; }   // FK → audio_bumpers.id
    /// <summary>
    /// A null id means no bumper for that slot, even if the legacy path string below is non-empty.
    /// </summary>
    public int?    OutroBumperTrackId { get; set; }   // FK → audio_bumpers.id

    // Legacy string path — kept for migration of existing data only.
    // New code reads IntroBumperTrackId instead.
    public string  IntroBumperPath    { get; set; } = string.Empty;
    /// <summary>
    /// Empty string, not null, is the "no legacy path" value for both fields.
    /// </summary>
    public string  OutroBumperPath    { get; set; } = string.Empty;

    // ── Options ───────────────────────────────────────────────────────────────
    public bool    IsActive        { get; set; } = true;
    /// <summary>
    /// When true the Position order of Items is not followed.
    /// </summary>
    public bool    ShuffleAds      { get; set; } = false; // play ads in random order

    // ── Delay-before-playback ─────────────────────────────────────────────────
    public bool    DelayEnabled    { get; set; } = false;
    /// <summary>
    /// Delay range in minutes, for example 3 to 5, applies only when DelayEnabled is true; nothing
    /// here forces From to be at most To.
    /// </summary>
    public int     DelayMinFrom    { get; set; } = 3;
    public int     DelayMinTo      { get; set; } = 5;

    // ── Scheduled times (multi-time support) ──────────────────────────────────
    // A block can fire at multiple times of day (e.g. 07:00, 12:00, 17:00).
    // ScheduledTimes stores a JSON array of "HH:mm" strings.
    // When non-empty, it takes precedence over the single StartTime field.
    public string  ScheduledTimes { get; set; } = "[]";

    // Navigation
    public ICollection<BlockItem> Items { get; set; } = new List<BlockItem>();
}
