namespace DordaNia.Core.Models;

/// <summary>
/// Position, size, font and colour settings for a single overlay element
/// (Now Playing, Ticker, Clock, or Schedule).
/// X/Y and TickerWidth/TickerHeight are in output pixels at the target resolution.
/// </summary>
public class VideoOverlayStyle
{
    /// <summary>
    /// X defaults to 0 (left edge); Y 1020 places the row near the bottom of the 1080-pixel frame.
    /// </summary>
    public double  X               { get; set; }
    public double  Y               { get; set; } = 1020;
    public string  FontFamily      { get; set; } = "Segoe UI";
    public double  FontSize        { get; set; } = 14;
    public bool    FontBold        { get; set; }
    public bool    FontItalic      { get; set; }
    public string  FontColor       { get; set; } = "#FFFFFF";
    /// <summary>
    /// Colours are hex strings such as "#FFFFFF"; BackgroundOpacity is kept separately from this
    /// colour.
    /// </summary>
    public string  BackgroundColor { get; set; } = "#000000";
    /// <summary>
    /// Opacity of the coloured background box behind the text. 0.0 = invisible, 1.0 = fully opaque.
    /// Controls the dark bar/pill shown behind Now Playing, Clock, Schedule and the ticker text row.
    /// </summary>
    public double  BackgroundOpacity      { get; set; } = 0.73;
    /// <summary>
    /// An empty path means no background image; the colour box and BackgroundOpacity are used
    /// instead.
    /// </summary>
    public string  BackgroundImagePath    { get; set; } = "";
    /// <summary>Opacity of the background image, 0.0 (invisible) to 1.0 (fully opaque).</summary>
    public double  BackgroundImageOpacity { get; set; } = 1.0;
    /// <summary>
    /// Corner radius in output pixels; 0 gives square corners.
    /// </summary>
    public double  CornerRadius           { get; set; } = 5;
    /// <summary>
    /// Horizontal position of the bgImage independently of the text.
    /// Lets the background rectangle start to the LEFT of the Now Playing text
    /// (e.g. 0 = left screen edge) while the text stays at X = 36.
    /// Only used on the Overlay2 (bgImage) shape — ignored by all text shapes.
    /// </summary>
    public double  BgImageX               { get; set; } = 0;
    /// <summary>
    /// Vertical position of the bgImage independently of the text.
    /// Allows the background to bleed above or below the text row.
    /// Only used on the Overlay2 (bgImage) shape — ignored by all text shapes.
    /// </summary>
    public double  BgImageY               { get; set; } = 1010;
    /// <summary>
    /// Width of the bgImage background rectangle in output pixels at 1080p base resolution.
    /// The renderer scales this proportionally when outputting at 4K or 8K.
    /// Default 1920 covers the full width of a 1080p output.
    /// </summary>
    public double  BgImageWidth           { get; set; } = 1920;
    /// <summary>
    /// Height of the bgImage background rectangle in output pixels at 1080p base resolution.
    /// The renderer scales this proportionally when outputting at 4K or 8K.
    /// Default 70 gives room for the 50px ticker plus comfortable padding.
    /// </summary>
    public double  BgImageHeight          { get; set; } = 70;
    /// <summary>
    /// Position names an anchor corner such as "BottomLeft"; MarginH and MarginV set the gap from
    /// that corner.
    /// </summary>
    public string  Position        { get; set; } = "BottomLeft";
    public double  MarginH         { get; set; } = 18;   // left/right edge gap in output pixels
    public double  MarginV         { get; set; } = 18;   // top/bottom edge gap in output pixels
    /// <summary>
    /// TickerHeight 50 fits inside the 70-pixel BgImageHeight, leaving 10 pixels above and below.
    /// </summary>
    public double  TickerHeight    { get; set; } = 50;
    /// <summary>
    /// 0 means use the full output width; for a 1080p output that is 1920 pixels.
    /// </summary>
    public double  TickerWidth     { get; set; } = 0;  // 0 = auto from OutputWidth
}
