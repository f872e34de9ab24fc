using DordaNia.Core.Models;

namespace DordaNia.UI.ViewModels.MediaManager;

/// <summary>Fila de solo lectura de la lista de pistas del gestor de medios.</summary>
public sealed class TrackItemViewModel : BaseViewModel
{
    private readonly Track _track;

    public TrackItemViewModel(Track track) => _track = track;

    public string Title => _track.Title;
    public string Artist => _track.Artist;
    public string Album => _track.Album;
    public string DurationStr => _track.Duration.ToString(_track.Duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
    public string CategoryName => _track.Category?.Name ?? "";
    public string FilePath => _track.FilePath;

    public Track GetTrack() => _track;
}
