using System.Collections.ObjectModel;
using System.Windows.Input;
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;
using DordaNia.UI.Services;

namespace DordaNia.UI.ViewModels.PlaybackHistory;

/// <summary>One logged play; PlayedAt is shown in local time.</summary>
public sealed record PlaybackHistoryRow(string Date, string Time, string Artist, string Title,
                                        string ItemType, string Category, string Duration)
{
    public static PlaybackHistoryRow From(TrackPlayLog l)
    {
        // SQLite gives PlayedAt back without a kind; it was stored as UTC.
        var local = DateTime.SpecifyKind(l.PlayedAt, DateTimeKind.Utc).ToLocalTime();
        return new(local.ToString("dd/MM/yyyy"), TimeFormat.Long(local), l.Artist, l.Title,
                   l.ItemType, l.CategoryName, $"{l.DurationSec / 60}:{l.DurationSec % 60:D2}");
    }
}

public sealed class PlaybackHistoryViewModel : BaseViewModel
{
    /// <summary>The repository reads "Todos" as no type filter.</summary>
    public const string AllTypes = "Todos";

    private readonly TrackPlayLogRepository _repo = new();
    private DateTime _from = DateTime.Today;
    private DateTime _to = DateTime.Today;
    private string _itemType = AllTypes;
    private string _searchText = "";
    private string _statusMessage = "";

    public ObservableCollection<PlaybackHistoryRow> Rows { get; } = new();
    public string[] ItemTypes { get; } = [AllTypes, .. Enum.GetNames<PlayoutItemType>()];

    public DateTime From { get => _from; set => SetProperty(ref _from, value.Date); }
    public DateTime To   { get => _to;   set => SetProperty(ref _to, value.Date); }
    public string ItemType   { get => _itemType;   set => SetProperty(ref _itemType, value); }
    public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public int Count => Rows.Count;

    public ICommand RefreshCommand { get; }

    public PlaybackHistoryViewModel()
    {
        RefreshCommand = new RelayCommand(async () => await RefreshAsync());
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        try
        {
            // To covers its whole day.
            var logs = await _repo.GetLogsAsync(From, To.AddDays(1).AddTicks(-1), ItemType, SearchText);
            Rows.Clear();
            foreach (var l in logs) Rows.Add(PlaybackHistoryRow.From(l));
            StatusMessage = "";
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        OnPropertyChanged(nameof(Count));
    }
}
