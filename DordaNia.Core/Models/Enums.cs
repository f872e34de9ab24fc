namespace DordaNia.Core.Models;

/// <summary>Monday is bit 0 and Sunday bit 6, as AdvertisementScheduler computes today's flag.</summary>
[Flags]
public enum DaysOfWeekFlags
{
    Monday    = 1,
    Tuesday   = 2,
    Wednesday = 4,
    Thursday  = 8,
    Friday    = 16,
    Saturday  = 32,
    Sunday    = 64,
    Weekdays  = Monday | Tuesday | Wednesday | Thursday | Friday,
    Weekend   = Saturday | Sunday,
    All       = Weekdays | Weekend
}

/// <summary>Stored by name in TrackPlayLog.ItemType.</summary>
public enum PlayoutItemType
{
    Track,
    Advertisement,
    Jingle,
    Sweeper,
    Voice,
    News,
    UrlStream,
    LiveInput,
    Directe
}

public enum PlayoutStatus
{
    Queued,
    Playing,
    Played,
    Skipped,
    Error,
    Cancelled,
    Missed
}

/// <summary>Default (0) plays the sweeper over the intro, OutroOnly (1) before it, None disables it.</summary>
public enum IntroSweeperMode
{
    Default,
    OutroOnly,
    None
}

/// <summary>The order is the display order of the category lists.</summary>
public enum CategoryType
{
    Music,
    Jingle,
    Sweeper,
    Voice,
    News
}

public enum BlockType
{
    Music,
    News,
    Show,
    Ads,
    Mixed
}

public enum RotationElementType
{
    Category,
    File
}

/// <summary>Normal playlists are queued by hand; the others fire on their own.</summary>
public enum PlaylistScheduleMode
{
    Normal,
    OneTime,
    Recurring
}

/// <summary>Commercial (0) is the ordinary paid spot.</summary>
public enum AdCategory
{
    Commercial,
    StationId,
    RadioTrailer,
    OnAirPromo
}

public enum EncoderType
{
    Icecast,
    Shoutcast1
}

public enum AudioSourceType
{
    Mix,
    LineInput
}
