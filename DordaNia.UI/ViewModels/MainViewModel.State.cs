/*
 * Holds the main window's on-air state and wires it to the playout engine. The constructor
 * subscribes to PlayoutEngine events, builds the commands and starts the display timer and
 * automation, then loads library categories and playlists without awaiting them. The view's Queue
 * mirrors the engine queue by index, so every insert and removal goes through both lists, and
 * SyncQueue drops rows whose items the engine has already taken. Engine handlers that change bound
 * state go through the dispatcher, while level readings are only stored in fields and become meter
 * values on the 250 ms timer tick. Manual adds, playlists and AutoDJ all end in Enqueue, while
 * emergencies stop the engine and take over the now-playing display.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MahApps.Metro.IconPacks;
using NAudio.Wave;
using DordaNia.Core.Audio.DSP;
using DordaNia.Core.Audio.Engine;
using DordaNia.Core.Audio.Metadata;
using DordaNia.Core.Audio.Network;
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;
using DordaNia.UI.Services;
using DordaNia.UI.ViewModels.Cartwall;
using DordaNia.UI.ViewModels.Library;
using DordaNia.UI.Views.Dialogs;

namespace DordaNia.UI.ViewModels;

/// <summary>Una fila de los selectores de categoría de la biblioteca; Id null = "[Todos]".</summary>
public sealed record LibraryCategoryRow(int? Id, string Name, Category? Category)
{
    public override string ToString() => Name;
}

/// <summary>Estado, repositorios y uniones del ViewModel principal.</summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// One repository per data set, created once with the view model and shared by all of its
    /// partial parts.
    /// </summary>
    private readonly TrackRepository _trackRepo = new();
    private readonly CategoryRepository _catRepo = new();
    private readonly AdvertisementRepository _adRepo = new();
    private readonly PlaybackLogRepository _logRepo = new();
    private readonly ForcedDayRepository _fdRepo = new();
    private readonly RotationRepository _rotRepo = new();
    private readonly ScheduleBlockRepository _schedRepo = new();
    private readonly TrackPlayLogRepository _playLogRepo = new();
    private readonly PlaylistRepository _playlistRepo = new();

    /// <summary>
    /// The single playout engine; its Queue is the list that the view's Queue mirrors row for row.
    /// </summary>
    private readonly PlayoutEngine _playout = new();
    /// <summary>
    /// Shared client with a 5-second timeout, released in Dispose.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Drives UpdateDisplay four times a second; a DispatcherTimer ticks on the dispatcher of the
    /// thread that creates it.
    /// </summary>
    private readonly DispatcherTimer _displayTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Configuration is read once at construction; the output device and plugin path are applied in
    /// the constructor.
    /// </summary>
    private readonly AppConfig _config = AppConfig.Load();

    /// <summary>
    /// Row i here is item i of the engine queue; RemoveFromQueue and RemovePostBlockJingle rely on
    /// that alignment.
    /// </summary>
    public ObservableCollection<QueueItemViewModel> Queue { get; } = new();
    /// <summary>
    /// Newest first: emergencies insert at index 0.
    /// </summary>
    public ObservableCollection<QueueItemViewModel> History { get; } = new();
    public ObservableCollection<string> LogLines { get; } = new();
    public ObservableCollection<Playlist> Playlists { get; } = new();
    public UpdateNotifierViewModel Updater { get; }

    public MainViewModel()
    {
        // The device is set before anything plays, so the first item opens on the configured
        // output.
        _playout.DeviceNumber = _config.OutputDevice;
        // An empty path skips plugin loading; a load failure is only logged and construction
        // continues.
        if (_config.VstPluginPath.Length > 0)
            try { AddLog(VstPluginHost.LoadPlugin(_config.VstPluginPath), LogLevel.Info); }
            catch (Exception ex) { AddLog($"Plugin VST: {ex.Message}", LogLevel.Error); }

        // OnTrackCompleted runs directly in the handler, not through the dispatcher; only the
        // queue sync and the StopAfterCurrent notification are marshalled.
        _playout.ItemCompleted += (_, item) =>
        {
            OnTrackCompleted(item);
            // Un elemento que no cargó sale de la cola sin NowPlaying; el motor también apaga "detener tras la actual".
            Application.Current.Dispatcher.InvokeAsync(() => { SyncQueue(); OnPropertyChanged(nameof(StopAfterCurrent)); });
        };
        // InvokeAsync queues the now-playing update on the UI thread without blocking the engine.
        _playout.NowPlayingChanged += (_, item) => Application.Current.Dispatcher.InvokeAsync(() => OnNowPlaying(item));
        // Levels are only stored here; UpdateDisplay converts them on each tick, so this handler
        // never sets bound properties.
        _playout.LevelChanged += (_, e) => { _levelLeftDb = e.LeftDb; _levelRightDb = e.RightDb; };
        _playout.Diagnostic += msg => Application.Current.Dispatcher.InvokeAsync(() => AddLog(msg, LogLevel.Info));
        // Cue, intro and echo-tail edits saved in the waveform editor reach items already queued
        // in the engine; these static events are unhooked in Dispose, because a static event holds
        // on to its subscribers.
        WaveformEditorViewModel.TrackCuePointsSaved += _playout.UpdateItemCuePoints;
        WaveformEditorViewModel.TrackIntroSaved += _playout.UpdateItemIntro;
        WaveformEditorViewModel.TrackEchoTailSaved += _playout.UpdateItemEchoTail;

        // The notifier gets a callback rather than a value, so it reads whether anything is on air
        // at the moment it asks.
        Updater = new UpdateNotifierViewModel(() => IsRunning);

        StartCommand = new RelayCommand(() =>
        {
            // Start con algo en el aire volvería a abrir la cola sobre el motor activo.
            if (_playout.IsRunning && !_playout.IsPaused && _playout.NowPlaying != null) return;
            // ResumeFromPause runs first so a pause in progress is added to _totalPausedTime
            // before Start resumes the engine; otherwise elapsed time would jump back by the pause
            // length.
            ResumeFromPause(); _playout.Start(); SetRunningStatus();
        });
        // A hard stop can change the engine queue, so the view is resynced afterwards.
        StopCommand = new RelayCommand(() => { _playout.Stop(); SyncQueue(); });
        // The queue is resynced only after the fade has finished.
        StopWithFadeCommand = new RelayCommand(async () => { await _playout.StopWithFadeAsync(); SyncQueue(); });
        PauseCommand = new RelayCommand(TogglePause);
        SkipCommand = new RelayCommand(() => _playout.SkipCurrent());
        RemoveFromQueueCommand = new RelayCommand<QueueItemViewModel>(RemoveFromQueue);
        // The library item is cloned so the same row can be queued several times; SyncQueue
        // matches rows by reference, and a shared instance would tie those rows together.
        AddLibraryItemCommand = new RelayCommand<LibraryItemViewModel>(li => { if (li != null) Enqueue(li.Item.CloneForReplay()); });
        AddLibraryTrackCommand = new RelayCommand<object>(AddLibraryTrack);
        // The command returns at once; the playlist is loaded and queued asynchronously.
        QueuePlaylistCommand = new RelayCommand<Playlist>(p => { if (p != null) _ = QueuePlaylistAsync(p); });
        ToggleAutoDjCommand = new RelayCommand(ToggleAutoDj);
        // Can execute only while an emergency is on air.
        EndEmergencyCommand = new RelayCommand(EndEmergency, () => IsEmergencyActive);

        _displayTimer.Tick += (_, _) => UpdateDisplay();
        _displayTimer.Start();
        StartAutomation();

        // These loads run concurrently and are not awaited; the category and playlist loaders log
        // their own errors.
        _ = LoadLibraryCategoriesAsync();
        ReloadLibraryTracks();
        _ = RefreshLibraryAsync();
        _ = RefreshPlaylistOverviewAsync();
    }

    // ── Comandos ──────────────────────────────────────────────────────────────

    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand StopWithFadeCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand SkipCommand { get; }
    public ICommand RemoveFromQueueCommand { get; }
    public ICommand AddLibraryItemCommand { get; }
    public ICommand AddLibraryTrackCommand { get; }
    public ICommand QueuePlaylistCommand { get; }
    public ICommand ToggleAutoDjCommand { get; }
    public ICommand EndEmergencyCommand { get; }

    /// <summary>En el aire: el playout, una emergencia o un stream programado.</summary>
    public bool IsRunning => _playout.IsRunning || IsEmergencyActive || _scheduledStream != null;

    /// <summary>
    /// Passes straight through to the engine; the ItemCompleted handler raises the change again
    /// because the engine can clear the flag by itself.
    /// </summary>
    public bool StopAfterCurrent
    {
        get => _playout.StopAfterCurrent;
        set { _playout.StopAfterCurrent = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Passes straight through to the engine, raising the change for the binding.
    /// </summary>
    public bool Loop
    {
        get => _playout.Loop;
        set { _playout.Loop = value; OnPropertyChanged(); }
    }

    // ── Cola ──────────────────────────────────────────────────────────────────

    /// <summary>Añade al final de la cola del motor y de la vista, que siguen alineadas por índice.</summary>
    private void Enqueue(PlayoutItem item)
    {
        // Engine first, then view: both lists grow by one at the end, so their indexes stay
        // aligned.
        _playout.Enqueue(item);
        Queue.Add(new QueueItemViewModel(item));
        RefreshQueueStartTimes();
    }

    private void RemoveFromQueue(QueueItemViewModel? row)
    {
        SyncQueue(); // el motor pudo sacar ya la cabeza de su cola
        // A null row, or one the sync just removed because the engine already took it, does
        // nothing.
        int index = row == null ? -1 : Queue.IndexOf(row);
        if (index < 0) return;
        // The sync just done keeps the indexes aligned, so the same position removes the same item
        // from both lists.
        _playout.RemoveAt(index);
        Queue.RemoveAt(index);
        RefreshQueueStartTimes();
    }

    /// <summary>Quita de la vista las filas que el motor ya sacó de su cola (en el aire, con error o saltadas).</summary>
    private void SyncQueue()
    {
        // Matching is by reference, not content, so two queued copies of the same song stay
        // separate rows.
        var live = _playout.Queue;
        // Runs backwards so RemoveAt does not shift rows that are still to be checked.
        for (int i = Queue.Count - 1; i >= 0; i--)
            if (!live.Any(q => ReferenceEquals(q, Queue[i].Item)))
                Queue.RemoveAt(i);
        RefreshQueueStartTimes();
    }

    /// <summary>
    /// Tras insertar un bloque de <paramref name="blockCount"/> elementos al frente, un jingle que
    /// quedó justo detrás del bloque sobra: el bloque ya cierra con su propia cortina.
    /// </summary>
    private void RemovePostBlockJingle(int blockCount)
    {
        SyncQueue();
        // Example: after a 3-item block is inserted, Queue[3] is the first item behind it; if it
        // is a jingle it leaves both lists at index 3. A block that fills the whole queue leaves
        // nothing to check.
        if (blockCount < Queue.Count && Queue[blockCount].Item.Type == PlayoutItemType.Jingle)
        {
            _playout.RemoveAt(blockCount);
            Queue.RemoveAt(blockCount);
        }
    }

    /// <summary>
    /// Seconds from cue in to cue out, or to the file's end when no cue out is set. Example:
    /// Duration 200 s and CueIn 5 give 195 with CueOut 0 and 175 with CueOut 180; a cue in beyond
    /// the end gives 0.
    /// </summary>
    private static double PlayLength(PlayoutItem item)
    {
        double end = item.CueOut > 0 ? item.CueOut : item.Duration.TotalSeconds;
        return Math.Max(0, end - item.CueIn);
    }

    /// <summary>Hora prevista de inicio de cada elemento en cola, a partir de lo que resta de la pista en el aire.</summary>
    private void RefreshQueueStartTimes()
    {
        // Starts from what is left of the item on air (0 when stopped) and adds each row's play
        // length in order. Example: with 40 s left and rows of 180 s and 30 s, the rows start at
        // now + 40 s and now + 220 s.
        var at = DateTime.Now.AddSeconds(GetCurrentSongRemainingSeconds());
        foreach (var row in Queue)
        {
            row.ScheduledTime = TimeFormat.Long(at);
            at = at.AddSeconds(PlayLength(row.Item));
        }
    }

    /// <summary>
    /// Wall-clock time since the item started minus all pause time, including a pause still in
    /// progress. Example: started 100 s ago, with 20 s of earlier pauses and paused 5 s ago, gives
    /// 75 s. A default StartedAt means the item has not started and gives 0.
    /// </summary>
    private double CurrentElapsedSeconds()
    {
        var current = _playout.NowPlaying;
        if (current == null || current.StartedAt == default) return 0;
        var paused = _totalPausedTime + (_pausedAt is { } p ? DateTime.Now - p : TimeSpan.Zero);
        return Math.Max(0, (DateTime.Now - current.StartedAt - paused).TotalSeconds);
    }

    /// <summary>
    /// Zero when nothing is on air or the engine is not running; otherwise play length minus
    /// elapsed, never below zero.
    /// </summary>
    private double GetCurrentSongRemainingSeconds()
    {
        var current = _playout.NowPlaying;
        if (current == null || !_playout.IsRunning) return 0;
        return Math.Max(0, PlayLength(current) - CurrentElapsedSeconds());
    }

    // ── En el aire ────────────────────────────────────────────────────────────

    private TimeSpan _trackDuration;
    /// <summary>
    /// Sum of finished pauses of the item on air; OnNowPlaying resets it for each new item.
    /// </summary>
    private TimeSpan _totalPausedTime;
    /// <summary>
    /// Set only while paused; ResumeFromPause folds it into the total and clears it.
    /// </summary>
    private DateTime? _pausedAt;
    /// <summary>
    /// Last engine levels in dB; -90 is used as silence and maps to an empty meter.
    /// </summary>
    private float _levelLeftDb = -90, _levelRightDb = -90;
    /// <summary>
    /// Last on-air time per item key, written in OnNowPlaying.
    /// </summary>
    private readonly Dictionary<string, DateTime> _playedToday = new();

    private string _engineStatus = "Detenido";
    public string EngineStatus { get => _engineStatus; set => SetProperty(ref _engineStatus, value); }
    private Brush _statusColor = Brushes.Gray;
    public Brush StatusColor { get => _statusColor; set => SetProperty(ref _statusColor, value); }
    private string _statusText = "Listo";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    private string _nowPlayingArtist = "---";
    public string NowPlayingArtist { get => _nowPlayingArtist; set => SetProperty(ref _nowPlayingArtist, value); }
    private string _nowPlayingTitle = "Sin reproducción";
    public string NowPlayingTitle { get => _nowPlayingTitle; set => SetProperty(ref _nowPlayingTitle, value); }
    private string _nowPlayingTags = "";
    public string NowPlayingTags { get => _nowPlayingTags; set => SetProperty(ref _nowPlayingTags, value); }
    private string _countdownDisplay = "-0:00";
    public string CountdownDisplay { get => _countdownDisplay; set => SetProperty(ref _countdownDisplay, value); }
    private string _elapsedDisplay = "0:00";
    public string ElapsedDisplay { get => _elapsedDisplay; set => SetProperty(ref _elapsedDisplay, value); }
    private string _endsAtDisplay = "";
    public string EndsAtDisplay { get => _endsAtDisplay; set => SetProperty(ref _endsAtDisplay, value); }
    private bool _hasMixMarker;
    public bool HasMixMarker { get => _hasMixMarker; set => SetProperty(ref _hasMixMarker, value); }
    private double _progressPercent;
    public double ProgressPercent { get => _progressPercent; set => SetProperty(ref _progressPercent, value); }
    private bool _isLastTenSeconds;
    public bool IsLastTenSeconds { get => _isLastTenSeconds; set => SetProperty(ref _isLastTenSeconds, value); }
    private PackIconMaterialKind _nowPlayingIcon = PackIconMaterialKind.StopCircleOutline;
    public PackIconMaterialKind NowPlayingIcon { get => _nowPlayingIcon; set => SetProperty(ref _nowPlayingIcon, value); }
    /// <summary>Niveles de 0 a 100 (−60 dBFS a 0 dBFS).</summary>
    private double _levelLeft;
    public double LevelLeft { get => _levelLeft; set => SetProperty(ref _levelLeft, value); }
    private double _levelRight;
    public double LevelRight { get => _levelRight; set => SetProperty(ref _levelRight, value); }

    /// <summary>
    /// Runs on the dispatcher for each item the engine puts on air: resyncs the queue, resets pause
    /// tracking, updates the display and the now-playing file, then starts logging, counters,
    /// encoder metadata and the AutoDJ top-up without awaiting them.
    /// </summary>
    private void OnNowPlaying(PlayoutItem item)
    {
        SyncQueue();
        var row = new QueueItemViewModel(item);
        // Countdown and progress use the cued length, not the file duration.
        _trackDuration = TimeSpan.FromSeconds(PlayLength(item));
        _totalPausedTime = TimeSpan.Zero;
        _pausedAt = null; // saltar o arrancar un bloque rompe la pausa del motor
        NowPlayingArtist = item.Artist;
        NowPlayingTitle = item.Title;
        NowPlayingTags = row.Tags;
        NowPlayingIcon = row.TypeIconKind;
        // The mix marker shows only when a cue out is set.
        HasMixMarker = item.CueOut > 0;
        SetRunningStatus();
        StatusText = $"En el aire: {item.Title}";
        // The dash is left out for items without an artist.
        AddLog($"▶ {item.Artist}{(item.Artist.Length > 0 ? " – " : "")}{item.Title}", LogLevel.Info);
        WriteMetadataFile(item);
        _playedToday[LibraryItemViewModel.KeyOf(item)] = DateTime.Now;
        // Only tracks that did not come from a playlist enter AutoDJ's separation history; a null
        // TrackId is stored as 0.
        if (item.Type == PlayoutItemType.Track && item.PlaylistId == null)
            _autoDjHistory.Add((item.TrackId ?? 0, item.Artist, item.Title, DateTime.Now));

        _ = OnAirAsync(item);
        // Play counts go only to library tracks with a positive id, with the time stored in UTC.
        if (item.Type == PlayoutItemType.Track && item.TrackId is > 0)
            _ = _trackRepo.RecordPlayAsync(item.TrackId.Value, DateTime.UtcNow);
        if (item.AdvertisementId is { } adId)
            _ = _adRepo.IncrementPlayAsync(adId);
        _ = UpdateEncoderMetadataAsync(item);
        // Each new item on air tops AutoDJ up; the fill returns at once if the queue already holds
        // enough.
        if (IsAutoDjMode) _ = AutoDjFillQueueAsync();
    }

    /// <summary>Con la categoría del elemento leída una vez: el sweeper sobre la intro y la fila del historial.</summary>
    private async Task OnAirAsync(PlayoutItem item)
    {
        // The category is read once and shared by the sweeper and the log row; items without a
        // CategoryId log an empty category name.
        var category = item.CategoryId is { } id ? await _catRepo.GetByIdAsync(id) : null;
        await PlayIntroSweeperAsync(item, category);
        // The log row is written only after the sweeper call finishes; DurationSec is the file
        // duration truncated to whole seconds, not the cued length.
        await _playLogRepo.LogAsync(new TrackPlayLog
        {
            Title = item.Title, Artist = item.Artist, ItemType = item.Type.ToString(),
            DurationSec = (int)item.Duration.TotalSeconds, PlayedAt = DateTime.UtcNow,
            CategoryName = category?.Name ?? ""
        });
    }

    private void SetRunningStatus()
    {
        // Paused is checked before running, so a paused engine always shows "En pausa" in orange.
        EngineStatus = _playout.IsPaused ? "En pausa" : IsRunning ? "En el aire" : "Detenido";
        StatusColor = _playout.IsPaused ? Brushes.Orange : IsRunning ? Brushes.Red : Brushes.Gray;
        // IsRunning is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(IsRunning));
    }

    private void TogglePause()
    {
        // Resuming calls Start after folding in the pause time; pausing does nothing unless the
        // engine is running.
        if (_playout.IsPaused) { ResumeFromPause(); _playout.Start(); }
        else if (_playout.IsRunning) { _playout.Pause(); _pausedAt = DateTime.Now; }
        SetRunningStatus();
    }

    private void ResumeFromPause()
    {
        // Does nothing when no pause is in progress.
        if (_pausedAt is { } p) _totalPausedTime += DateTime.Now - p;
        _pausedAt = null;
    }

    /// <summary>
    /// Minutes and seconds, truncated. Example: 125.7 gives 2:05 and 3600 gives 60:00.
    /// </summary>
    private static string Clock(double seconds) =>
        $"{(int)(seconds / 60)}:{(int)(seconds % 60):D2}";

    private void UpdateDisplay()
    {
        // With nothing audible, the meters drop to 0 instead of freezing at the last reading.
        if (_playout.NowPlaying == null || !_playout.IsRunning || _playout.IsPaused) _levelLeftDb = _levelRightDb = -90;
        // -60 dB maps to 0 and 0 dB maps to 100.
        LevelLeft = Math.Clamp((_levelLeftDb + 60) / 60 * 100, 0, 100);
        LevelRight = Math.Clamp((_levelRightDb + 60) / 60 * 100, 0, 100);
        // The times freeze while stopped; while paused the elapsed time excludes the pause, so it
        // holds still while EndsAtDisplay moves forward.
        if (_playout.NowPlaying == null || !_playout.IsRunning) return;
        double elapsed = CurrentElapsedSeconds(), total = _trackDuration.TotalSeconds;
        double remaining = Math.Max(0, total - elapsed);
        ElapsedDisplay = Clock(elapsed);
        CountdownDisplay = "-" + Clock(remaining);
        EndsAtDisplay = TimeFormat.Long(DateTime.Now.AddSeconds(remaining));
        // A zero-length item shows 0% rather than dividing by zero.
        ProgressPercent = total > 0 ? Math.Min(100, elapsed / total * 100) : 0;
        IsLastTenSeconds = remaining <= 10;
    }

    /// <summary>Archivo de texto "Artista - Título" para otros programas (RDS, web); vacío sin emisión.</summary>
    private static void WriteMetadataFile(PlayoutItem? item)
    {
        // Written next to the configuration file.
        string path = Path.Combine(Path.GetDirectoryName(AppConfig.ConfigPath)!, "nowplaying.txt");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // An empty file means nothing is on air; an IOException is swallowed, while other
            // exceptions reach the caller.
            File.WriteAllText(path, item == null ? "" :
                item.Artist.Length > 0 ? $"{item.Artist} - {item.Title}" : item.Title);
        }
        catch (IOException) { }
    }

    private void AddLog(string message, LogLevel level)
    {
        string prefix = level switch { LogLevel.Warning => "⚠ ", LogLevel.Error => "✖ ", _ => "" };
        // Newest line first.
        LogLines.Insert(0, $"{TimeFormat.Long(DateTime.Now)}  {prefix}{message}");
        // Keeps at most 500 lines by dropping the oldest.
        if (LogLines.Count > 500) LogLines.RemoveAt(LogLines.Count - 1);
    }

    // ── Biblioteca (búsqueda rápida: SearchText → LibraryItems) ──────────────

    private string _libType = "Music";
    private Category? _activeCategory;
    public ObservableCollection<LibraryItemViewModel> LibraryItems { get; } = new();

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // Every change restarts the quick search without awaiting it.
        set { if (SetProperty(ref _searchText, value)) _ = RefreshLibraryAsync(); }
    }

    /// <summary>Valores de <see cref="LibraryType"/>: los tipos de categoría y los anuncios.</summary>
    public string[] LibraryTypes { get; } = ["Music", "Jingle", "Sweeper", "Voice", "News", "Advertisement"];

    public string LibraryType
    {
        get => _libType;
        set
        {
            // A new type reloads the category roots and the quick-search results.
            if (!SetProperty(ref _libType, value)) return;
            _ = LoadLibraryCategoriesAsync();
            _ = RefreshLibraryAsync();
        }
    }

    // ── Biblioteca (por categorías: LibrarySearchText → LibraryTracks) ───────

    private List<Category> _categoryRoots = new();
    private LibraryCategoryRow? _selectedLibraryCategory, _selectedLibrarySubcategory, _selectedLibrarySubSubcategory;
    /// <summary>
    /// Rows are plain objects; AddLibraryTrack queues Advertisement and Track entries and ignores
    /// anything else.
    /// </summary>
    public ObservableCollection<object> LibraryTracks { get; } = new();
    public ObservableCollection<LibraryCategoryRow> LibraryCategories { get; } = new();
    public ObservableCollection<LibraryCategoryRow> LibrarySubcategories { get; } = new();
    public ObservableCollection<LibraryCategoryRow> LibrarySubSubcategories { get; } = new();

    private string _librarySearchText = "";
    public string LibrarySearchText
    {
        get => _librarySearchText;
        set { if (SetProperty(ref _librarySearchText, value)) ReloadLibraryTracks(); }
    }

    private bool _showOnlyNewSongs;
    public bool ShowOnlyNewSongs
    {
        get => _showOnlyNewSongs;
        set { if (SetProperty(ref _showOnlyNewSongs, value)) ReloadLibraryTracks(); }
    }

    public LibraryCategoryRow? SelectedLibraryCategory
    {
        get => _selectedLibraryCategory;
        set
        {
            // Rebuilds the subcategory list and clears the lower levels through their setters; the
            // reload here also covers a subcategory that was already null, whose setter then does
            // nothing.
            if (!SetProperty(ref _selectedLibraryCategory, value)) return;
            _activeCategory = value?.Category;
            FillRows(LibrarySubcategories, value?.Category?.SubCategories);
            SelectedLibrarySubcategory = null;
            ReloadLibraryTracks();
            _ = RefreshLibraryAsync();
        }
    }

    public LibraryCategoryRow? SelectedLibrarySubcategory
    {
        get => _selectedLibrarySubcategory;
        set
        {
            if (!SetProperty(ref _selectedLibrarySubcategory, value)) return;
            // Rebuilds the third level from the chosen subcategory and clears its selection.
            FillRows(LibrarySubSubcategories, value?.Category?.SubCategories);
            SelectedLibrarySubSubcategory = null;
            ReloadLibraryTracks();
        }
    }

    public LibraryCategoryRow? SelectedLibrarySubSubcategory
    {
        get => _selectedLibrarySubSubcategory;
        set { if (SetProperty(ref _selectedLibrarySubSubcategory, value)) ReloadLibraryTracks(); }
    }

    private static void FillRows(ObservableCollection<LibraryCategoryRow> rows, IEnumerable<Category>? categories)
    {
        rows.Clear();
        rows.Add(new LibraryCategoryRow(null, "[Todos]", null));
        foreach (var c in categories ?? [])
            rows.Add(new LibraryCategoryRow(c.Id, c.Name, c));
    }

    /// <summary>Categorías raíz del tipo de biblioteca elegido (ninguna para los anuncios).</summary>
    private async Task LoadLibraryCategoriesAsync()
    {
        try
        {
            // The full tree is kept so that later filtering does not need another query.
            _categoryRoots = await _catRepo.GetRootsWithChildrenAsync();
            FillRows(LibraryCategories, _categoryRoots.Where(c => c.Type.ToString() == _libType));
            // Resetting the selection clears both sub-levels through the setters.
            SelectedLibraryCategory = null;
            ReloadLibraryTracks();
        }
        catch (Exception ex) { AddLog($"Error cargando categorías: {ex.Message}", LogLevel.Error); }
    }

    private void AddLibraryTrack(object? entry)
    {
        switch (entry)
        {
            case Advertisement ad:
                Enqueue(PlayoutItem.FromAdvertisement(ad));
                break;
            case Track t:
                Enqueue(ItemFromTrack(t));
                break;
        }
    }

    /// <summary>El elemento de una pista, con el tipo que le da el de su categoría.</summary>
    private static PlayoutItem ItemFromTrack(Track t)
    {
        // FromTrack's item type is replaced by one taken from the category type, so jingles,
        // sweepers, voice and news items queue as such; a track with no category, or any other
        // category type, becomes a Track.
        var item = PlayoutItem.FromTrack(t);
        item.Type = t.Category?.Type switch
        {
            CategoryType.Jingle => PlayoutItemType.Jingle,
            CategoryType.Sweeper => PlayoutItemType.Sweeper,
            CategoryType.Voice => PlayoutItemType.Voice,
            CategoryType.News => PlayoutItemType.News,
            _ => PlayoutItemType.Track
        };
        return item;
    }

    // ── Playlists ─────────────────────────────────────────────────────────────

    private string _activePlaylistName = "";

    private async Task RefreshPlaylistOverviewAsync()
    {
        try
        {
            var list = await _playlistRepo.GetHeadersAsync();
            Playlists.Clear();
            foreach (var p in list) Playlists.Add(p);
        }
        catch (Exception ex) { AddLog($"Error cargando playlists: {ex.Message}", LogLevel.Error); }
    }

    /// <summary>Copia las pistas de la playlist al final de la cola, marcadas con su Id.</summary>
    private async Task QueuePlaylistAsync(Playlist header)
    {
        // The full playlist is loaded by id; a null result ends the call without a log line.
        var playlist = await _playlistRepo.GetByIdAsync(header.Id);
        if (playlist == null) return;
        _activePlaylistName = playlist.Name;
        // Items are queued in Position order and tagged with the playlist id, which keeps them out
        // of AutoDJ's history in OnNowPlaying.
        foreach (var pi in playlist.Items.OrderBy(i => i.Position))
        {
            var item = ItemFromTrack(pi.Track);
            item.PlaylistId = playlist.Id;
            Enqueue(item);
        }
        AddLog($"▶ Playlist \"{playlist.Name}\" en cola ({playlist.Items.Count})", LogLevel.Info);
    }

    // ── AutoDJ ────────────────────────────────────────────────────────────────

    private const int AutoDjMinQueue = 3;
    /// <summary>
    /// Non-playlist tracks that went on air, used by PickTrack's separation rules.
    /// </summary>
    private readonly List<(int TrackId, string Artist, string Title, DateTime PlayedAt)> _autoDjHistory = new();
    private bool _autoDjWithCommercials = true;
    /// <summary>
    /// Stops a second fill from starting while one is waiting on the database.
    /// </summary>
    private bool _autoDjFilling;

    private bool _isAutoDjMode;
    public bool IsAutoDjMode { get => _isAutoDjMode; private set => SetProperty(ref _isAutoDjMode, value); }

    private async void ToggleAutoDj()
    {
        // Turning AutoDJ off needs no dialog.
        if (IsAutoDjMode) { IsAutoDjMode = false; AddLog("AutoDJ desactivado", LogLevel.Info); return; }
        var dialog = new AutoDjOptionsDialog { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
        // On cancel the property change is raised again so a toggle bound to it falls back to off.
        if (dialog.Result == AutoDjDialogResult.Cancelled) { OnPropertyChanged(nameof(IsAutoDjMode)); return; }
        _autoDjWithCommercials = dialog.Result == AutoDjDialogResult.WithCommercials;
        IsAutoDjMode = true;
        AddLog(_autoDjWithCommercials ? "AutoDJ activado (con comerciales)" : "AutoDJ activado (sin comerciales)", LogLevel.Info);
        await AutoDjFillQueueAsync();
        // Starts the engine only when nothing is on air and the fill added at least one row.
        if (!IsRunning && Queue.Count > 0) { _playout.Start(); SetRunningStatus(); }
    }

    /// <summary>
    /// Rellena la cola con una vuelta de la rotación vigente cuando quedan menos de
    /// <see cref="AutoDjMinQueue"/> elementos. Cada elemento de categoría toma la pista que más
    /// tiempo lleva sin sonar y que cumple las reglas de separación de la rotación.
    /// </summary>
    private async Task AutoDjFillQueueAsync()
    {
        // Returns at once when a fill is already running or the queue already has enough rows.
        if (_autoDjFilling || Queue.Count >= AutoDjMinQueue) return;
        _autoDjFilling = true;
        try
        {
            var (rotation, _) = await ResolveCurrentRotationAsync(DateTime.Now);
            if (rotation == null) { AddLog("AutoDJ: no hay ninguna rotación con elementos", LogLevel.Warning); return; }
            // Played items plus everything queued; queued items are stamped with the current time
            // so the hour-based rules treat them as just played.
            var recent = _autoDjHistory.Select(h => (h.Artist, h.Title, h.PlayedAt))
                .Concat(Queue.Select(q => (q.Item.Artist, q.Item.Title, DateTime.Now))).ToList();
            // One pass of the rotation in Position order; each element adds at most one item.
            foreach (var el in rotation.Elements.OrderBy(e => e.Position))
            {
                PlayoutItem? item;
                // A category element draws from that category and all of its descendants; an
                // element with no allowed track is skipped.
                if (el.ElementType == RotationElementType.Category && el.CategoryId is { } catId)
                {
                    var ids = await _catRepo.GetAllDescendantIdsAsync(catId);
                    var track = PickTrack(await _trackRepo.GetByCategoryIdsAsync(ids), rotation, recent);
                    if (track == null) continue;
                    item = ItemFromTrack(track);
                }
                else if (el.FilePath.Length > 0 && File.Exists(el.FilePath))
                {
                    item = PlayoutItem.FromTrack(MetadataReader.ReadFromFile(el.FilePath));
                    // TrackId is cleared so the file is not counted as a library track play.
                    item.TrackId = null;
                    if (el.Label.Length > 0) item.Title = el.Label;
                }
                else continue;
                // Picks are added to recent before the next element, so the separation rules also
                // apply between items of the same pass.
                recent.Add((item.Artist, item.Title, DateTime.Now));
                Enqueue(item);
            }
        }
        catch (Exception ex) { AddLog($"AutoDJ: {ex.Message}", LogLevel.Error); }
        finally { _autoDjFilling = false; }
    }

    /// <summary>
    /// A track is allowed when the same title and artist have not played within
    /// MinHoursBetweenSameSong and, unless the artist is empty, that artist is neither among the
    /// last MinSongsBetweenSameArtist entries nor played within MinHoursBetweenSameArtist. All
    /// comparisons ignore case. Among allowed tracks the oldest LastPlayed wins, with never-played
    /// tracks first; null when none pass.
    /// </summary>
    private static Track? PickTrack(List<Track> pool, Rotation rot, List<(string Artist, string Title, DateTime PlayedAt)> recent)
    {
        var now = DateTime.Now;
        // Example: with a setting of 2 and recent artists A, B, C in that order, only B and C are
        // blocked by this rule.
        var recentArtists = recent.TakeLast(rot.MinSongsBetweenSameArtist).Select(r => r.Artist).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool Allowed(Track t) =>
            !recent.Any(r => string.Equals(r.Title, t.Title, StringComparison.OrdinalIgnoreCase) &&
                             string.Equals(r.Artist, t.Artist, StringComparison.OrdinalIgnoreCase) &&
                             (now - r.PlayedAt).TotalHours < rot.MinHoursBetweenSameSong) &&
            (t.Artist.Length == 0 ||
             (!recentArtists.Contains(t.Artist) &&
              !recent.Any(r => string.Equals(r.Artist, t.Artist, StringComparison.OrdinalIgnoreCase) &&
                               (now - r.PlayedAt).TotalHours < rot.MinHoursBetweenSameArtist)));
        // OrderBy is stable, so tracks with the same LastPlayed keep their pool order.
        return pool.Where(Allowed).OrderBy(t => t.LastPlayed ?? DateTime.MinValue).FirstOrDefault();
    }

    // ── Emergencia ────────────────────────────────────────────────────────────

    private bool _emergencyPending;
    private string _pendingEmergencyName = "";
    private string _pendingEmergencyUrl = "";
    private bool _pendingEmergencyIsStream;
    /// <summary>
    /// Owns the emergency stream player; it is disposed when replaced, when the emergency ends and
    /// in Dispose.
    /// </summary>
    private UrlStreamPlayer? _emergencyStream;

    private bool _isEmergencyActive;
    public bool IsEmergencyActive { get => _isEmergencyActive; private set => SetProperty(ref _isEmergencyActive, value); }

    private void ShowEmergency(PlayoutItem item)
    {
        // The scheduled stream ends without resuming playout, so it cannot take the air back.
        EndScheduledStream(resume: false); // la emergencia manda
        IsEmergencyActive = true;
        NowPlayingArtist = item.Artist;
        NowPlayingTitle = item.Title;
        NowPlayingIcon = new QueueItemViewModel(item).TypeIconKind;
        EngineStatus = "EMERGENCIA";
        StatusColor = Brushes.DarkRed;
        History.Insert(0, new QueueItemViewModel(item));
        WriteMetadataFile(item);
    }

    /// <summary>Detiene el playout y pasa al aire la entrada de satélite.</summary>
    private void ActivateSatelliteEmergency(string name)
    {
        // Playout stops before the satellite is shown, and the view is synced to whatever the
        // engine left queued.
        _playout.Stop();
        SyncQueue();
        ShowEmergency(PlayoutItem.FromLiveInput(name));
        AddLog($"⚠ Emergencia: satélite «{name}» en el aire", LogLevel.Warning);
    }

    /// <summary>Retransmite la URL y, cuando conecta, detiene el playout; si no conecta, lo registra y el playout sigue como estaba.</summary>
    private async Task<UrlStreamPlayer?> SwitchToStreamAsync(string name, string url)
    {
        var stream = new UrlStreamPlayer();
        // The engine keeps playing until the stream connects, so a failed connection leaves the
        // air as it was.
        if (await stream.StartAsync(url))
        {
            _playout.Stop();
            SyncQueue();
            return stream;
        }
        stream.Dispose();
        AddLog($"No se pudo conectar al stream «{name}»", LogLevel.Error);
        return null;
    }

    private async Task StartEmergencyStreamAsync(string name, string url)
    {
        // On failure nothing changes; on success any earlier emergency stream is released before
        // the new one is stored.
        if (await SwitchToStreamAsync(name, url) is not { } stream) return;
        _emergencyStream?.Dispose();
        _emergencyStream = stream;
        ShowEmergency(PlayoutItem.FromStreamUrl(new StreamUrlEntry { Name = name, Url = url }));
        AddLog($"⚠ Emergencia: stream «{name}» en el aire", LogLevel.Warning);
    }

    private void EndEmergency()
    {
        // Ending an emergency does not restart playout: the status returns to stopped and the
        // now-playing file is emptied.
        _emergencyStream?.Dispose();
        _emergencyStream = null;
        IsEmergencyActive = false;
        EngineStatus = "Detenido";
        StatusColor = Brushes.Gray;
        NowPlayingArtist = "---";
        NowPlayingTitle = "Sin reproducción";
        WriteMetadataFile(null);
        AddLog("Emergencia finalizada", LogLevel.Info);
    }

    // ── Cartwall y encoder ────────────────────────────────────────────────────

    private readonly List<(WaveOutEvent Wave, AudioFileReader Reader, CartwallButtonViewModel Button)> _mixChannels = new();

    private bool _loopCartActive;
    public bool LoopCartActive { get => _loopCartActive; set => SetProperty(ref _loopCartActive, value); }

    private bool _encoderConnected;
    public bool EncoderConnected { get => _encoderConnected; set => SetProperty(ref _encoderConnected, value); }
    private string _encoderStatusText = "Desconectado";
    public string EncoderStatusText { get => _encoderStatusText; set => SetProperty(ref _encoderStatusText, value); }
    private string _encoderListeners = "0";
    public string EncoderListeners { get => _encoderListeners; set => SetProperty(ref _encoderListeners, value); }
    private string _encoderBitrate = "";
    public string EncoderBitrate { get => _encoderBitrate; set => SetProperty(ref _encoderBitrate, value); }

    /// <summary>
    /// Stops the timer first so no tick runs during teardown, unhooks the static editor events,
    /// releases cart channels and streams, then the engine and HTTP client, and finally empties the
    /// now-playing file.
    /// </summary>
    public void Dispose()
    {
        _displayTimer.Stop();
        DisposeAutomation();
        WaveformEditorViewModel.TrackCuePointsSaved -= _playout.UpdateItemCuePoints;
        WaveformEditorViewModel.TrackIntroSaved -= _playout.UpdateItemIntro;
        WaveformEditorViewModel.TrackEchoTailSaved -= _playout.UpdateItemEchoTail;
        foreach (var (wave, reader, _) in _mixChannels) { wave.Dispose(); reader.Dispose(); }
        _mixChannels.Clear();
        _emergencyStream?.Dispose();
        _scheduledStream?.Player.Dispose();
        _playout.Dispose();
        _http.Dispose();
        WriteMetadataFile(null);
    }
}
