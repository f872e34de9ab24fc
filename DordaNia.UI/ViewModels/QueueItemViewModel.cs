/*
 * Builds the display values for one playout queue row from a PlayoutItem, once, in the
 * constructor: the artist/title split, mm:ss durations, a shortened flag and its colour, tags, a
 * type label and icon, and row brushes. Afterwards only ScheduledTime and the sweeper badge can
 * change. ScheduledTime raises its own change notification. The badge is computed from Item on
 * every read, so whoever changes the item's override must call RefreshSweeperBadge for bindings to
 * read it again.
 */
using System.ComponentModel;
using System.Windows.Media;
using MahApps.Metro.IconPacks;
using DordaNia.Core.Models;

namespace DordaNia.UI.ViewModels;

/// <summary>
/// ViewModel for a single row in the playout queue DataGrid.
/// </summary>
public class QueueItemViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The other display properties are snapshots taken at construction, so later edits to this
    /// item do not reach them; only the sweeper badge reads the item live.
    /// </summary>
    public PlayoutItem Item { get; }
    public string Artist { get; }
    public string Title { get; }
    public string DurationStr { get; }
    /// <summary>Actual duration based on conditional start/end crossfades.</summary>
    public string ActualDurationStr { get; }
    /// <summary>True when the actual duration is significantly shorter than the file.</summary>
    public bool WasShortened { get; }
    /// <summary>Amber when shortened, white otherwise.</summary>
    public string DurationForeground { get; }
    public string Tags { get; }

    private string _scheduledTime = "";
    public string ScheduledTime
    {
        get => _scheduledTime;
        // No equality check, so assigning the same value still raises PropertyChanged.
        set { _scheduledTime = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScheduledTime))); }
    }

    public string TypeLabel { get; }
    public PackIconMaterialKind TypeIconKind { get; }
    public SolidColorBrush RowBackground { get; }
    public SolidColorBrush RowBackgroundHover { get; }

    /// <summary>Per-track sweeper mode tag ("🎙 Sweeper en la intro" / "… antes de la intro" / "Sin sweeper en la intro"). Empty = no tag.</summary>
    public string SweeperBadge
    {
        get
        {
            // Default plays the sweeper over the intro and OutroOnly before it (the waveform
            // editor's two choices); no override yields an empty string.
            return Item.QueueSweeperOverride switch
            {
                IntroSweeperMode.Default => "🎙 Sweeper en la intro",
                IntroSweeperMode.OutroOnly => "🎙 Sweeper antes de la intro",
                IntroSweeperMode.None => "Sin sweeper en la intro",
                _ => ""
            };
        }
    }
    /// <summary>
    /// True for every non-null override.
    /// </summary>
    public bool HasSweeperBadge => Item.QueueSweeperOverride.HasValue;

    public void RefreshSweeperBadge()
    {
        // Needed because both badge properties are derived from Item and have no setter that could
        // raise the notification.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SweeperBadge)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSweeperBadge)));
    }

    public QueueItemViewModel(PlayoutItem item, string tags = "", string scheduledTime = "")
    {
        Item = item;
        // With an empty artist, the title moves to the Artist column and Title is left blank.
        Artist = item.Artist.Length > 0 ? item.Artist : item.Title;
        Title = item.Artist.Length > 0 ? item.Title : "";
        // The mm:ss format drops hours: a 1:05:30 item shows 05:30.
        DurationStr = item.Duration.ToString(@"mm\:ss");

        // Compute actual duration and shortened flag
        if (item.ActualDuration > TimeSpan.Zero)
        {
            ActualDurationStr = item.ActualDuration.ToString(@"mm\:ss");
            // Flagged only when CueOut is zero and more than 15 s is cut: a 4:00 file playing 3:40
            // (20 s) is flagged, while 3:50 (10 s) is not.
            WasShortened = item.CueOut == 0f && item.Duration > TimeSpan.Zero &&
                           (item.Duration - item.ActualDuration).TotalSeconds > 15;
        }
        else
        {
            // A zero or negative actual duration falls back to the file duration and is never
            // flagged.
            ActualDurationStr = DurationStr;
            WasShortened = false;
        }
        DurationForeground = WasShortened ? "#FF6D00" : "#FFFFFF";

        // The item's own tags come first, then the tags argument, then a default for the type.
        Tags = item.Tags.Length > 0 ? item.Tags : tags.Length > 0 ? tags : GetDefaultTags(item.Type);
        // Without a scheduled time, the current time at construction is used.
        _scheduledTime = scheduledTime.Length > 0 ? scheduledTime : DordaNia.UI.Services.TimeFormat.Long(DateTime.Now);

        // Directe gets the LIVE label, but GetDefaultTags has no Directe case, so its default tag
        // is MUSIC.
        TypeLabel = item.Type switch
        {
            PlayoutItemType.Advertisement => "COMERCIALS",
            PlayoutItemType.Jingle => "JINGLE",
            PlayoutItemType.Sweeper => "SWEEPER",
            PlayoutItemType.Voice => "VOICE",
            PlayoutItemType.News => "NEWS",
            PlayoutItemType.Directe => "LIVE",
            PlayoutItemType.UrlStream => "STREAM",
            PlayoutItemType.LiveInput => "SAT",
            _ => "MUSIC"
        };

        // The icon and brush switches follow the same type order; among the brushes, Voice, News,
        // Directe and music share the green default, and UrlStream and LiveInput share blue.
        TypeIconKind = item.Type switch
        {
            PlayoutItemType.Advertisement => PackIconMaterialKind.Bullhorn,
            PlayoutItemType.Jingle => PackIconMaterialKind.Bell,
            PlayoutItemType.Sweeper => PackIconMaterialKind.Waveform,
            PlayoutItemType.Voice => PackIconMaterialKind.Microphone,
            PlayoutItemType.News => PackIconMaterialKind.Newspaper,
            PlayoutItemType.Directe => PackIconMaterialKind.AccountVoice,
            PlayoutItemType.UrlStream => PackIconMaterialKind.AccessPoint,
            PlayoutItemType.LiveInput => PackIconMaterialKind.RadioTower,
            _ => PackIconMaterialKind.Music
        };

        (RowBackground, RowBackgroundHover) = item.Type switch
        {
            PlayoutItemType.Advertisement => (new SolidColorBrush(Color.FromRgb(0x7F, 0x1F, 0x1F)), new SolidColorBrush(Color.FromRgb(0x9E, 0x28, 0x28))),
            PlayoutItemType.Jingle => (new SolidColorBrush(Color.FromRgb(0x7F, 0x3A, 0x00)), new SolidColorBrush(Color.FromRgb(0x9E, 0x4A, 0x00))),
            PlayoutItemType.Sweeper => (new SolidColorBrush(Color.FromRgb(0x5E, 0x17, 0x5E)), new SolidColorBrush(Color.FromRgb(0x7B, 0x1E, 0x7B))),
            PlayoutItemType.UrlStream or PlayoutItemType.LiveInput => (new SolidColorBrush(Color.FromRgb(0x0D, 0x3A, 0x5C)), new SolidColorBrush(Color.FromRgb(0x12, 0x4C, 0x7A))),
            _ => (new SolidColorBrush(Color.FromRgb(0x1A, 0x4A, 0x1A)), new SolidColorBrush(Color.FromRgb(0x22, 0x60, 0x22)))
        };
    }

    /// <summary>
    /// Used only when neither the item nor the caller supplies tags; LiveInput shows SAT as its
    /// label but SATELLITE as its tag.
    /// </summary>
    private static string GetDefaultTags(PlayoutItemType type) => type switch
    {
        PlayoutItemType.Advertisement => "COMMERCIAL",
        PlayoutItemType.Jingle => "JINGLE",
        PlayoutItemType.Sweeper => "SWEEPER",
        PlayoutItemType.Voice => "VOICE",
        PlayoutItemType.News => "NEWS",
        PlayoutItemType.UrlStream => "STREAM",
        PlayoutItemType.LiveInput => "SATELLITE",
        _ => "MUSIC"
    };
}
