/*
 * Turns a track or an advertisement into a PlayoutItem for the library search and adds display
 * fields for a list row. PlayKey ties the row to the record of what has played today, and code
 * outside this type sets PlayedTodayAt to update the time shown.
 */
using DordaNia.Core.Models;

namespace DordaNia.UI.ViewModels.Library;

/// <summary>Una fila de la búsqueda de la biblioteca: una pista o un anuncio listo para la cola.</summary>
public sealed class LibraryItemViewModel : BaseViewModel
{
    private DateTime? _playedTodayAt;

    /// <summary>
    /// Private: rows are made only through FromTrack and FromAdvertisement, which compute PlayKey
    /// with KeyOf.
    /// </summary>
    private LibraryItemViewModel(PlayoutItem item, string categoryName, string color, string playKey)
    {
        Item = item;
        CategoryName = categoryName;
        Color = color;
        PlayKey = playKey;
    }

    public PlayoutItem Item { get; }
    public string Title => Item.Title;
    public string Artist => Item.Artist;
    public string DurationStr => Item.Duration.ToString(@"mm\:ss");
    public string CategoryName { get; }
    public string Color { get; }

    /// <summary>"T{id}" para una pista, "A{id}" para un anuncio: la clave de lo emitido hoy.</summary>
    public string PlayKey { get; }

    public DateTime? PlayedTodayAt
    {
        get => _playedTodayAt;
        // PlayedTodayText is derived from this value, so its change is raised as well.
        set { SetProperty(ref _playedTodayAt, value); OnPropertyChanged(nameof(PlayedTodayText)); }
    }
    public string PlayedTodayText => _playedTodayAt is { } t ? Services.TimeFormat.Short(TimeOnly.FromDateTime(t)) : "";

    /// <summary>
    /// An advertisement id takes precedence over the track id. Ad 12 gives "A12"; track 5 with no
    /// ad gives "T5".
    /// </summary>
    public static string KeyOf(PlayoutItem item) =>
        item.AdvertisementId is { } ad ? $"A{ad}" : $"T{item.TrackId}";

    public static LibraryItemViewModel FromTrack(Track t, string categoryName, string color, PlayoutItemType type)
    {
        var item = PlayoutItem.FromTrack(t);
        // The type passed in replaces the one FromTrack set.
        item.Type = type;
        return new LibraryItemViewModel(item, categoryName, color, KeyOf(item));
    }

    public static LibraryItemViewModel FromAdvertisement(Advertisement ad)
    {
        var item = PlayoutItem.FromAdvertisement(ad);
        // An advertisement row shows its client as the category and always uses the same red.
        return new LibraryItemViewModel(item, ad.Client, "#C62828", KeyOf(item));
    }
}
