using DordaNia.Core.Audio.Providers;
using DordaNia.Core.Models;

namespace DordaNia.Core.Audio.Metadata;

/// <summary>Lee las etiquetas y la duración de un archivo para crear su <see cref="Track"/>.</summary>
public static class MetadataReader
{
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".webm"
    };

    public static bool IsVideoFile(string filePath) =>
        VideoExtensions.Contains(Path.GetExtension(filePath));

    public static bool IsSupported(string filePath) => AudioFileReaderFactory.IsSupported(filePath);

    /// <summary>
    /// Título, artista y álbum de las etiquetas; sin título, el nombre del archivo. Si las
    /// etiquetas no dan la duración, la mide el lector de audio.
    /// </summary>
    public static Track ReadFromFile(string filePath)
    {
        var track = new Track { FilePath = filePath };
        try
        {
            using var file = TagLib.File.Create(filePath);
            track.Title = file.Tag.Title?.Trim() ?? string.Empty;
            track.Artist = (file.Tag.FirstPerformer ?? file.Tag.FirstAlbumArtist)?.Trim() ?? string.Empty;
            track.Album = file.Tag.Album?.Trim() ?? string.Empty;
            track.Duration = file.Properties?.Duration ?? TimeSpan.Zero;
        }
        catch (Exception ex) when (ex is TagLib.UnsupportedFormatException or TagLib.CorruptFileException or IOException)
        {
        }

        if (string.IsNullOrWhiteSpace(track.Title))
            track.Title = Path.GetFileNameWithoutExtension(filePath);
        if (track.Duration == TimeSpan.Zero && !IsVideoFile(filePath))
        {
            using var reader = AudioFileReaderFactory.CreateReader(filePath);
            track.Duration = reader.TotalTime;
        }
        return track;
    }
}
