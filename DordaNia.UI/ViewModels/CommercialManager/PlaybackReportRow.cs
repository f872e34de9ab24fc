/*
 * Carries one playback report row, with each field held as text except CostValue, which keeps the
 * cost as a number alongside its display string CostFormatted.
 */
namespace DordaNia.UI.ViewModels.CommercialManager;

public class PlaybackReportRow
{
    public string Date { get; init; } = "";
    public string Time { get; init; } = "";
    public string AdName { get; init; } = "";
    public string Client { get; init; } = "";
    public string Duration { get; init; } = "";
    public string Category { get; init; } = "";
    public double CostValue { get; init; }
    public string CostFormatted { get; init; } = "";
}
