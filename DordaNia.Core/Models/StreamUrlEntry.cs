namespace DordaNia.Core.Models;

/// <summary>
/// A URL stream the station can relay. Date ("yyyy-MM-dd") names a single day; empty means the
/// weekday flags and the StartTime–EndTime window ("HH:mm") apply.
/// </summary>
public class StreamUrlEntry
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string StartTime { get; set; } = "00:00";
    public string EndTime { get; set; } = "23:59";
    public bool Monday { get; set; } = true;
    public bool Tuesday { get; set; } = true;
    public bool Wednesday { get; set; } = true;
    public bool Thursday { get; set; } = true;
    public bool Friday { get; set; } = true;
    public bool Saturday { get; set; } = true;
    public bool Sunday { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
}
