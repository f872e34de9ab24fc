/*
 * Runs the main view model's unattended work. A five-second timer calls OnMinuteTickAsync, which
 * acts once per new HH:mm. At each hour change it resets the advertisement counters. It then ends
 * and starts scheduled stream URLs. Unless an emergency or a scheduled stream is on air, it fires
 * due commercial blocks and scheduled playlists into the playout and Queue. Alongside this it
 * manages cartwall categories and buttons, encoder streams fed from a shared loopback capture or
 * their own input, a ten-second encoder status poll and the master meter. StartAutomation wires
 * all of this up, and DisposeAutomation stops it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using DordaNia.Core.Audio.DSP;
using DordaNia.Core.Audio.Engine;
using DordaNia.Core.Audio.Network;
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;
using DordaNia.UI.ViewModels.Cartwall;
using DordaNia.UI.Views.Dialogs;

namespace DordaNia.UI.ViewModels;

/// <summary>
/// Lo que corre solo: bloques comerciales y playlists programadas (comprobación por minuto),
/// sweeper sobre la intro, emergencia, cartwall, medidor master y encoder.
/// </summary>
public sealed partial class MainViewModel
{
    private readonly CommercialBlockRepository _blockRepo = new();
    private readonly CartwallRepository _cartRepo = new();
    /// <summary>
    /// Ticks every five seconds so a new minute is caught within seconds; _lastMinuteKey makes the
    /// rest of each minute a no-op.
    /// </summary>
    private readonly DispatcherTimer _minuteTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _encoderTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly LoopbackAudioMeter _masterMeter = new();
    /// <summary>
    /// Per-category count of tracks that reached the counting step in PlayIntroSweeperAsync.
    /// </summary>
    private readonly Dictionary<int, int> _introSweeperCounts = new();
    /// <summary>
    /// Empty until the first tick, so the first tick never counts as an hour change.
    /// </summary>
    private string _lastMinuteKey = "";

    /// <summary>Une lo que corre solo; lo llama el constructor.</summary>
    private void StartAutomation()
    {
        _minuteTimer.Tick += async (_, _) => await OnMinuteTickAsync(DateTime.Now);
        _minuteTimer.Start();
        _encoderTimer.Tick += async (_, _) => await PollEncoderAsync();
        _encoderTimer.Start();
        _displayTimer.Tick += (_, _) =>
        {
            var (l, r) = _masterMeter.GetPeakLevels();
            // Peak levels are multiplied by 100 for the meter bars.
            MasterLeft = l * 100;
            MasterRight = r * 100;
        };
        OpenEmergencyCommand = new RelayCommand(OpenEmergency);
        PlayCartCommand = new RelayCommand<CartwallButtonViewModel>(b =>
        {
            if (b == null) return;
            b.IsPlaying = !b.IsPlaying; // el clic ya cambió el botón: el valor final debe notificarse
            try { PlayCartInMix(b); }
            catch (Exception ex) { AddLog($"Cartwall «{b.Label}»: {ex.Message}", LogLevel.Error); }
            // The final state is whether a mix channel still holds this button, so a failed or
            // stopped play shows as off.
            b.IsPlaying = _mixChannels.Any(c => c.Button == b);
        });
        AddCartCategoryCommand = new RelayCommand(async () => await AddCartCategoryAsync());
        AddCartFilesCommand = new RelayCommand(async () => await AddCartFilesAsync());
        ConnectEncoderCommand = new RelayCommand(async () =>
        {
            try { await ConnectEncodersAsync(); }
            catch (Exception ex) { AddLog($"Encoder: {ex.Message}", LogLevel.Error); DisconnectEncoders(); }
        }, () => _streams.Count == 0);
        DisconnectEncoderCommand = new RelayCommand(DisconnectEncoders, () => _streams.Count > 0);
        _ = LoadCartwallAsync();
        // At startup only enabled servers marked AutoConnect are connected.
        if (_config.EncoderServers.Any(s => s.IsEnabled && s.AutoConnect)) _ = ConnectEncodersAsync(autoOnly: true);
    }

    public ICommand OpenEmergencyCommand { get; private set; } = null!;
    public ICommand PlayCartCommand { get; private set; } = null!;
    public ICommand AddCartCategoryCommand { get; private set; } = null!;
    public ICommand AddCartFilesCommand { get; private set; } = null!;
    public ICommand ConnectEncoderCommand { get; private set; } = null!;
    public ICommand DisconnectEncoderCommand { get; private set; } = null!;

    private double _masterLeft, _masterRight;
    public double MasterLeft { get => _masterLeft; set => SetProperty(ref _masterLeft, value); }
    public double MasterRight { get => _masterRight; set => SetProperty(ref _masterRight, value); }

    /// <summary>
    /// Maps Monday to bit 0 through Sunday to bit 6. Sunday (0) gives (0-1+7)%7 = 6, so 1&lt;&lt;6;
    /// Monday (1) gives 0, so 1.
    /// </summary>
    private static DaysOfWeekFlags DayFlag(DateTime d) => (DaysOfWeekFlags)(1 << (((int)d.DayOfWeek - 1 + 7) % 7));

    // ── Comprobación por minuto ───────────────────────────────────────────────

    private async Task OnMinuteTickAsync(DateTime now)
    {
        string key = now.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Later ticks in the same minute stop here.
        if (key == _lastMinuteKey) return;
        // Compares the two hour digits. For example, "09:59" followed by "10:00" is a new hour.
        bool newHour = _lastMinuteKey.Length > 0 && _lastMinuteKey[..2] != key[..2];
        _lastMinuteKey = key;
        // An hour change into "00" is midnight, which clears the record of what played today.
        if (newHour && key[..2] == "00") _playedToday.Clear();
        try
        {
            if (newHour)
            {
                await _adRepo.ResetHourlyCountersAsync();
                await _adRepo.ResetDailyCountersAsync();
            }
            // Checked before the emergency test, so a scheduled stream still ends at its EndTime
            // during an emergency.
            if (_scheduledStream?.EndTime == key) EndScheduledStream(resume: true);
            if (IsEmergencyActive) return; // nada de lo programado arranca el playout sobre la emergencia
            // The config is read fresh each minute, so saved stream URL changes apply without a
            // restart. Only the first due entry starts.
            if (_scheduledStream == null)
                foreach (var entry in AppConfig.Load().StreamUrls)
                    if (StreamUrlIsDue(entry, now, key)) { await StartScheduledStreamAsync(entry); break; }
            if (_scheduledStream != null) return; // ni sobre un stream programado
            // In Auto DJ mode commercial blocks fire only when _autoDjWithCommercials is set.
            // Playlists below fire in either mode.
            if (!IsAutoDjMode || _autoDjWithCommercials)
                foreach (var block in await _blockRepo.GetAllAsync())
                    if (block.IsActive && (block.Days & DayFlag(now)) != 0 && BlockIsDue(block, key))
                        await FireBlockAsync(block);
            foreach (var playlist in await _playlistRepo.GetAllAsync())
                if (PlaylistIsDue(playlist, now, key))
                    await FirePlaylistAsync(playlist, now);
        }
        catch (Exception ex) { AddLog($"Programación: {ex.Message}", LogLevel.Error); }
    }

    /// <summary>ScheduledTimes manda; con la lista vacía vale StartTime.</summary>
    private static bool BlockIsDue(CommercialBlock block, string key)
    {
        // ScheduledTimes must be a JSON array. Unparsable text throws, and the tick's catch then
        // drops the rest of this minute's checks.
        using var doc = JsonDocument.Parse(block.ScheduledTimes);
        return doc.RootElement.GetArrayLength() > 0
            ? BlockFiresAt(doc.RootElement, key)
            : block.StartTime.ToString("HH:mm", CultureInfo.InvariantCulture) == key;
    }

    private async Task<PlayoutItem?> BumperAsync(int? trackId)
    {
        // A null id or a missing track gives no bumper.
        var track = trackId is { } id ? await _trackRepo.GetByIdAsync(id) : null;
        return track == null ? null : PlayoutItem.FromBumper(track.FilePath, track.Title);
    }

    /// <summary>
    /// Cortina de entrada, los anuncios vigentes del bloque (en orden o mezclados según
    /// ShuffleAds) y cortina de salida. Con DelayEnabled el bloque espera el fin de la canción
    /// como mucho un número de minutos al azar entre DelayMinFrom y DelayMinTo; sin él, entra ya.
    /// </summary>
    private async Task FireBlockAsync(CommercialBlock block)
    {
        var items = new List<PlayoutItem>();
        foreach (var ad in await _blockRepo.GetBlockAdsAsync(block.Id))
            if (AdvertisementScheduler.IsEligible(ad))
            {
                var it = PlayoutItem.FromAdvertisement(ad);
                it.CommercialBlockId = block.Id.ToString();
                items.Add(it);
            }
        // Bumpers are added only when at least one ad is eligible, so an empty block never gets
        // just its bumpers.
        if (items.Count > 0)
        {
            if (await BumperAsync(block.IntroBumperTrackId) is { } intro) items.Insert(0, intro);
            if (await BumperAsync(block.OutroBumperTrackId) is { } outro) items.Add(outro);
        }
        // The bounds are put in order and Next's upper bound is exclusive, hence hi + 1. A From of
        // 5 and a To of 2 give 2 to 5 minutes, which is 120 to 300 seconds.
        int lo = Math.Min(block.DelayMinFrom, block.DelayMinTo), hi = Math.Max(block.DelayMinFrom, block.DelayMinTo);
        FireCommercialBlock(block, items, !block.DelayEnabled, Random.Shared.Next(lo, hi + 1) * 60);
    }

    /// <summary>Una vez: ScheduledAt (UTC) en este minuto; recurrente: el día y StartTime. LastFiredAt evita repetir el minuto.</summary>
    private static bool PlaylistIsDue(Playlist p, DateTime now, string key)
    {
        // Normal mode playlists are never fired by the schedule.
        if (!p.IsActive || p.ScheduleMode == PlaylistScheduleMode.Normal) return false;
        // Compares to the minute. For example, a LastFiredAt of 10:00:03 blocks a tick at 10:00:08
        // of the same day.
        if (p.LastFiredAt is { } last && last.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) == now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)) return false;
        // OneTime compares the local form of ScheduledAt with the current minute. Recurring checks
        // the weekday bit and StartTime.
        return p.ScheduleMode == PlaylistScheduleMode.OneTime
            ? p.ScheduledAt is { } at && at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) == now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : (p.Days & DayFlag(now)) != 0 && p.StartTime.ToString("HH:mm", CultureInfo.InvariantCulture) == key;
    }

    /// <summary>
    /// Copias de sus pistas al frente de la cola. MaxWaitMinutes > 0: la canción en el aire se
    /// corta si dura más que eso; 0: espera a que el operador la dé paso.
    /// </summary>
    private async Task FirePlaylistAsync(Playlist playlist, DateTime now)
    {
        // Tracks follow Position order; each copy is tagged with the playlist's Id.
        var items = playlist.Items.OrderBy(i => i.Position).Select(i =>
        {
            var it = ItemFromTrack(i.Track);
            it.PlaylistId = playlist.Id;
            return it;
        }).ToList();
        // Marked as fired before the empty check, so an empty playlist still counts as fired this
        // minute.
        await _playlistRepo.MarkFiredAsync(playlist.Id, now);
        if (items.Count == 0) return;
        _activePlaylistName = playlist.Name;
        AddLog($"▶ Playlist programada \"{playlist.Name}\"", LogLevel.Info);
        if (playlist.MaxWaitMinutes > 0)
        {
            // Reuses the commercial block path with a block that holds only the name. It waits
            // rather than cutting in at once, for up to MaxWaitMinutes × 60 seconds; for example,
            // 3 gives 180.
            FireCommercialBlock(new CommercialBlock { Name = playlist.Name }, items, false, playlist.MaxWaitMinutes * 60);
            return;
        }
        // Inserting at i keeps the playlist's order at the front. The engine and the visible Queue
        // are changed index by index so they stay in step.
        for (int i = 0; i < items.Count; i++)
        {
            _playout.InsertAt(i, items[i]);
            Queue.Insert(i, new QueueItemViewModel(items[i]));
        }
        RefreshQueueStartTimes();
    }

    // ── URLs de stream programadas ────────────────────────────────────────────

    /// <summary>El stream programado en el aire, su elemento, su hora de fin y si el playout sonaba antes.</summary>
    private (UrlStreamPlayer Player, PlayoutItem Item, string EndTime, bool Resume)? _scheduledStream;

    /// <summary>Activa, con StartTime en este minuto y, o su fecha (yyyy-MM-dd) hoy, o sin fecha el día de hoy marcado.</summary>
    private static bool StreamUrlIsDue(StreamUrlEntry e, DateTime now, string key) =>
        e.IsEnabled && e.StartTime == key && (e.Date.Length > 0
            ? e.Date == now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : new[] { e.Sunday, e.Monday, e.Tuesday, e.Wednesday, e.Thursday, e.Friday, e.Saturday }[(int)now.DayOfWeek]);

    /// <summary>La URL entra en el aire en lugar del playout y se muestra como cualquier elemento.</summary>
    private async Task StartScheduledStreamAsync(StreamUrlEntry entry)
    {
        // Records whether the playout was running before the stream takes over, so
        // EndScheduledStream can resume it.
        bool resume = _playout.IsRunning;
        // If the switch yields no player, nothing is recorded and the playout state is unchanged.
        if (await SwitchToStreamAsync(entry.Name, entry.Url) is not { } player) return;
        var item = PlayoutItem.FromStreamUrl(entry);
        item.StartedAt = DateTime.Now;
        _scheduledStream = (player, item, entry.EndTime, resume);
        // A live stream has no length, so the elapsed, countdown and progress displays are reset
        // instead of driven.
        ElapsedDisplay = "0:00"; CountdownDisplay = "-0:00"; EndsAtDisplay = ""; ProgressPercent = 0; IsLastTenSeconds = false;
        OnNowPlaying(item);
    }

    /// <summary>El stream sale del aire como un elemento terminado; a su hora de fin el playout sigue con su cola si sonaba antes.</summary>
    private void EndScheduledStream(bool resume)
    {
        if (_scheduledStream is not { } s) return;
        // Cleared first, so the minute check sees no stream while this one shuts down.
        _scheduledStream = null;
        s.Player.Dispose();
        s.Item.Status = PlayoutStatus.Played;
        // The actual duration is the time the stream was on air.
        s.Item.ActualDuration = DateTime.Now - s.Item.StartedAt;
        OnTrackCompleted(s.Item);
        // Restarts only if the caller asks, the playout was running before the stream and it is
        // not running now.
        if (resume && s.Resume && !_playout.IsRunning) { _playout.Start(); SetRunningStatus(); }
    }

    // ── Sweeper sobre la intro ────────────────────────────────────────────────

    /// <summary>Cada IntroSweeperEvery-ésima pista de una categoría con el sweeper activo lleva uno encima de la intro.</summary>
    private async Task PlayIntroSweeperAsync(PlayoutItem item, Category? category)
    {
        if (item.Type != PlayoutItemType.Track || item.CategoryId is not { } catId) return;
        // A queue override, when set, wins over the item's own sweeper mode.
        if ((item.QueueSweeperOverride ?? item.SweeperMode) == IntroSweeperMode.None) return;
        if (category is not { IntroSweeperEnabled: true, IntroSweeperCategoryId: { } sweeperCat }) return;
        // Counts only tracks that pass the checks above. With IntroSweeperEvery 3, the 3rd, 6th
        // and so on get a sweeper; a value of 0 or less acts as 1, which means every track.
        int count = _introSweeperCounts[catId] = _introSweeperCounts.GetValueOrDefault(catId) + 1;
        if (count % Math.Max(1, category.IntroSweeperEvery) != 0) return;
        // Candidates come from the sweeper category and all its descendant categories; one is
        // picked at random.
        var sweepers = await _trackRepo.GetByCategoryIdsAsync(await _catRepo.GetAllDescendantIdsAsync(sweeperCat));
        if (sweepers.Count == 0) return;
        var sweeper = sweepers[Random.Shared.Next(sweepers.Count)];
        _playout.PlayIntroOverlay(item, sweeper.FilePath, sweeper.LufsIntegrated, sweeper.CueIn, -8);
    }

    // ── Emergencia ────────────────────────────────────────────────────────────

    private void OpenEmergency()
    {
        var dialog = new EmergencyInputDialog { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
        // The dialog is modal, so its fields are read only after it closes.
        if (!dialog.Confirmed) return;
        bool isStream = dialog.InputType == EmergencyInputType.Stream;
        if (dialog.SwitchNow)
        {
            if (isStream) _ = StartEmergencyStreamAsync(dialog.InputName, dialog.StreamUrl);
            else ActivateSatelliteEmergency(dialog.InputName);
            return;
        }
        (_emergencyPending, _pendingEmergencyName, _pendingEmergencyUrl, _pendingEmergencyIsStream) =
            (true, dialog.InputName, dialog.StreamUrl, isStream);
        AddLog($"Emergencia «{dialog.InputName}» al terminar la pista", LogLevel.Warning);
    }

    // ── Cartwall ──────────────────────────────────────────────────────────────

    public ObservableCollection<CartwallCategory> CartwallCategories { get; } = new();
    public ObservableCollection<CartwallButtonViewModel> CartButtons { get; } = new();
    public string NewCartCategoryName { get; set; } = "";

    private CartwallCategory? _selectedCartCategory;
    public CartwallCategory? SelectedCartCategory
    {
        get => _selectedCartCategory;
        // Every change of selected category reloads its buttons, without waiting for the load to
        // finish.
        set { if (SetProperty(ref _selectedCartCategory, value)) _ = LoadCartButtonsAsync(); }
    }

    private async Task LoadCartwallAsync()
    {
        CartwallCategories.Clear();
        foreach (var c in await _cartRepo.GetAllCategoriesAsync()) CartwallCategories.Add(c);
        // Picks the first category only when none is selected yet.
        SelectedCartCategory ??= CartwallCategories.FirstOrDefault();
    }

    private async Task LoadCartButtonsAsync()
    {
        var category = SelectedCartCategory;
        if (category == null) { CartButtons.Clear(); return; }
        var slots = await _cartRepo.GetSlotsByCategoryAsync(category.Id);
        // Una carga de una categoría elegida antes que termine tarde no pisa la actual.
        if (category != SelectedCartCategory) return;
        CartButtons.Clear();
        foreach (var slot in slots.OrderBy(s => s.Position))
            CartButtons.Add(new CartwallButtonViewModel(slot));
    }

    private async Task AddCartCategoryAsync()
    {
        // Blank names are ignored, and the name is trimmed before it is stored.
        if (NewCartCategoryName.Trim().Length == 0) return;
        var cat = await _cartRepo.AddCategoryAsync(NewCartCategoryName.Trim());
        await LoadCartwallAsync();
        // Reselected by Id because the reload fills the list with new objects.
        SelectedCartCategory = CartwallCategories.FirstOrDefault(c => c.Id == cat.Id);
    }

    /// <summary>Cada archivo elegido ocupa una ranura nueva al final de la categoría elegida.</summary>
    private async Task AddCartFilesAsync()
    {
        if (SelectedCartCategory == null) return;
        var dlg = new OpenFileDialog { Multiselect = true, Filter = "Audio|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma" };
        if (dlg.ShowDialog() != true) return;
        // New slots go after the highest existing position. For example, positions 0, 1 and 4 give
        // 5, then 6 and so on.
        int position = CartButtons.Count == 0 ? 0 : CartButtons.Max(b => b.Slot.Position) + 1;
        // Each file is saved as its own slot, labelled with its file name minus the extension.
        foreach (var path in dlg.FileNames)
            await _cartRepo.UpsertSlotAsync(new CartwallSlot
            {
                CategoryId = SelectedCartCategory.Id, Position = position++,
                Label = System.IO.Path.GetFileNameWithoutExtension(path), FilePath = path
            });
        await LoadCartButtonsAsync();
    }

    // ── Encoder ───────────────────────────────────────────────────────────────

    private readonly List<(StreamingService Service, EncoderServer Server)> _streams = new();
    /// <summary>
    /// One capture of the program output is shared by every Mix server; it is null when none is
    /// connected.
    /// </summary>
    private WasapiLoopbackCapture? _loopback;

    /// <summary>
    /// Conecta los servidores activos: en modo Mix todos comparten una captura loopback de la
    /// salida del programa; en line input el servicio captura su propio dispositivo.
    /// </summary>
    private async Task ConnectEncodersAsync(bool autoOnly = false)
    {
        // The config is read fresh, so the latest saved servers are used; autoOnly narrows the
        // list to AutoConnect servers.
        foreach (var server in AppConfig.Load().EncoderServers.Where(s => s.IsEnabled && (!autoOnly || s.AutoConnect)))
        {
            // A line input server gets a null format and captures its own device.
            WaveFormat? format = null;
            if (server.AudioSource == AudioSourceType.Mix)
            {
                // Created by the first Mix server and reused by the others.
                if (_loopback == null)
                {
                    _loopback = new WasapiLoopbackCapture();
                    _loopback.DataAvailable += (_, e) =>
                    {
                        // Iterates over a copy, because the capture raises DataAvailable on its
                        // own thread while the UI thread may change _streams.
                        foreach (var (svc, _) in _streams.ToArray()) svc.FeedAudio(e.Buffer, 0, e.BytesRecorded);
                    };
                    _loopback.StartRecording();
                }
                format = _loopback.WaveFormat;
            }
            var service = new StreamingService();
            // Status messages are marshalled to the dispatcher before logging.
            service.StatusChanged += msg => Application.Current.Dispatcher.InvokeAsync(() => AddLog($"Encoder {server.Name}: {msg}", LogLevel.Info));
            if (await service.StartAsync(server, format))
            {
                _streams.Add((service, server));
                EncoderConnected = true;
                EncoderStatusText = "Conectado";
            }
            else
            {
                AddLog($"Encoder {server.Name}: no se pudo conectar {service.LastError}", LogLevel.Error);
                // A server that fails to connect is logged and its service disposed; the others
                // are still tried.
                service.Dispose();
            }
        }
        // With nothing connected, DisconnectEncoders releases the loopback and resets the status.
        // Otherwise the status is polled at once instead of after the ten-second wait.
        if (_streams.Count == 0) DisconnectEncoders();
        else await PollEncoderAsync();
    }

    private void DisconnectEncoders()
    {
        // Services are disposed before the capture that feeds them is stopped.
        foreach (var (svc, _) in _streams) svc.Dispose();
        _streams.Clear();
        _loopback?.StopRecording();
        _loopback?.Dispose();
        _loopback = null;
        EncoderConnected = false;
        EncoderStatusText = "Desconectado";
        EncoderListeners = "0";
        EncoderBitrate = "";
    }

    private async Task UpdateEncoderMetadataAsync(PlayoutItem item)
    {
        // Iterates over a copy. A failing server is logged as a warning and does not stop the
        // metadata update for the others.
        foreach (var (svc, server) in _streams.ToArray())
            if (server.SendIcyMetadata)
                try { await svc.UpdateMetadataAsync(item.Artist, item.Title); }
                catch (Exception ex) { AddLog($"Encoder {server.Name}: {ex.Message}", LogLevel.Warning); }
    }

    /// <summary>Oyentes y bitrate del primer servidor Icecast conectado, de su /status-json.xsl.</summary>
    private async Task PollEncoderAsync()
    {
        // With no streams the default tuple gives a null service, and the poll does nothing.
        var (svc, server) = _streams.FirstOrDefault();
        if (svc == null) return;
        if (!svc.IsStreaming)
        {
            EncoderConnected = false;
            // Shows the service's last error, or a reconnecting message while it has none.
            EncoderStatusText = svc.LastError ?? "Reconectando…";
            return;
        }
        // Only Icecast servers are polled for listeners and bitrate.
        if (server.Type != EncoderType.Icecast) return;
        // Adds a leading slash if missing: "live" becomes "/live".
        string mount = server.MountPoint.StartsWith('/') ? server.MountPoint : "/" + server.MountPoint;
        try { await UpdateEncoderStatusAsync(mount, $"http://{server.Host}:{server.Port}", server.Bitrate); }
        catch (Exception ex) { EncoderStatusText = "Sin estado: " + ex.Message; }
    }

    private void DisposeAutomation()
    {
        // Timers stop first so no tick starts during teardown; then the encoders and the meter are
        // released.
        _minuteTimer.Stop();
        _encoderTimer.Stop();
        DisconnectEncoders();
        _masterMeter.Dispose();
    }
}
