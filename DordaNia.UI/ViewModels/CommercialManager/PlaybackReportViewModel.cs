/*
 * Builds a play report from the playback log for one client or all of them over a whole-day date
 * range. On construction it fills the client list and runs the first report. GenerateCommand
 * re-runs the query with the current selection and rebuilds Rows. TotalPlays and TotalCost are
 * worked out from Rows once Rows has been filled. Any failure shows up in StatusMessage, and the
 * previous rows are left on screen.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using DordaNia.Data.Repositories;
using DordaNia.UI.Services;

namespace DordaNia.UI.ViewModels.CommercialManager;

/// <summary>
/// Informe de emisiones: las emisiones registradas de comerciales de un cliente (o de todos) entre
/// dos fechas, con el total de emisiones y su coste (coste por emisión del anuncio).
/// </summary>
public sealed class PlaybackReportViewModel : BaseViewModel
{
    private readonly PlaybackLogRepository _repo = new();
    /// <summary>
    /// Starts on the all-clients label, which LoadAsync puts first in Clients.
    /// </summary>
    private string _selectedClient = CommercialManagerViewModel.AllClients;
    /// <summary>
    /// The default range is the current month up to today. For example, on the 17th it runs from
    /// the 1st to the 17th.
    /// </summary>
    private DateTime _fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _toDate = DateTime.Today;
    private int _totalPlays;
    private double _totalCost;
    private string _statusMessage = "";

    public PlaybackReportViewModel()
    {
        GenerateCommand = new RelayCommand(async () => await GenerateAsync());
        // Not awaited: LoadAsync catches its own exceptions and reports them in StatusMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<string> Clients { get; } = new();
    public ObservableCollection<PlaybackReportRow> Rows { get; } = new();
    public ICommand GenerateCommand { get; }

    public string SelectedClient { get => _selectedClient; set => SetProperty(ref _selectedClient, value); }
    /// <summary>
    /// The setter drops the time part, so both bounds are always midnight of their day.
    /// </summary>
    public DateTime FromDate { get => _fromDate; set => SetProperty(ref _fromDate, value.Date); }
    /// <summary>Inclusive: the whole last day counts.</summary>
    public DateTime ToDate { get => _toDate; set => SetProperty(ref _toDate, value.Date); }
    public int TotalPlays { get => _totalPlays; private set => SetProperty(ref _totalPlays, value); }
    /// <summary>
    /// TotalCostFormatted is computed from TotalCost, so its change is raised here as well.
    /// </summary>
    public double TotalCost { get => _totalCost; private set { SetProperty(ref _totalCost, value); OnPropertyChanged(nameof(TotalCostFormatted)); } }
    public string TotalCostFormatted => TotalCost.ToString("N2", CultureInfo.CurrentCulture);
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    private async Task LoadAsync()
    {
        try
        {
            Clients.Add(CommercialManagerViewModel.AllClients);
            foreach (var c in await _repo.GetLoggedClientsAsync()) Clients.Add(c);
            // Raised again after Clients is filled, so a bound selector can show the value that
            // was set before the list held it.
            OnPropertyChanged(nameof(SelectedClient));
            await GenerateAsync();
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }

    private async Task GenerateAsync()
    {
        // The upper bound is the last tick of ToDate. If ToDate is midnight of the 10th,
        // AddDays(1) gives midnight of the 11th and AddTicks(-1) gives 23:59:59.9999999 of the
        // 10th.
        try
        {
            // The repository reads the bounds as local time and treats the all-clients label as no filter.
            var logs = await _repo.GetLogsAsync(_selectedClient, _fromDate, _toDate.AddDays(1).AddTicks(-1));
            // Rows is cleared only after the query succeeds, so a failed query leaves the old
            // report in place.
            Rows.Clear();
            foreach (var l in logs)
            {
                // PlayedAt is stored in UTC and comes back without a kind.
                var at = DateTime.SpecifyKind(l.PlayedAt, DateTimeKind.Utc).ToLocalTime();
                // CostValue keeps the number for the sum, and CostFormatted is the display text in
                // the user's culture.
                Rows.Add(new PlaybackReportRow
                {
                    Date = at.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    Time = TimeFormat.Long(at),
                    AdName = l.Ad.Name,
                    Client = l.Ad.Client,
                    Duration = l.Ad.Duration.ToString(@"m\:ss"),
                    Category = CommercialManagerViewModel.CategoryLabel(l.Ad.Category),
                    CostValue = l.Ad.CostPerPlay,
                    CostFormatted = l.Ad.CostPerPlay.ToString("N2", CultureInfo.CurrentCulture),
                });
            }
            // Each log row is one play, so the row count is the play total.
            TotalPlays = Rows.Count;
            TotalCost = Rows.Sum(r => r.CostValue);
            // A successful run clears any earlier error.
            StatusMessage = "";
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }
}
