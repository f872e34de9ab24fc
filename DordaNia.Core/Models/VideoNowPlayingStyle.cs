namespace DordaNia.Core.Models;

/// <summary>
/// Position, size and colour style for the Now Playing window in the video output.
/// </summary>
public class VideoNowPlayingStyle
{
    /// <summary>Style for the song title line — top line.</summary>
    public TextOverlayStyle TitleStyle { get; set; } = new()
    {
        FontSize = 30, FontBold = true,
        FontColor = "#FFFFFF", BackgroundOpacity = 0.73,
        CornerRadius = 6, PaddingH = 18, PaddingV = 12,
        X = 36, Y = 912,   // position top line
    };

    /// <summary>Style for the artist name line — bottom line.</summary>
    public TextOverlayStyle ArtistStyle { get; set; } = new()
    {
        FontSize = 22, FontBold = false,
        FontColor = "#CCCCCC", BackgroundOpacity = 0.65,
        CornerRadius = 6, PaddingH = 18, PaddingV = 10,
        X = 36, Y = 984,   // position bottom line
    };

    /// <summary>
    /// Optional PNG/image logo placed behind the Now Playing text, above ArtistStyle.
    /// Position is shared — X/Y/Width apply to both title and artist line.
    /// When IsEnabled is false or ImagePath is empty, the colour box is shown instead.
    /// </summary>
    public VideoLogoStyle OverlayImage { get; set; } = new()
    {
        X = 0, Y = 0, Width = 0,
    };
}
