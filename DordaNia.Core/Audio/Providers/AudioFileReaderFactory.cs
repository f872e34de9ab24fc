using NAudio.Wave;

namespace DordaNia.Core.Audio.Providers;

/// <summary>
/// Fábrica de lectores de audio (<see cref="WaveStream"/>) según la extensión del
/// archivo: MP3/WAV con los lectores de NAudio, AAC/M4A/WMA/OGG/FLAC con Media
/// Foundation.
/// </summary>
public static class AudioFileReaderFactory
{
    /// <summary>Crea el lector de audio adecuado para <paramref name="filePath"/> según su extensión.</summary>
    public static WaveStream CreateReader(string filePath)
    {
        // The extension decides the reader, never the file contents; a mislabelled file fails
        // inside the reader constructor.
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".mp3" => new Mp3FileReader(filePath),
            ".wav" => new WaveFileReader(filePath),
            ".aac" or ".m4a" or ".wma" or ".ogg" or ".flac" => new MediaFoundationReader(filePath),
            _ => throw new NotSupportedException($"Format not supported: {ext}")
        };
    }

    /// <summary>Indica si la extensión de <paramref name="filePath"/> es una soportada por <see cref="CreateReader"/>.</summary>
    public static bool IsSupported(string filePath) =>
        SupportedExtensions.Contains(Path.GetExtension(filePath).ToLowerInvariant());

    /// <summary>
    /// The set must list exactly the extensions handled by CreateReader, or IsSupported and
    /// CreateReader will disagree.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".wma"
    };
}
