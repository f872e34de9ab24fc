/*
 * This part of the main view model reacts to playout events and keeps the bound lists and status
 * properties in step with them. When a queued item finishes, it fires any deferred emergency,
 * records history and advertisement plays, detects the end of a playlist, tops up the AutoDJ queue
 * and resets the now-playing display once nothing is on air. The library refresh loads and filters
 * tracks or advertisements off the UI thread, then rebuilds LibraryItems on the dispatcher.
 * Commercial blocks are spliced into the head of both the engine queue and the visible Queue, then
 * started at once, after the current song, or by a one-shot safety timer. Cart buttons play on
 * their own output devices, tracked in _mixChannels until they stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MahApps.Metro.IconPacks;
using NAudio.Wave;
using DordaNia.Core.Models;
using DordaNia.UI.ViewModels.Cartwall;
using DordaNia.UI.ViewModels.Library;

namespace DordaNia.UI.ViewModels;

public sealed partial class MainViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Handles the end of one playout item; every step below touches bound collections or
    /// properties, so the whole body runs on the UI dispatcher.
    /// </summary>
    private void OnTrackCompleted(PlayoutItem item)
    {
        // InvokeAsync only queues the work, so the caller returns before history, logging or the
        // UI reset have happened.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Si había una solicitud de emergencia pendiente, activarla ahora que
            // la pista terminó.
            if (_emergencyPending)
            {
                // The pending request is copied into locals and its fields are cleared before it
                // starts, so one request is consumed exactly once; a stream emergency starts
                // without being awaited, a satellite one runs inline.
                _emergencyPending = false;
                string name = _pendingEmergencyName;
                string url  = _pendingEmergencyUrl;
                bool isStream = _pendingEmergencyIsStream;
                _pendingEmergencyName = ""; _pendingEmergencyUrl = ""; _pendingEmergencyIsStream = false;
                if (isStream)
                    _ = StartEmergencyStreamAsync(name, url);
                else
                    ActivateSatelliteEmergency(name);
            }

            // Reproducción terminada — agregar al historial
            History.Insert(0, new QueueItemViewModel(item));
            // The separator appears only with an artist, e.g. artist "" and title "Intro" log as
            // "✔ Fin: Intro".
            AddLog($"✔ Fin: {item.Artist}{(item.Artist.Length > 0 ? " – " : "")}{item.Title}", LogLevel.Info);
            // Registrar la emisión de avisos que no fueron cancelados, perdidos ni fallidos.
            if (item.AdvertisementId.HasValue && item.Status is not (PlayoutStatus.Cancelled or PlayoutStatus.Missed or PlayoutStatus.Error))
            {
                // A missing or non-numeric block id is logged as null, e.g. "12" becomes 12 and
                // "abc" becomes null.
                int? blockId = int.TryParse(item.CommercialBlockId, out int parsed) ? parsed : null;
                // The play is recorded without awaiting, so a slow or failing write does not hold
                // up the dispatcher.
                _ = _logRepo.LogPlayAsync(item.AdvertisementId.Value, blockId);
            }

            // ── Fin de playlist ───────────────────────────────────────────────
            if (item.PlaylistId.HasValue)
            {
                int playlistId = item.PlaylistId.Value;
                // Only Track items enter the AutoDJ history, and an item without a TrackId is
                // stored with id 0.
                if (item.Type == PlayoutItemType.Track)
                    _autoDjHistory.Add((item.TrackId ?? 0, item.Artist, item.Title, DateTime.Now));

                // La playlist terminó si no suena ni queda nada de ella en cola.
                var nowPlaying = _playout.NowPlaying;
                // A null NowPlaying also counts as other playing, since then nothing from this
                // playlist is on air.
                bool otherPlaying = nowPlaying == null || nowPlaying.PlaylistId != playlistId;
                // The playlist ends only when nothing is on air from it and no item of it remains
                // in the queue. Example: the last item of playlist 7 finishes and the queue holds
                // no item of playlist 7, so the end is reported once.
                if (otherPlaying && !_playout.Queue.Any(q => q.PlaylistId == playlistId))
                {
                    // The name reported is whatever _activePlaylistName holds at this moment.
                    AddLog(IsAutoDjMode
                        ? $"■ Playlist \"{_activePlaylistName}\" finalizada — AutoDJ retoma la programación"
                        : $"■ Playlist \"{_activePlaylistName}\" finalizada",
                        LogLevel.Info);
                    RefreshPlaylistOverviewAsync();
                }
            }

            // AutoDJ: rellenar cola cuando baja del umbral
            if (IsAutoDjMode) _ = AutoDjFillQueueAsync();

            // Nada en el aire (ni playout, ni emergencia, ni stream programado) → resetear UI
            if (!IsRunning)
            {
                // With nothing on air the display returns to its idle values and the elapsed and
                // paused counters go back to zero, so the next item is timed from scratch; the
                // metadata file is written with null.
                EngineStatus = "Detenido";
                StatusColor  = System.Windows.Media.Brushes.Gray;
                StatusText   = "Reproducción detenida";
                _trackDuration = TimeSpan.Zero; _totalPausedTime = TimeSpan.Zero; NowPlayingArtist = "---"; NowPlayingTitle = "Sin reproducción"; NowPlayingTags = "";
                CountdownDisplay   = "-0:00"; ElapsedDisplay = "0:00";
                EndsAtDisplay      = ""; HasMixMarker = false;
                ProgressPercent    = 0; IsLastTenSeconds = false;
                NowPlayingIcon     = PackIconMaterialKind.StopCircleOutline;
                LevelLeft = 0; LevelRight = 0;
                WriteMetadataFile(null);
            }
        });
    }

    // ── Refresh Library ───────────────────────────────────────────────────────

    private async Task RefreshLibraryAsync()
    {
        // Any exception from the repositories or the dispatcher is caught and only logged, so a
        // failed load leaves LibraryItems unchanged.
        try
        {
            // Matching is a lower-cased substring test on the trimmed text; an empty search skips
            // filtering.
            var search = SearchText.Trim().ToLower();
            // The Advertisement view filters on name or client and returns early, so the category
            // filter below never applies to ads.
            if (_libType == "Advertisement")
            {
                var ads = await _adRepo.GetAllAsync();
                if (!string.IsNullOrEmpty(search))
                    ads = ads.Where(a =>
                        a.Name.ToLower().Contains(search) ||
                        a.Client.ToLower().Contains(search)).ToList();

                // Filtering is finished before this point, so the dispatcher only clears and
                // refills the collection.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    LibraryItems.Clear();
                    foreach (var ad in ads)
                        LibraryItems.Add(LibraryItemViewModel.FromAdvertisement(ad));
                });
                return;
            }

            var tracks = await _trackRepo.GetAllAsync();
            if (!string.IsNullOrEmpty(search))
                tracks = tracks.Where(t =>
                    t.Title.ToLower().Contains(search) ||
                    t.Artist.ToLower().Contains(search)).ToList();
            // Tracks are matched by category Type, not by the category itself; a track with no
            // category yields null and is dropped whenever the filter's Type has a value.
            if (_activeCategory != null)
            {
                var typeFilter = _activeCategory.Type;
                tracks = tracks.Where(t => t.Category?.Type == typeFilter).ToList();
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                LibraryItems.Clear();
                // Every track in the list gets the same item type taken from _libType; any value
                // not listed falls back to Track.
                var itemType = _libType switch
                {
                    "Jingle"  => PlayoutItemType.Jingle,
                    "Sweeper" => PlayoutItemType.Sweeper,
                    "Voice"   => PlayoutItemType.Voice,
                    "News"    => PlayoutItemType.News,
                    _         => PlayoutItemType.Track
                };
                foreach (var t in tracks)
                {
                    // A track with no category gets an empty name and the default colour #1E88E5.
                    var vm = LibraryItemViewModel.FromTrack(t,
                        t.Category?.Name ?? "",
                        t.Category?.Color ?? "#1E88E5",
                        itemType);
                    // _playedToday is keyed by PlayKey, so a track aired earlier today shows its
                    // play time.
                    if (_playedToday.TryGetValue(vm.PlayKey, out var playedAt))
                        vm.PlayedTodayAt = playedAt;
                    LibraryItems.Add(vm);
                }
            });
        }
        catch (Exception ex) { AddLog($"Error cargando biblioteca: {ex.Message}", LogLevel.Error); }
    }

    // ── Cartwall — canales de mezcla ──────────────────────────────────────────

    private void PlayCartInMix(CartwallButtonViewModel btn)
    {
        // Each press opens a new reader and output device, so one button can run several
        // overlapping copies, each a separate channel.
        var reader = new AudioFileReader(btn.FilePath);
        var wave   = new WaveOutEvent();
        wave.Init(reader);
        var channel = (wave, reader, btn);
        _mixChannels.Add(channel);
        // PlaybackStopped is raised both at the natural end and after a manual stop; the handler
        // moves to the UI thread because it edits _mixChannels and button state.
        wave.PlaybackStopped += (_, _) =>
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Canal ya detenido a mano — nada que hacer.
                if (!_mixChannels.Any(c => c.Wave == wave)) return;
                // While looping is on, the channel rewinds and plays again instead of being
                // released, so it stays in _mixChannels.
                if (LoopCartActive)
                {
                    reader.Position = 0;
                    wave.Play();
                    return;
                }
                _mixChannels.Remove(channel);
                wave.Dispose();
                reader.Dispose();
                // The button stays lit while another copy of it still plays, e.g. with two
                // overlapping copies the first to end leaves IsPlaying true.
                if (!_mixChannels.Any(c => c.Button == btn))
                    btn.IsPlaying = false;
            });
        wave.Play();
        btn.IsPlaying = true;
    }

    // ── Streaming — fuente del punto de montaje ───────────────────────────────

    private static JsonElement FindMountSource(IEnumerable<JsonElement> sources, string mount) =>
        sources.FirstOrDefault(e =>
            e.TryGetProperty("listenurl", out var url) && (url.GetString()?.Contains(mount) ?? false));

    // ── Bloques comerciales ───────────────────────────────────────────────────

    private static bool BlockFiresAt(JsonElement times, string timeKey) =>
        times.EnumerateArray().Any(e => e.GetString() == timeKey);

    /// <summary>
    /// An empty block only sets a status message; otherwise its items go ahead of the existing
    /// queue, then either interrupt the current song at once or wait for it within maxWaitSec, with
    /// any exception reported in StatusText.
    /// </summary>
    private void FireCommercialBlock(CommercialBlock block, List<PlayoutItem> items, bool immediate, int maxWaitSec)
    {
        if (items.Count == 0)
        {
            Application.Current.Dispatcher.Invoke(() =>
                StatusText = $"Bloque \"{block.Name}\" sin comerciales asignados — omitido");
            return;
        }

        try
        {
            if (immediate)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Positions rise with each insert so the block keeps its order: items A, B, C
                    // land at 0, 1, 2 in both queues.
                    int pos = 0;
                    foreach (var it in items)
                    {
                        _playout.InsertAt(pos, it);
                        Queue.Insert(pos, new QueueItemViewModel(it));
                        pos++;
                    }
                    RemovePostBlockJingle(items.Count);
                    RefreshQueueStartTimes();
                    if (_playout.IsRunning)
                    {
                        // With the block now at the head of the queue, skipping the current item
                        // cuts the running song short.
                        _playout.SkipCurrent();
                        AddLog($"⏭ Bloque \"{block.Name}\" → interrumpió canción (Inmediato)", LogLevel.Info);
                    }
                    else
                    {
                        _playout.Start();
                        AddLog($"▶ Bloque \"{block.Name}\" → inicio inmediato (engine reiniciado)", LogLevel.Info);
                    }
                    StatusText = $"Bloque comercial \"{block.Name}\" → inicio inmediato";
                });
            }
            else
            {
                // A private copy and its id set let the safety timer check these exact items
                // later, whatever happens to the caller's list.
                var captured = items.ToList();
                string blockName = block.Name;
                var capturedIds = captured.Select(i => i.Id).ToHashSet();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    int pos = 0;
                    foreach (var it in captured)
                    {
                        _playout.InsertAt(pos, it);
                        Queue.Insert(pos, new QueueItemViewModel(it));
                        pos++;
                    }
                    RemovePostBlockJingle(captured.Count);
                    RefreshQueueStartTimes();
                    // The remaining time is read after the block is queued and decides between
                    // waiting and cutting the song.
                    double remaining = GetCurrentSongRemainingSeconds();

                    if (!_playout.IsRunning)
                    {
                        _playout.Start();
                        AddLog($"▶ Bloque \"{blockName}\" → inicio directo (engine estaba detenido)", LogLevel.Info);
                        StatusText = $"Bloque \"{blockName}\" → inicio directo";
                        return;
                    }

                    // Example: with maxWaitSec 30, 95 s left cuts the song now, while 20 s left
                    // lets it finish.
                    if (remaining > maxWaitSec)
                    {
                        _playout.SkipCurrent();
                        AddLog($"⏭ Bloque \"{blockName}\" → inicio en hora (tolerancia {maxWaitSec}s < {remaining:F0}s restantes)", LogLevel.Warning);
                        StatusText = $"Bloque \"{blockName}\" → inicio en hora";
                        return;
                    }

                    // Below 6 s the estimate is not shown and the tolerance is shown instead, e.g.
                    // 3 s left with 30 s tolerance shows "máx. 30s".
                    string eta = remaining > 5 ? $"~{remaining:F0}s" : $"máx. {maxWaitSec}s";
                    AddLog($"Bloque \"{blockName}\" en cola — canción termina en {eta}", LogLevel.Info);
                    StatusText = $"Bloque \"{blockName}\" — espera fin de canción ({eta})";

                    // Timer de seguridad: si el bloque sigue sin arrancar, se fuerza.
                    var safetyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(maxWaitSec, remaining + 10)) };
                    // The interval is the larger of the tolerance and the time left plus 10 s,
                    // e.g. 30 and 20 s give 30 s, 30 and 25 s give 35 s; the timer stops at its
                    // first tick, so it fires once.
                    safetyTimer.Tick += (_, _) =>
                    {
                        safetyTimer.Stop();
                        // The block is forced only if none of its items is on air and at least one
                        // is still queued; a running engine skips its song, a stopped one is
                        // started.
                        Guid nowId = _playout.NowPlaying?.Id ?? Guid.Empty;
                        bool pending = _playout.Queue.Any(q => capturedIds.Contains(q.Id));
                        if (!capturedIds.Contains(nowId) && pending)
                        {
                            if (_playout.IsRunning)
                            {
                                AddLog($"⏭ Bloque \"{blockName}\" → safety timer expiró, interrumpiendo canción", LogLevel.Warning);
                                _playout.SkipCurrent();
                                return;
                            }
                            AddLog($"▶ Bloque \"{blockName}\" → safety timer: engine reiniciado", LogLevel.Warning);
                            _playout.Start();
                        }
                    };
                    safetyTimer.Start();
                });
            }
        }
        catch (Exception ex)
        {
            // Failures are shown in StatusText only and are not logged.
            Application.Current.Dispatcher.Invoke(() =>
                StatusText = $"Error en bloque \"{block.Name}\": {ex.Message}");
        }
    }

    // ── Rotación vigente ──────────────────────────────────────────────────────

    private async Task<(Rotation? rotation, int blockId)> ResolveCurrentRotationAsync(DateTime now)
    {
        // A forced rotation for the date wins, then the rotation of the active schedule block,
        // then the first stored rotation with elements; only the schedule case returns a real
        // block id, the others return -1.
        var forcedDay = await _fdRepo.GetByDateAsync(now.Date);
        if (forcedDay?.RotationId != null)
        {
            var r = await _rotRepo.GetByIdAsync(forcedDay.RotationId.Value);
            // A forced rotation that is missing or has no elements falls through to the schedule.
            if (r?.Elements.Count > 0) return (r, -1);
        }

        var block = await _schedRepo.GetActiveBlockAsync(now.DayOfWeek, TimeOnly.FromDateTime(now));
        if (block?.Rotation?.Elements.Count > 0) return (block.Rotation, block.Id);

        var all = await _rotRepo.GetAllAsync();
        // If no rotation has elements, the result is (null, -1).
        return (all.FirstOrDefault(r => r.Elements.Count > 0), -1);
    }
}
