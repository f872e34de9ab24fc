namespace DordaNia.Core.Models;

/// <summary>
/// A single row in the track_play_log table.
/// Records every track that actually started playing on the PGM deck,
/// regardless of how it was queued (manual enqueue, VCart, mic break, etc.).
/// </summary>
public class TrackPlayLog
{
    /// <summary>
    /// Title, Artist and category are copied as text, so log rows stay readable after the track is
    /// edited or removed.
    /// </summary>
    public int    Id           { get; set; }
    public string Title        { get; set; } = "";
    public string Artist       { get; set; } = "";
    /// <summary>
    /// Holds the enum name as text; the default "Music" is used when no type is set.
    /// </summary>
    public string ItemType     { get; set; } = "Music"; // PlayoutItemType name
    /// <summary>
    /// Whole seconds, so for example 3:25.7 is stored as 205 or 206 depending on how the caller
    /// rounds.
    /// </summary>
    public int    DurationSec  { get; set; }
    public string CategoryName { get; set; } = "";
    /// <summary>UTC timestamp of when playback actually began on PGM.</summary>
    public DateTime PlayedAt   { get; set; } = DateTime.UtcNow;
}
