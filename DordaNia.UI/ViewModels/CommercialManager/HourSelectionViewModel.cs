/*
 * Holds one hour of the day and whether its checkbox is checked; SetProperty raises change
 * notification when the selection changes.
 */
using DordaNia.UI.Services;

namespace DordaNia.UI.ViewModels.CommercialManager;

/// <summary>
/// Simple ViewModel for hour selection checkboxes.
/// </summary>
public class HourSelectionViewModel : BaseViewModel
{
    private bool _isSelected;

    public int Hour { get; }
    /// <summary>
    /// In 12-hour mode, 0 gives "12a" and 13 gives "1p"; otherwise, 7 gives "07".
    /// </summary>
    public string Label => TimeFormat.Use12H
        ? $"{(Hour % 12 == 0 ? 12 : Hour % 12)}{(Hour < 12 ? "a" : "p")}"
        : $"{Hour:D2}";
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public HourSelectionViewModel(int hour)
    {
        Hour = hour;
    }
}
