/*
 * Manages advertisements. LoadAsync reads all ads and clients into an unfiltered cache of item
 * view models, and ApplyFilter copies the ones matching the status, category and client filters
 * into Ads. The selected item drives the CuePlayer preview. Edits made through an
 * AdvertisementItemViewModel change the entity in place, so SaveAsync only persists it and
 * reloads. Import asks the window for a client name through a callback, adds one ad per new file
 * with its duration, and reports counts; every action then reloads the list and reselects where it
 * can.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using DordaNia.Core.Audio.Engine;
using DordaNia.Core.Audio.Metadata;
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;

namespace DordaNia.UI.ViewModels.CommercialManager;

/// <summary>One entry of the client picker; the first one, "Todos los clientes", means no filter.</summary>
public sealed record ClientItem(string Name);

/// <summary>One ad of the list; its editable fields write straight into the entity that Save stores.</summary>
public sealed class AdvertisementItemViewModel : BaseViewModel
{
    /// <summary>
    /// Every setter below changes this wrapped entity directly. Edits persist only when Save stores
    /// them, and the next LoadAsync replaces the items with fresh ones.
    /// </summary>
    private readonly Advertisement _ad;
    public AdvertisementItemViewModel(Advertisement ad) => _ad = ad;
    public Advertisement GetAd() => _ad;

    /// <summary>
    /// Computed on each read from the entity's current fields, so an edited date or active flag
    /// shows up the next time it is read.
    /// </summary>
    public CommercialStatus Status => AdvertisementScheduler.GetStatus(_ad);
    /// <summary>
    /// Any other status falls through to "Inactivo".
    /// </summary>
    public string StatusLabel => Status switch
    {
        CommercialStatus.Active => "Activo", CommercialStatus.ExpiringSoon => "Por vencer",
        CommercialStatus.Scheduled => "Programado", CommercialStatus.Expired => "Vencido", _ => "Inactivo",
    };
    /// <summary>
    /// Shows the minutes component only: 95 s gives "1:35", and 1 h 2 min 5 s gives "2:05".
    /// </summary>
    public string DurationStr => _ad.Duration.ToString(@"m\:ss");

    public string Name { get => _ad.Name; set { _ad.Name = value; OnPropertyChanged(); } }
    public string Client { get => _ad.Client; set { _ad.Client = value; OnPropertyChanged(); } }
    /// <summary>
    /// The time of day is dropped, so the ad is valid from midnight of the picked day.
    /// </summary>
    public DateTime ValidFrom { get => _ad.ValidFrom; set { _ad.ValidFrom = value.Date; OnPropertyChanged(); } }
    /// <summary>The picked last day stays valid until its end.</summary>
    public DateTime ValidTo { get => _ad.ValidTo; set { _ad.ValidTo = value.Date.AddDays(1).AddTicks(-1); OnPropertyChanged(); } }
    public int Priority { get => _ad.Priority; set { _ad.Priority = value; OnPropertyChanged(); } }
    public bool IsActive { get => _ad.IsActive; set { _ad.IsActive = value; OnPropertyChanged(); } }
    public AdCategory Category { get => _ad.Category; set { _ad.Category = value; OnPropertyChanged(); } }
    public double CostPerPlay { get => _ad.CostPerPlay; set { _ad.CostPerPlay = value; OnPropertyChanged(); } }
    public string ClientPhone { get => _ad.ClientPhone; set { _ad.ClientPhone = value; OnPropertyChanged(); } }
    public string ClientEmail { get => _ad.ClientEmail; set { _ad.ClientEmail = value; OnPropertyChanged(); } }
    public string ClientContact { get => _ad.ClientContact; set { _ad.ClientContact = value; OnPropertyChanged(); } }
    public string ClientNotes { get => _ad.ClientNotes; set { _ad.ClientNotes = value; OnPropertyChanged(); } }

    private bool Day(DaysOfWeekFlags d) => _ad.AllowedDays.HasFlag(d);
    private void SetDay(DaysOfWeekFlags d, bool on, string name)
    {
        // Sets or clears one bit of the weekday mask and leaves the other days as they were.
        _ad.AllowedDays = on ? _ad.AllowedDays | d : _ad.AllowedDays & ~d;
        OnPropertyChanged(name);
    }
    public bool Monday    { get => Day(DaysOfWeekFlags.Monday);    set => SetDay(DaysOfWeekFlags.Monday, value, nameof(Monday)); }
    public bool Tuesday   { get => Day(DaysOfWeekFlags.Tuesday);   set => SetDay(DaysOfWeekFlags.Tuesday, value, nameof(Tuesday)); }
    public bool Wednesday { get => Day(DaysOfWeekFlags.Wednesday); set => SetDay(DaysOfWeekFlags.Wednesday, value, nameof(Wednesday)); }
    public bool Thursday  { get => Day(DaysOfWeekFlags.Thursday);  set => SetDay(DaysOfWeekFlags.Thursday, value, nameof(Thursday)); }
    public bool Friday    { get => Day(DaysOfWeekFlags.Friday);    set => SetDay(DaysOfWeekFlags.Friday, value, nameof(Friday)); }
    public bool Saturday  { get => Day(DaysOfWeekFlags.Saturday);  set => SetDay(DaysOfWeekFlags.Saturday, value, nameof(Saturday)); }
    public bool Sunday    { get => Day(DaysOfWeekFlags.Sunday);    set => SetDay(DaysOfWeekFlags.Sunday, value, nameof(Sunday)); }
}

/// <summary>
/// Gestor de comerciales: lista de anuncios filtrada por estado, categoría y cliente, edición y
/// guardado del anuncio elegido, importación de archivos como anuncios nuevos, borrado y preescucha.
/// </summary>
public sealed class CommercialManagerViewModel : BaseViewModel
{
    /// <summary>
    /// This is the first entry of Clients, and selecting it disables the client filter.
    /// </summary>
    public const string AllClients = "Todos los clientes";

    private readonly AdvertisementRepository _repo = new();
    /// <summary>
    /// Holds every loaded ad, unfiltered; Ads is rebuilt from it whenever a filter changes.
    /// </summary>
    private List<AdvertisementItemViewModel> _all = new();
    private AdvertisementItemViewModel? _selectedAd;
    private ClientItem? _selectedClient;
    private CommercialFilterType _statusFilter = CommercialFilterType.All;
    private AdCategory? _categoryFilter;
    private string _statusMessage = "";

    public CommercialManagerViewModel()
    {
        SaveCommand = new RelayCommand(async () => await SaveAsync(), () => SelectedAd != null);
        ImportCommand = new RelayCommand(async () => await ImportAsync());
        DeleteCommand = new RelayCommand(async () => await DeleteAsync(), () => SelectedAd != null);
        OpenBlockManagerCommand = new RelayCommand(() => OpenBlockManagerRequested?.Invoke());
        OpenReportCommand = new RelayCommand(() => OpenReportRequested?.Invoke());
        _ = LoadAsync();
    }

    public CuePlayer CuePlayer { get; } = new();
    public ObservableCollection<AdvertisementItemViewModel> Ads { get; } = new();
    public ObservableCollection<ClientItem> Clients { get; } = new();
    private static readonly KeyValuePair<AdCategory, string>[] CategoryNames =
    {
        new(AdCategory.Commercial, "Comercial"), new(AdCategory.StationId, "ID de emisora"),
        new(AdCategory.RadioTrailer, "Tráiler de radio"), new(AdCategory.OnAirPromo, "Promo en antena"),
    };
    public IReadOnlyList<KeyValuePair<AdCategory, string>> Categories => CategoryNames;
    /// <summary>
    /// A missing category gives the default pair, whose Value is null, so the enum name is shown
    /// instead.
    /// </summary>
    public static string CategoryLabel(AdCategory c) => CategoryNames.FirstOrDefault(p => p.Key == c).Value ?? c.ToString();

    /// <summary>Set by the window: they open the block manager and the playback report.</summary>
    public Action? OpenBlockManagerRequested { get; set; }
    public Action? OpenReportRequested { get; set; }
    /// <summary>Set by the window: asks the client of an import from a suggestion; null = cancelled.</summary>
    public Func<string, string?>? AskClientNameCallback { get; set; }

    public ICommand SaveCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand OpenBlockManagerCommand { get; }
    public ICommand OpenReportCommand { get; }

    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public bool HasSelection => SelectedAd != null;

    public AdvertisementItemViewModel? SelectedAd
    {
        get => _selectedAd;
        set
        {
            // SetProperty returns false for the same item, so reselecting it does not reload the
            // preview.
            if (!SetProperty(ref _selectedAd, value)) return;
            OnPropertyChanged(nameof(HasSelection));
            // A null selection loads null into the preview player.
            CuePlayer.Load(value?.GetAd().FilePath);
        }
    }

    public ClientItem? SelectedClient { get => _selectedClient; set { if (SetProperty(ref _selectedClient, value)) ApplyFilter(); } }
    public CommercialFilterType StatusFilter { get => _statusFilter; set { if (SetProperty(ref _statusFilter, value)) ApplyFilter(); } }
    public AdCategory? CategoryFilter { get => _categoryFilter; set { if (SetProperty(ref _categoryFilter, value)) ApplyFilter(); } }

    /// <summary>Reloads ads and clients, keeping the client picked and reselecting the ad with selectId.</summary>
    public async Task LoadAsync(int? selectId = null)
    {
        try
        {
            var ads = await _repo.GetAllAsync();
            var clients = await _repo.GetClientsAsync();
            _all = ads.Select(a => new AdvertisementItemViewModel(a)).ToList();
            var keep = _selectedClient?.Name;
            Clients.Clear();
            Clients.Add(new ClientItem(AllClients));
            foreach (var c in clients) Clients.Add(new ClientItem(c));
            // The backing field is set directly to skip the setter's ApplyFilter, which runs once
            // below instead. A client that no longer exists falls back to the all-clients entry.
            _selectedClient = Clients.FirstOrDefault(c => c.Name == keep) ?? Clients[0];
            OnPropertyChanged(nameof(SelectedClient));
            ApplyFilter();
            // The ad is reselected only if it passes the current filters; otherwise nothing is
            // selected.
            if (selectId != null) SelectedAd = Ads.FirstOrDefault(a => a.GetAd().Id == selectId);
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }

    private void ApplyFilter()
    {
        // The two enums are in different orders (the filter starts with All), so they match by name.
        var status = _statusFilter == CommercialFilterType.All ? (CommercialStatus?)null : Enum.Parse<CommercialStatus>(_statusFilter.ToString());
        var client = _selectedClient == null || _selectedClient.Name == AllClients ? null : _selectedClient.Name;
        // The selection is captured before Ads is rebuilt and kept only if the item is still
        // listed. Otherwise it becomes null, which also empties the preview.
        var selected = SelectedAd;
        Ads.Clear();
        foreach (var a in _all.Where(a => (status == null || a.Status == status)
                                       && (_categoryFilter == null || a.Category == _categoryFilter)
                                       && (client == null || a.Client == client)))
            Ads.Add(a);
        SelectedAd = selected != null && Ads.Contains(selected) ? selected : null;
    }

    private async Task SaveAsync()
    {
        // The entity already holds the edits made through the item, so saving only writes it and
        // reloads with it selected.
        if (SelectedAd?.GetAd() is not { } ad) return;
        try
        {
            await _repo.UpdateAsync(ad);
            StatusMessage = "Guardado correctamente";
            await LoadAsync(ad.Id);
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }

    private async Task ImportAsync()
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Title = "Importar comerciales",
            Filter = "Audio|*.mp3;*.wav;*.wma;*.aac;*.m4a;*.flac;*.ogg|Todos los archivos|*.*",
        };
        if (dlg.ShowDialog() != true) return;

        // The suggested client is the filtered client, else the selected ad's client, else an
        // empty string.
        var suggestion = _selectedClient is { Name: not AllClients } c ? c.Name : SelectedAd?.Client ?? "";
        // A missing callback or a null answer cancels the import before any file is read.
        if (AskClientNameCallback?.Invoke(suggestion) is not { } client) return;

        int added = 0, skipped = 0, failed = 0;
        int? lastId = null;
        foreach (var path in dlg.FileNames)
        {
            // Any exception for a file, from the repository or from the metadata reader, counts
            // that file as failed, and the loop moves on to the next one.
            try
            {
                // A file already stored under the same path is counted as skipped and is not
                // imported twice.
                if (await _repo.ExistsByPathAsync(path)) { skipped++; continue; }
                // Metadata is read on the thread pool so the UI thread stays free.
                var duration = await Task.Run(() => MetadataReader.ReadFromFile(path).Duration);
                lastId = await _repo.AddAsync(new Advertisement
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    Client = client.Trim(),
                    FilePath = path,
                    Duration = duration,
                });
                added++;
            }
            catch (Exception) { failed++; }
        }
        // Selects the last ad added. If none was added, lastId stays null and nothing is selected.
        await LoadAsync(lastId);
        // For five files with three new, one existing and one unreadable, the message is "3
        // importados, 1 ya existían, 1 no se pudieron leer". The failure part appears only when
        // failed is above 0.
        StatusMessage = $"{added} importados, {skipped} ya existían" + (failed > 0 ? $", {failed} no se pudieron leer" : "");
    }

    private async Task DeleteAsync()
    {
        if (SelectedAd?.GetAd() is not { } ad) return;
        if (MessageBox.Show($"¿Eliminar el comercial «{ad.Name}»?", "Eliminar comercial",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The preview is unloaded before the record is deleted, and the reload afterwards
            // leaves nothing selected.
            CuePlayer.Load(null);
            await _repo.DeleteAsync(ad.Id);
            StatusMessage = "Comercial eliminado";
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }
}
