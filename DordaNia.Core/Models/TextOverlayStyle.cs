namespace DordaNia.Core.Models;

/// <summary>Font, box and position of one text line in the video overlay (1920x1080 reference space).</summary>
public class TextOverlayStyle
{
    public double FontSize { get; set; } = 24;
    public bool FontBold { get; set; }
    public string FontColor { get; set; } = "#FFFFFF";
    /// <summary>Opacity of the box behind the text, 0.0 to 1.0.</summary>
    public double BackgroundOpacity { get; set; } = 0.7;
    public double CornerRadius { get; set; }
    public double PaddingH { get; set; }
    public double PaddingV { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}
