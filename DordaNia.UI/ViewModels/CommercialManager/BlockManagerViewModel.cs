/*
 * Edits commercial blocks through one working CommercialBlock, _editing. Selecting a block or
 * running New calls EditAsync, which swaps _editing, resets the 24 hour toggles from the block's
 * schedule and loads its ads in stored order. The editor properties write straight into _editing.
 * SaveAsync turns the hour toggles into ScheduledTimes, stores the block and its ordered ads, then
 * reloads and reselects the block. Bumper options and the ad catalogue load once, while the block
 * list is rebuilt on every load, and errors go to StatusMessage rather than being thrown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;

namespace DordaNia.UI.ViewModels.CommercialManager;

/// <summary>One bumper choice: a jingle or sweeper track, or none (Id null).</summary>
public sealed record BumperOption(int? Id, string Name);

/// <summary>
/// Gestor de bloques comerciales: lista, alta, edición y borrado de bloques (días, horas, bumpers,
/// orden aleatorio, retardo, activo) y de sus anuncios en orden.
/// </summary>
public sealed class BlockManagerViewModel : BaseViewModel
{
    private readonly CommercialBlockRepository _repo = new();
    /// <summary>
    /// This is the block under edit. EditAsync replaces it and later compares against it to detect
    /// a newer selection.
    /// </summary>
    private CommercialBlock _editing = new();
    private CommercialBlockViewModel? _selectedBlock;
    private Advertisement? _selectedBlockAd;
    private Advertisement? _selectedAvailableAd;
    private string _statusMessage = "";

    public BlockManagerViewModel()
    {
        // Hours[h] holds hour h, and EditAsync relies on this when it indexes the list by hour.
        for (int h = 0; h < 24; h++) Hours.Add(new HourSelectionViewModel(h));
        NewCommand = new RelayCommand(() => SelectedBlock = null);
        SaveCommand = new RelayCommand(async () => await SaveAsync());
        // Only a stored block, one whose Id is not 0, can be deleted.
        DeleteCommand = new RelayCommand(async () => await DeleteAsync(), () => _editing.Id != 0);
        // Each ad can be added only once: the command is disabled when an ad with the same Id is
        // already in the block.
        AddAdCommand = new RelayCommand(() => BlockAds.Add(SelectedAvailableAd!), () => SelectedAvailableAd is { } a && BlockAds.All(b => b.Id != a.Id));
        RemoveAdCommand = new RelayCommand(() => BlockAds.Remove(SelectedBlockAd!), () => SelectedBlockAd != null);
        // Enabled only when the move stays within the list bounds.
        MoveUpCommand = new RelayCommand(() => Move(-1), () => SelectedBlockAd != null && BlockAds.IndexOf(SelectedBlockAd) > 0);
        MoveDownCommand = new RelayCommand(() => Move(1), () => SelectedBlockAd != null && BlockAds.IndexOf(SelectedBlockAd) < BlockAds.Count - 1);
        // Not awaited, because LoadAsync catches its own errors into StatusMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<CommercialBlockViewModel> Blocks { get; } = new();
    public ObservableCollection<HourSelectionViewModel> Hours { get; } = new();
    public ObservableCollection<BumperOption> Bumpers { get; } = new();
    public ObservableCollection<Advertisement> AllAds { get; } = new();
    /// <summary>The edited block's ads in broadcast order.</summary>
    public ObservableCollection<Advertisement> BlockAds { get; } = new();

    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand AddAdCommand { get; }
    public ICommand RemoveAdCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }

    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public Advertisement? SelectedBlockAd { get => _selectedBlockAd; set => SetProperty(ref _selectedBlockAd, value); }
    public Advertisement? SelectedAvailableAd { get => _selectedAvailableAd; set => SetProperty(ref _selectedAvailableAd, value); }

    /// <summary>Picking a block loads it into the editor; null starts a new block.</summary>
    public CommercialBlockViewModel? SelectedBlock
    {
        get => _selectedBlock;
        set
        {
            _selectedBlock = value;
            // Not awaited, so the editor fields reset synchronously and the block's ads arrive
            // later.
            _ = EditAsync(value?.GetBlock() ?? new CommercialBlock());
        }
    }

    // ── Editor fields (write into the edited block) ──────────────────────────
    private void Set(Action apply, [CallerMemberName] string? name = null) { apply(); OnPropertyChanged(name); }

    public string Name { get => _editing.Name; set => Set(() => _editing.Name = value); }
    public bool ShuffleAds { get => _editing.ShuffleAds; set => Set(() => _editing.ShuffleAds = value); }
    public bool DelayEnabled { get => _editing.DelayEnabled; set => Set(() => _editing.DelayEnabled = value); }
    public int DelayMinFrom { get => _editing.DelayMinFrom; set => Set(() => _editing.DelayMinFrom = value); }
    public int DelayMinTo { get => _editing.DelayMinTo; set => Set(() => _editing.DelayMinTo = value); }
    public bool IsActive { get => _editing.IsActive; set => Set(() => _editing.IsActive = value); }
    public BumperOption? IntroBumper
    {
        // Matches by track Id, so a null IntroBumperTrackId selects the "(ninguno)" option, and an
        // Id not among the options yields null.
        get => Bumpers.FirstOrDefault(b => b.Id == _editing.IntroBumperTrackId);
        // A null value is ignored; the bumper is cleared by picking the option whose Id is null.
        set { if (value != null) Set(() => _editing.IntroBumperTrackId = value.Id); }
    }
    public BumperOption? OutroBumper
    {
        get => Bumpers.FirstOrDefault(b => b.Id == _editing.OutroBumperTrackId);
        set { if (value != null) Set(() => _editing.OutroBumperTrackId = value.Id); }
    }

    private bool Day(DaysOfWeekFlags d) => _editing.Days.HasFlag(d);
    private void SetDay(DaysOfWeekFlags d, bool on, [CallerMemberName] string? name = null) =>
        Set(() => _editing.Days = on ? _editing.Days | d : _editing.Days & ~d, name);
    public bool Monday    { get => Day(DaysOfWeekFlags.Monday);    set => SetDay(DaysOfWeekFlags.Monday, value); }
    public bool Tuesday   { get => Day(DaysOfWeekFlags.Tuesday);   set => SetDay(DaysOfWeekFlags.Tuesday, value); }
    public bool Wednesday { get => Day(DaysOfWeekFlags.Wednesday); set => SetDay(DaysOfWeekFlags.Wednesday, value); }
    public bool Thursday  { get => Day(DaysOfWeekFlags.Thursday);  set => SetDay(DaysOfWeekFlags.Thursday, value); }
    public bool Friday    { get => Day(DaysOfWeekFlags.Friday);    set => SetDay(DaysOfWeekFlags.Friday, value); }
    public bool Saturday  { get => Day(DaysOfWeekFlags.Saturday);  set => SetDay(DaysOfWeekFlags.Saturday, value); }
    public bool Sunday    { get => Day(DaysOfWeekFlags.Sunday);    set => SetDay(DaysOfWeekFlags.Sunday, value); }

    // ── Loading ──────────────────────────────────────────────────────────────
    private async Task LoadAsync(int? selectId = null)
    {
        try
        {
            // Bumpers and AllAds are filled only on the first load, so later reloads keep the same
            // options and catalogue.
            if (Bumpers.Count == 0)
            {
                var cats = await new CategoryRepository().GetAllAsync();
                // The bumper candidates are the tracks of every Jingle or Sweeper category.
                var tracks = await new TrackRepository().GetByCategoryIdsAsync(
                    cats.Where(c => c.Type is CategoryType.Jingle or CategoryType.Sweeper).Select(c => c.Id));
                Bumpers.Add(new BumperOption(null, "(ninguno)"));
                foreach (var t in tracks)
                    Bumpers.Add(new BumperOption(t.Id, t.Artist.Length > 0 ? $"{t.Artist} – {t.Title}" : t.Title));
                foreach (var a in await new AdvertisementRepository().GetAllAsync()) AllAds.Add(a);
            }
            Blocks.Clear();
            foreach (var b in await _repo.GetAllAsync()) Blocks.Add(new CommercialBlockViewModel(b));
            // With no selectId no block matches, so SelectedBlock becomes null and the editor
            // opens a fresh empty block.
            SelectedBlock = Blocks.FirstOrDefault(b => b.Id == selectId);
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }

    private async Task EditAsync(CommercialBlock block)
    {
        _editing = block;
        // Every hour is cleared before the block's own hours are set, so no toggle carries over
        // from the previous block.
        foreach (var h in Hours) h.IsSelected = false;
        foreach (var h in HoursOf(block)) Hours[h].IsSelected = true;
        BlockAds.Clear();
        // An empty name raises PropertyChanged for every property, which refreshes all editor
        // bindings at once.
        OnPropertyChanged(string.Empty);
        // A new block has nothing stored yet, so its ad list stays empty.
        if (block.Id == 0) return;
        try
        {
            // Read with the stored order: GetBlockAdsAsync shuffles a ShuffleAds block.
            var full = await _repo.GetByIdWithItemsAsync(block.Id);
            if (_editing != block || full == null) return; // another block was picked meanwhile
            // The ads are listed by their stored Position.
            foreach (var i in full.Items.OrderBy(i => i.Position)) BlockAds.Add(i.Ad);
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }

    /// <summary>The hours of ScheduledTimes; StartTime's hour when it holds none, as the block then fires at StartTime.</summary>
    private static IEnumerable<int> HoursOf(CommercialBlock b)
    {
        try
        {
            // Entries that do not parse as HH:mm are dropped and repeated hours collapse, so
            // ["08:00","08:30","x"] gives [8]. A JSON null gives an empty list and malformed JSON
            // is caught; both end in the StartTime fallback.
            var hours = (JsonSerializer.Deserialize<List<string?>>(b.ScheduledTimes) ?? new())
                .Select(s => TimeOnly.TryParseExact(s, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t.Hour : -1)
                .Where(h => h >= 0).Distinct().ToList();
            if (hours.Count > 0) return hours;
        }
        catch (JsonException) { }
        return new[] { b.StartTime.Hour };
    }

    // ── Actions ──────────────────────────────────────────────────────────────
    private void Move(int delta)
    {
        var ad = SelectedBlockAd!;
        int i = BlockAds.IndexOf(ad);
        // ObservableCollection.Move shifts the item in place, and the selection is set again so it
        // stays on the moved ad.
        BlockAds.Move(i, i + delta);
        SelectedBlockAd = ad;
    }

    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(_editing.Name)) { StatusMessage = "Escribe un nombre para el bloque"; return; }
        var hours = Hours.Where(h => h.IsSelected).Select(h => h.Hour).ToList();
        // Hours are stored as whole-hour strings: toggles 8 and 14 become ["08:00","14:00"], which
        // HoursOf reads back into the same toggles.
        _editing.ScheduledTimes = JsonSerializer.Serialize(hours.Select(h => $"{h:D2}:00"));
        // The hours follow the ascending toggle order, so StartTime takes the earliest one. With
        // no hour selected, StartTime is left unchanged and ScheduledTimes is an empty array.
        if (hours.Count > 0) _editing.StartTime = new TimeOnly(hours[0], 0);
        // Positions are 1-based and follow the current on-screen order.
        var items = BlockAds.Select((a, i) => new BlockItem { AdvertisementId = a.Id, Position = i + 1 }).ToList();
        try
        {
            int id = _editing.Id;
            // A new block gets its Id from AddAsync, and that Id is then used for the items and
            // for reselecting the block.
            if (id == 0) id = await _repo.AddAsync(_editing);
            else await _repo.UpdateAsync(_editing);
            // The items are stored after the block, so a new block already has its Id by then.
            await _repo.SaveBlockItemsAsync(id, items);
            StatusMessage = "Bloque guardado";
            // Reloading rebuilds Blocks and reselects the saved block, which runs EditAsync again.
            await LoadAsync(id);
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }

    private async Task DeleteAsync()
    {
        if (MessageBox.Show($"¿Eliminar el bloque «{_editing.Name}»?", "Eliminar bloque",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await _repo.DeleteAsync(_editing.Id);
            StatusMessage = "Bloque eliminado";
            // Reloading without an Id leaves nothing selected, so the editor falls back to a new
            // empty block.
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }
}
