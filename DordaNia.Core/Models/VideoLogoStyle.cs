namespace DordaNia.Core.Models;

/// <summary>
/// Position, size and appearance of an image logo displayed in the video overlay.
/// </summary>
public class VideoLogoStyle
{
    /// <summary>Full path to the PNG/JPG/BMP logo file. Empty = no logo.</summary>
    public string ImagePath { get; set; } = "";

    /// <summary>Left edge of the logo in output pixels (1920x1080 reference space).</summary>
    public double X { get; set; } = 40;

    /// <summary>Top edge of the logo in output pixels.</summary>
    public double Y { get; set; } = 40;

    /// <summary>
    /// Display width in output pixels. Height is scaled proportionally to preserve
    /// the source image aspect ratio — the Stretch property controls how fill works.
    /// </summary>
    public double Width { get; set; } = 240;

    /// <summary>Opacity of the logo, 0.0 (invisible) to 1.0 (fully opaque).</summary>
    public double Opacity { get; set; } = 1.0;

    /// <summary>Whether the logo is rendered in the video output.</summary>
    public bool IsEnabled { get; set; } = false;

    /// <summary>
    /// How WPF scales the bitmap inside its box:
    /// "Uniform" — fits within, preserves aspect ratio (default).
    /// "Fill"    — fills the box, may crop.
    /// "None"    — displays at natural pixel size.
    /// </summary>
    public string Stretch { get; set; } = "Uniform";
}
