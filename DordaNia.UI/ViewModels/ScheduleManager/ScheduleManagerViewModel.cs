using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;
using DordaNia.UI.Services;

namespace DordaNia.UI.ViewModels.ScheduleManager;

/// <summary>
/// Gestor de la programación: las franjas de cada día de la semana, las rotaciones con sus
/// elementos y reglas de separación, y los días forzados.
/// </summary>
public class ScheduleManagerViewModel : BaseViewModel
{
    private readonly ScheduleBlockRepository _blockRepo = new();
    private readonly RotationRepository _rotRepo = new();
    private readonly ForcedDayRepository _forcedRepo = new();
    private readonly CategoryRepository _catRepo = new();
    private readonly TrackRepository _trackRepo = new();
    private readonly AdvertisementRepository _adRepo = new();

    private static readonly DayOfWeek[] Week =
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
    };

    private List<Category> _cats = new();
    private List<CategoryPickerViewModel> _allCats = new();
    private string _status = "";

    /// <summary>Pregunta sí/no al usuario; la ventana lo asigna (sin ventana, todo se confirma).</summary>
    public Func<string, bool> Confirm { get; set; } = _ => true;

    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public ScheduleManagerViewModel()
    {
        NewSlotCommand      = new RelayCommand(() => SelectedSlot = null);
        SaveSlotCommand     = Cmd(SaveSlotAsync);
        DeleteSlotCommand   = Cmd(DeleteSlotAsync);
        CopyDayCommand      = Cmd(CopyDayAsync);
        NewRotationCommand  = Cmd(async () => await LoadRotationsAsync(await _rotRepo.AddAsync(new Rotation { Name = "Nueva rotación" })));
        SaveRotationCommand = Cmd(SaveRotationAsync);
        DeleteRotationCommand = Cmd(DeleteRotationAsync);
        AddCategoryElementCommand = new RelayCommand(AddCategoryElement);
        AddFileElementCommand = new RelayCommand(AddFileElement);
        MoveElementUpCommand   = new RelayCommand(() => MoveElement(-1));
        MoveElementDownCommand = new RelayCommand(() => MoveElement(1));
        RemoveElementCommand   = new RelayCommand(() => { if (SelectedElement != null) Elements.Remove(SelectedElement); });
        SearchCommand       = Cmd(SearchAsync);
        NewForcedDayCommand = new RelayCommand(() => SelectedForcedDay = null);
        SaveForcedDayCommand   = Cmd(SaveForcedDayAsync);
        DeleteForcedDayCommand = Cmd(DeleteForcedDayAsync);
    }

    /// <summary>Carga categorías, rotaciones, días forzados y la semana, y selecciona hoy.</summary>
    public Task LoadAsync() => Run(async () =>
    {
        _cats = await _catRepo.GetAllAsync();
        _allCats = _cats.Select(c => new CategoryPickerViewModel(c.Id, c.Name, c.Color)).ToList();
        SelectedElemType = ElemTypes[0];
        await LoadRotationsAsync(null);
        await LoadForcedDaysAsync(0);
        var counts = await _blockRepo.GetCountsPerDayAsync();
        Days.Clear();
        foreach (var d in Week) Days.Add(new DayItemViewModel(d, counts.GetValueOrDefault(d)));
        SelectedDay = Days.First(d => d.Day == DateTime.Today.DayOfWeek);
    });

    // ── Semana y franjas ─────────────────────────────────────────

    public ObservableCollection<DayItemViewModel> Days { get; } = new();
    public ObservableCollection<ScheduleBlockItemViewModel> Slots { get; } = new();
    public ObservableCollection<CopyDayCheckItem> CopyDays { get; } = new();
    public ObservableCollection<RotationPickerItem> RotationPicker { get; } = new();
    /// <summary>Tipos de franja con la etiqueta que muestra la lista.</summary>
    public Dictionary<BlockType, string> BlockTypes { get; } =
        Enum.GetValues<BlockType>().ToDictionary(t => t, t => new ScheduleBlockItemViewModel(new ScheduleBlock { Type = t }).TypeLabel);

    private DayItemViewModel? _selectedDay;
    public DayItemViewModel? SelectedDay
    {
        get => _selectedDay;
        set { if (SetProperty(ref _selectedDay, value)) _ = Run(() => LoadDayAsync(0)); }
    }

    private ScheduleBlockItemViewModel? _selectedSlot;
    /// <summary>Al cambiar, el editor toma los valores de la franja (o los de una nueva si es null).</summary>
    public ScheduleBlockItemViewModel? SelectedSlot
    {
        get => _selectedSlot;
        set
        {
            _selectedSlot = value; OnPropertyChanged();
            var b = value?.GetBlock() ?? new ScheduleBlock { StartTime = new TimeOnly(8, 0), EndTime = new TimeOnly(9, 0) };
            SlotName = b.Name; SlotStart = b.StartTime.ToString("HH:mm", CultureInfo.InvariantCulture); SlotEnd = b.EndTime.ToString("HH:mm", CultureInfo.InvariantCulture);
            SlotType = b.Type; SlotRotation = RotationPicker.FirstOrDefault(r => r.Id == b.RotationId);
            SlotPriority = b.Priority; SlotActive = b.IsActive;
        }
    }

    private string _slotName = "", _slotStart = "", _slotEnd = "";
    private BlockType _slotType;
    private RotationPickerItem? _slotRotation;
    private int _slotPriority;
    private bool _slotActive = true;
    public string SlotName  { get => _slotName;  set => SetProperty(ref _slotName, value); }
    public string SlotStart { get => _slotStart; set => SetProperty(ref _slotStart, value); }
    public string SlotEnd   { get => _slotEnd;   set => SetProperty(ref _slotEnd, value); }
    public BlockType SlotType { get => _slotType; set => SetProperty(ref _slotType, value); }
    public RotationPickerItem? SlotRotation { get => _slotRotation; set => SetProperty(ref _slotRotation, value); }
    public int  SlotPriority { get => _slotPriority; set => SetProperty(ref _slotPriority, value); }
    public bool SlotActive   { get => _slotActive;   set => SetProperty(ref _slotActive, value); }

    public ICommand NewSlotCommand { get; }
    public ICommand SaveSlotCommand { get; }
    public ICommand DeleteSlotCommand { get; }
    public ICommand CopyDayCommand { get; }

    /// <summary>Refresca los contadores de la semana y las franjas del día elegido.</summary>
    private async Task LoadDayAsync(int selectId)
    {
        var counts = await _blockRepo.GetCountsPerDayAsync();
        foreach (var d in Days) d.BlockCount = counts.GetValueOrDefault(d.Day);
        if (SelectedDay is not { } day) return;
        var blocks = await _blockRepo.GetByDayAsync(day.Day);
        if (day != SelectedDay) return;   // se eligió otro día mientras tanto
        Slots.Clear();
        foreach (var b in blocks) Slots.Add(new ScheduleBlockItemViewModel(b));
        CopyDays.Clear();
        foreach (var d in Days.Where(d => d != day)) CopyDays.Add(new CopyDayCheckItem(d.Day, d.DayName));
        SelectedSlot = Slots.FirstOrDefault(s => s.Id == selectId);
    }

    private async Task SaveSlotAsync()
    {
        if (SelectedDay is not { } day) return;
        if (SlotName.Trim().Length == 0 || !TryTime(SlotStart, out var start) || !TryTime(SlotEnd, out var end))
        { Status = "Indica un nombre y las horas de inicio y fin (HH:mm)."; return; }
        var b = SelectedSlot?.GetBlock() ?? new ScheduleBlock { DayOfWeek = day.Day };
        b.Name = SlotName.Trim(); b.StartTime = start; b.EndTime = end; b.Type = SlotType;
        b.RotationId = SlotRotation?.Id; b.Priority = SlotPriority; b.IsActive = SlotActive;
        if (b.Id == 0) await _blockRepo.AddAsync(b); else await _blockRepo.UpdateAsync(b);
        await LoadDayAsync(b.Id);
        Status = "Franja guardada.";
    }

    private async Task DeleteSlotAsync()
    {
        if (SelectedSlot is not { } s || !Confirm($"¿Eliminar la franja «{s.Name}»?")) return;
        await _blockRepo.DeleteAsync(s.Id);
        await LoadDayAsync(0);
    }

    private async Task CopyDayAsync()
    {
        var targets = CopyDays.Where(c => c.IsChecked).Select(c => c.Day).ToList();
        if (SelectedDay is not { } day || targets.Count == 0) return;
        if (!Confirm($"La programación de los días marcados se sustituirá por la del {day.DayName}. ¿Continuar?")) return;
        await _blockRepo.CopyDayToAsync(day.Day, targets);
        await LoadDayAsync(0);
        Status = $"{day.DayName} copiado a {targets.Count} día(s).";
    }

    private static bool TryTime(string s, out TimeOnly t) =>
        TimeOnly.TryParseExact(s.Trim(), new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out t);

    // ── Rotaciones ───────────────────────────────────────────────

    public ObservableCollection<RotationItemViewModel> Rotations { get; } = new();
    public ObservableCollection<RotationElementItemVm> Elements { get; } = new();
    public ObservableCollection<CategoryPickerViewModel> PickerCategories { get; } = new();
    public ObservableCollection<ElemSearchResultVm> SearchResults { get; } = new();
    public List<ElemTypeItem> ElemTypes { get; } = new()
    {
        new("Música", CategoryType.Music), new("Jingles", CategoryType.Jingle), new("Cortinillas", CategoryType.Sweeper),
        new("Voz", CategoryType.Voice), new("Noticias", CategoryType.News)
    };

    private RotationItemViewModel? _selectedRotation;
    /// <summary>Al cambiar, el editor toma los datos y los elementos de la rotación.</summary>
    public RotationItemViewModel? SelectedRotation
    {
        get => _selectedRotation;
        set
        {
            _selectedRotation = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasRotation));
            var r = value?.Model ?? new Rotation();
            RotName = r.Name; RotDesc = r.Description;
            MinHoursArtist = r.MinHoursBetweenSameArtist; MinHoursSong = r.MinHoursBetweenSameSong; MinSongsArtist = r.MinSongsBetweenSameArtist;
            Elements.Clear();
            foreach (var e in r.Elements.OrderBy(e => e.Position)) Elements.Add(new RotationElementItemVm(e, _allCats));
        }
    }
    public bool HasRotation => SelectedRotation != null;

    private string _rotName = "", _rotDesc = "", _searchText = "";
    private int _minHoursArtist, _minHoursSong, _minSongsArtist;
    public string RotName { get => _rotName; set => SetProperty(ref _rotName, value); }
    public string RotDesc { get => _rotDesc; set => SetProperty(ref _rotDesc, value); }
    public int MinHoursArtist { get => _minHoursArtist; set => SetProperty(ref _minHoursArtist, value); }
    public int MinHoursSong   { get => _minHoursSong;   set => SetProperty(ref _minHoursSong, value); }
    public int MinSongsArtist { get => _minSongsArtist; set => SetProperty(ref _minSongsArtist, value); }
    public string SearchText  { get => _searchText;     set => SetProperty(ref _searchText, value); }

    private RotationElementItemVm? _selectedElement;
    public RotationElementItemVm? SelectedElement { get => _selectedElement; set => SetProperty(ref _selectedElement, value); }
    private CategoryPickerViewModel? _selectedPickerCategory;
    public CategoryPickerViewModel? SelectedPickerCategory { get => _selectedPickerCategory; set => SetProperty(ref _selectedPickerCategory, value); }
    private ElemSearchResultVm? _selectedSearchResult;
    public ElemSearchResultVm? SelectedSearchResult { get => _selectedSearchResult; set => SetProperty(ref _selectedSearchResult, value); }

    private ElemTypeItem? _selectedElemType;
    /// <summary>El tipo elegido limita las categorías que ofrece el selector.</summary>
    public ElemTypeItem? SelectedElemType
    {
        get => _selectedElemType;
        set
        {
            if (!SetProperty(ref _selectedElemType, value)) return;
            PickerCategories.Clear();
            foreach (var c in _cats.Where(c => c.Type == value?.Type)) PickerCategories.Add(new CategoryPickerViewModel(c.Id, c.Name, c.Color));
            SelectedPickerCategory = PickerCategories.FirstOrDefault();
        }
    }

    public ICommand NewRotationCommand { get; }
    public ICommand SaveRotationCommand { get; }
    public ICommand DeleteRotationCommand { get; }
    public ICommand AddCategoryElementCommand { get; }
    public ICommand AddFileElementCommand { get; }
    public ICommand MoveElementUpCommand { get; }
    public ICommand MoveElementDownCommand { get; }
    public ICommand RemoveElementCommand { get; }
    public ICommand SearchCommand { get; }

    /// <summary>
    /// Recarga las rotaciones y el selector de rotación (primero "sin rotación"), conservando lo
    /// elegido en los editores de franja y de día forzado.
    /// </summary>
    private async Task LoadRotationsAsync(int? selectId)
    {
        var list = await _rotRepo.GetAllAsync();
        int? slotRot = SlotRotation?.Id, fdRot = FdRotation?.Id;
        RotationPicker.Clear();
        RotationPicker.Add(new RotationPickerItem(null, LocalizationService.Get("str_sched_no_rotation_name")));
        foreach (var r in list) RotationPicker.Add(new RotationPickerItem(r.Id, r.Name));
        SlotRotation = RotationPicker.FirstOrDefault(p => p.Id == slotRot);
        FdRotation = RotationPicker.FirstOrDefault(p => p.Id == fdRot);
        Rotations.Clear();
        foreach (var r in list) Rotations.Add(new RotationItemViewModel(r));
        SelectedRotation = Rotations.FirstOrDefault(r => r.Id == selectId);
    }

    private async Task SaveRotationAsync()
    {
        if (SelectedRotation is not { } sel) return;
        if (RotName.Trim().Length == 0) { Status = "La rotación necesita un nombre."; return; }
        var r = sel.Model;
        r.Name = RotName.Trim(); r.Description = RotDesc.Trim();
        r.MinHoursBetweenSameArtist = MinHoursArtist; r.MinHoursBetweenSameSong = MinHoursSong; r.MinSongsBetweenSameArtist = MinSongsArtist;
        await _rotRepo.UpdateMetaAsync(r);
        await _rotRepo.SaveElementsAsync(r.Id, Elements.Select(e => new RotationElement
            { ElementType = e.ElementType, CategoryId = e.CategoryId, FilePath = e.FilePath, Label = e.Label }).ToList());
        await LoadRotationsAsync(r.Id);
        Status = "Rotación guardada.";
    }

    private async Task DeleteRotationAsync()
    {
        if (SelectedRotation is not { } sel) return;
        if (!Confirm($"¿Eliminar la rotación «{sel.Name}»?")) return;
        await _rotRepo.DeleteAsync(sel.Id);
        await LoadRotationsAsync(null);
    }

    private void AddCategoryElement()
    {
        if (SelectedRotation == null || SelectedPickerCategory is not { } c) return;
        Elements.Add(new RotationElementItemVm(new RotationElement { ElementType = RotationElementType.Category, CategoryId = c.Id }, _allCats));
    }

    private void AddFileElement()
    {
        if (SelectedRotation == null || SelectedSearchResult is not { } f) return;
        Elements.Add(new RotationElementItemVm(new RotationElement { ElementType = RotationElementType.File, FilePath = f.FilePath, Label = f.Label }, _allCats));
    }

    private void MoveElement(int delta)
    {
        if (SelectedElement is not { } el) return;
        int i = Elements.IndexOf(el), j = i + delta;
        if (j < 0 || j >= Elements.Count) return;
        Elements.Move(i, j);
        SelectedElement = el;
    }

    /// <summary>Busca en los temas (título, artista, álbum) y en los anuncios (nombre, cliente).</summary>
    private async Task SearchAsync()
    {
        var q = SearchText.Trim();
        SearchResults.Clear();
        if (q.Length == 0) return;
        var tracks = await _trackRepo.SearchAsync(q);
        var ads = (await _adRepo.GetAllAsync())
            .Where(a => a.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || a.Client.Contains(q, StringComparison.OrdinalIgnoreCase));
        foreach (var r in tracks.Select(ElemSearchResultVm.FromTrack).Concat(ads.Select(ElemSearchResultVm.FromAd))) SearchResults.Add(r);
    }

    // ── Días forzados ────────────────────────────────────────────

    public ObservableCollection<ForcedDayItemVm> ForcedDays { get; } = new();

    private ForcedDayItemVm? _selectedForcedDay;
    public ForcedDayItemVm? SelectedForcedDay
    {
        get => _selectedForcedDay;
        set
        {
            _selectedForcedDay = value; OnPropertyChanged();
            FdDate = value?.Model.Date ?? DateTime.Today; FdName = value?.Name ?? "";
            FdRotation = RotationPicker.FirstOrDefault(r => r.Id == value?.Model.RotationId);
        }
    }

    private DateTime? _fdDate;
    private string _fdName = "";
    private RotationPickerItem? _fdRotation;
    public DateTime? FdDate { get => _fdDate; set => SetProperty(ref _fdDate, value); }
    public string FdName { get => _fdName; set => SetProperty(ref _fdName, value); }
    public RotationPickerItem? FdRotation { get => _fdRotation; set => SetProperty(ref _fdRotation, value); }

    public ICommand NewForcedDayCommand { get; }
    public ICommand SaveForcedDayCommand { get; }
    public ICommand DeleteForcedDayCommand { get; }

    private async Task LoadForcedDaysAsync(int selectId)
    {
        var list = await _forcedRepo.GetAllAsync();
        ForcedDays.Clear();
        foreach (var d in list) ForcedDays.Add(new ForcedDayItemVm(d));
        SelectedForcedDay = ForcedDays.FirstOrDefault(d => d.Model.Id == selectId);
    }

    private async Task SaveForcedDayAsync()
    {
        if (FdDate is not { } date || FdName.Trim().Length == 0) { Status = "Indica la fecha y el nombre del día forzado."; return; }
        var d = SelectedForcedDay?.Model ?? new ForcedDay();
        d.Date = date.Date; d.Name = FdName.Trim(); d.RotationId = FdRotation?.Id;
        if (d.Id == 0) await _forcedRepo.AddAsync(d); else await _forcedRepo.UpdateAsync(d);
        await LoadForcedDaysAsync(d.Id);
        Status = "Día forzado guardado.";
    }

    private async Task DeleteForcedDayAsync()
    {
        if (SelectedForcedDay is not { } d || !Confirm($"¿Eliminar el día forzado «{d.Name}» ({d.DateStr})?")) return;
        await _forcedRepo.DeleteAsync(d.Model.Id);
        await LoadForcedDaysAsync(0);
    }

    // ── Ayudas ───────────────────────────────────────────────────

    private ICommand Cmd(Func<Task> job) => new RelayCommand(async () => await Run(job));

    /// <summary>Un fallo de la base de datos se muestra en la barra de estado en vez de cerrar el programa.</summary>
    private async Task Run(Func<Task> job)
    {
        try { await job(); }
        catch (Exception ex) { Status = "Error: " + (ex.InnerException ?? ex).Message; }
    }
}
