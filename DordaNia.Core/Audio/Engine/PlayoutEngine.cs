using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using DordaNia.Core.Audio.Metadata;
using DordaNia.Core.Audio.DSP;
using DordaNia.Core.Audio.Providers;
using DordaNia.Core.Interfaces;
using DordaNia.Core.Models;
using System.Timers;

namespace DordaNia.Core.Audio.Engine;

/// <summary>
/// Motor de mezcla de reproducción. Utiliza dos instancias de <see cref="AudioEngine"/> para
/// realizar crossfade entre canciones: el motor saliente baja su volumen mientras el
/// entrante ya suena. El <b>punto de inicio</b> de cada crossfade puede
/// fijarse con el <see cref="PlayoutItem.CueOut"/> de la pista (marca de mezcla).
/// </summary>
public sealed class PlayoutEngine : IPlayoutEngine, IDisposable
{
    private readonly AudioEngine _engineA = new();
    private readonly AudioEngine _engineB = new();
    /// <summary>
    /// Which engine is on air: true means _engineA is active and _engineB is the standby. A
    /// crossfade flips it before the incoming engine plays. A natural end flips it only when the
    /// standby already holds the next item.
    /// </summary>
    private bool _useA = true;

    private readonly List<PlayoutItem> _queue = new();
    private PlayoutItem? _nowPlaying;
    private bool _isRunning;
    /// <summary>
    /// Volatile because the monitor timer, engine events and async continuations all read it from
    /// different threads. It is written only under _crossfadeLock when set, and cleared in
    /// StartCrossfadeAsync's finally.
    /// </summary>
    private volatile bool _crossfading;
    private readonly object _crossfadeLock = new();
    private bool _stopAfterCurrent;
    private bool _isPaused;
    /// <summary>
    /// When the pause began, and the time the item in _pausedItem has spent paused or been moved
    /// back by Seek or Restart: the watchdog leaves that time out.
    /// </summary>
    private DateTime _pausedAt;
    private PlayoutItem? _pausedItem;
    private TimeSpan _pausedTime;
    /// <summary>
    /// Replaced, never reused, after every Cancel. A token handed to an earlier fade stays
    /// cancelled while new fades get a fresh one.
    /// </summary>
    private CancellationTokenSource _fadeOutCts = new();

    // Precarga del motor en espera: mientras una canción suena, la siguiente se
    // carga por adelantado; al reproducirse, el arranque es instantáneo.
    private volatile bool _standbyReady;
    /// <summary>
    /// Guards PreloadStandbyAsync against re-entry. Stop and the full-load paths clear it so that a
    /// stale preload cannot mark the standby as ready.
    /// </summary>
    private volatile bool _preloading;
    /// <summary>
    /// _standbyReady counts only while this reference equals the item PeekNext returns. Every
    /// consumer checks identity, so a queue edit after preloading makes the preload ignored instead
    /// of played.
    /// </summary>
    private PlayoutItem? _standbyItem;

    private System.Threading.Timer? _videoTimer;
    private PlayoutItem? _videoItem;
    private readonly System.Timers.Timer _monitor;

    private volatile bool _loop;
    /// <summary>
    /// The item the current replay copy was made from. When _nowPlaying no longer matches it,
    /// PeekNext builds a new copy.
    /// </summary>
    private PlayoutItem? _loopSource;
    private PlayoutItem? _loopNext;

    // Sweeper sobre la intro de la pista al aire.
    private WaveOutEvent? _overlayOut;
    private WaveStream? _overlayReader;
    private AudioEngine? _overlayDucked;
    /// <summary>
    /// Overlay generation counter. Each new overlay or forced end bumps it, so late PlaybackStopped
    /// callbacks and running duck ramps with an older value do nothing.
    /// </summary>
    private int _overlayGen;
    private readonly object _overlayLock = new();

    public float CrossfadeDuration { get; set; } = 3.5f;
    public float AdvertisementCrossfadeDuration { get; set; } = 1.0f;
    public float FadeOutDuration { get; set; } = 2.8f;
    public PlayoutItem? NowPlaying => _nowPlaying;
    /// <summary>Nivel objetivo de la mezcla en dBFS.</summary>
    public float MixLevelDb { get; set; } = -14f;

    /// <summary>
    /// Sonoridad percibida objetivo. -16 LUFS es el estándar de radio en streaming:
    /// todas las pistas se normalizan a este nivel.
    /// </summary>
    public float TargetLufs { get; set; } = -16f;
    public float VideoCrossfadeDuration { get; set; } = 1.5f; // tiempo de anticipación del avance en videos

    private AudioEngine ActiveEngine => _useA ? _engineA : _engineB;
    private AudioEngine StandbyEngine => _useA ? _engineB : _engineA;

    public PlayoutEngine()
    {
        _engineA.TrackEnded += OnTrackEnded;
        _engineB.TrackEnded += OnTrackEnded;
        _engineA.LevelChanged += (_, e) => OnLevelChanged(_engineA, e);
        _engineB.LevelChanged += (_, e) => OnLevelChanged(_engineB, e);
        // The watchdog and mid-track crossfade checks poll every 300 ms, so a mix point can be
        // reached up to about 0.3 s late.
        _monitor = new System.Timers.Timer(300);
        _monitor.Elapsed += OnMonitorTick;
        _monitor.AutoReset = true;
        _monitor.Start();
    }

    /// <summary>Retardo del avance de un video: dispara ese tiempo antes de que termine.</summary>
    private double VideoTriggerDelay(double totalSecs) =>
        totalSecs > 3 ? Math.Max(totalSecs - VideoCrossfadeDuration, 0.5) : totalSecs;

    /// <summary>
    /// Si está activo, al terminar una pista el motor la vuelve a reproducir
    /// antes de pasar al resto de la cola.
    /// </summary>
    public bool Loop
    {
        get => _loop;
        set
        {
            _loop = value;
            // Turning loop off drops the pending replay copy so that PeekNext falls back to the
            // real queue straight away.
            if (!value) { _loopNext = null; _loopSource = null; }
        }
    }

    /// <summary>Primer elemento real de la cola o una copia de reinicio de la pista en curso.</summary>
    private PlayoutItem? PeekNext()
    {
        // With loop on, the replay copy always wins over the queue, so queued items wait until
        // loop is turned off.
        if (_loop)
        {
            // La copia de reinicio se prepara en cuanto cambia la pista actual.
            var now = _nowPlaying;
            if (now != null && !ReferenceEquals(_loopSource, now))
            {
                _loopSource = now;
                // A fresh copy rather than the item itself, so that TakeNext and the identity
                // checks against _standbyItem can tell the replay apart from the instance that is
                // already playing.
                _loopNext = now.CloneForReplay();
            }
            if (_loopNext != null) return _loopNext;
        }
        lock (_queue) return _queue.Count > 0 ? _queue[0] : null;
    }

    /// <summary>Saca de la cola el elemento entregado por <see cref="PeekNext"/>.</summary>
    private void TakeNext(PlayoutItem item)
    {
        // The replay copy never sits in _queue. Taking it only clears the loop state, and the next
        // PeekNext makes another copy while loop stays on.
        if (ReferenceEquals(item, _loopNext))
        {
            _loopNext = null;
            _loopSource = null;
        }
        else lock (_queue)
        {
            if (_queue.Count > 0 && ReferenceEquals(_queue[0], item))
                _queue.RemoveAt(0);
            else
                _queue.Remove(item);
        }
    }

    public int DeviceNumber
    {
        set { _engineA.DeviceNumber = value; _engineB.DeviceNumber = value; }
    }

    public void Enqueue(PlayoutItem item)
    {
        lock (_queue) _queue.Add(item);
    }

    public void EnqueueRange(IEnumerable<PlayoutItem> items)
    {
        lock (_queue) _queue.AddRange(items);
    }

    /// <summary>
    /// Inserta un elemento en una posición específica de la cola.
    /// </summary>
    public void InsertAt(int index, PlayoutItem item)
    {
        // Out-of-range indexes are clamped instead of rejected. Example: -3 inserts at the front,
        // and 99 on a 5-item queue appends.
        lock (_queue) _queue.Insert(Math.Clamp(index, 0, _queue.Count), item);
    }

    public void RemoveAt(int index)
    {
        lock (_queue)
            if (index >= 0 && index < _queue.Count)
                _queue.RemoveAt(index);
    }

    public IReadOnlyList<Guid> RemoveByTrackId(int trackId)
    {
        // The ids are collected before removal. Every entry with that track id is dropped,
        // including duplicates, and an empty list means none matched.
        lock (_queue)
        {
            var removed = _queue.Where(i => i.TrackId == trackId).Select(i => i.Id).ToList();
            _queue.RemoveAll(i => i.TrackId == trackId);
            return removed;
        }
    }

    /// <summary>A copy of the queue: the monitor timer takes items from it on another thread.</summary>
    public IReadOnlyList<PlayoutItem> Queue { get { lock (_queue) return _queue.ToList(); } }

    public void UpdateItemEchoTail(int trackId, bool echoTail)
    {
        foreach (PlayoutItem item in Queue.Where(i => i.TrackId == trackId))
            item.EchoTail = echoTail;
        if (_nowPlaying?.TrackId == trackId)
            _nowPlaying.EchoTail = echoTail;
    }

    public void UpdateItemCuePoints(int trackId, float cueIn, float cueOut, float fadeOut)
    {
        if (_nowPlaying?.TrackId == trackId)
        {
            _nowPlaying.CueIn = cueIn;
            _nowPlaying.CueOut = cueOut;
            _nowPlaying.FadeOut = fadeOut;
        }
        foreach (PlayoutItem item in Queue.Where(i => i.TrackId == trackId))
        {
            item.CueIn = cueIn;
            item.CueOut = cueOut;
            item.FadeOut = fadeOut;
        }
    }

    // --- Estado ---
    public bool IsRunning => _isRunning;
    /// <summary>Detener la emisión cuando termine la pista en curso.</summary>
    public bool StopAfterCurrent
    {
        get => _stopAfterCurrent;
        set => _stopAfterCurrent = value;
    }
    public bool IsPaused => _isPaused;

    /// <summary>
    /// Mueve un elemento dentro de la cola.
    /// </summary>
    public void MoveItem(int fromIndex, int toIndex)
    {
        // The uint casts reject negative indexes and indexes past the end in one comparison.
        // toIndex must also be an existing position, so moving to Count is refused.
        lock (_queue)
        {
            if ((uint)fromIndex >= (uint)_queue.Count) return;
            if ((uint)toIndex >= (uint)_queue.Count) return;
            var item = _queue[fromIndex];
            _queue.RemoveAt(fromIndex);
            _queue.Insert(toIndex, item);
        }
    }

    #region Eventos

    public event EventHandler<PlayoutItem>? NowPlayingChanged;
    public event EventHandler<PlayoutItem>? ItemCompleted;
    public event EventHandler<LevelMeterEventArgs>? LevelChanged;
    /// <summary>Hechos del aire para el diagnóstico.</summary>
    public event Action<string>? Diagnostic;
    private void Diag(string msg) => Diagnostic?.Invoke(msg);

    #endregion

    /// <summary>
    /// Salta a una posición dentro de la pista en curso. En un video, el
    /// avance se reprograma respecto de la nueva posición.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        if (!_isRunning) return;
        Diag($"Salto de posición en «{_nowPlaying?.Title}»: {ActiveEngine.Position.TotalSeconds:F1}s → {position.TotalSeconds:F1}s");
        if (_videoTimer != null)
        {
            // Video: reprograma el avance respecto de la nueva posición.
            var v = _videoItem;
            if (v != null)
            {
                // The remaining time counts from the mix mark when one exists, otherwise from the
                // file length. Example: CueOut 180 s with a seek to 150 s leaves 30 s, and the
                // advance fires at 28.5 s.
                double endIn = (v.CueOut > 0 ? v.CueOut : v.Duration.TotalSeconds) - position.TotalSeconds;
                // Within half a second of the end the old timer is kept. The return still stops a
                // video seek from reaching the audio engine.
                if (endIn > 0.5)
                {
                    CancelVideoTimer();
                    _videoTimer = new System.Threading.Timer(
                        _ => OnVideoEnded(), null, TimeSpan.FromSeconds(VideoTriggerDelay(endIn)), Timeout.InfiniteTimeSpan);
                }
            }
            return;
        }
        DiscountWatchdog(ActiveEngine.Position - position);
        ActiveEngine.Seek(position);
    }

    /// <summary>
    /// Pausa la pista en curso; <see cref="Start"/> la reanuda desde la misma posición.
    /// </summary>
    public void Pause()
    {
        if (!_isRunning || _isPaused) return;
        EndIntroOverlay();
        ActiveEngine.Pause();
        _isPaused = true;
        _pausedAt = DateTime.Now;
    }

    /// <summary>
    /// Reinicia la pista en curso desde su punto de entrada (cue-in).
    /// </summary>
    public void Restart()
    {
        if (!_isRunning) return;
        _isPaused = false;
        // From its cue-in the item gets the watchdog's allowance of a fresh start.
        _pausedItem = _nowPlaying;
        _pausedTime = DateTime.Now - (_nowPlaying?.StartedAt ?? DateTime.Now);
        ActiveEngine.Seek(TimeSpan.FromSeconds(_nowPlaying?.CueIn ?? 0f));
        ActiveEngine.Play();
    }

    /// <summary>
    /// Salta la pista actual y avanza a la siguiente. Comparte el mismo
    /// camino que el fin natural de la canción.
    /// </summary>
    public void SkipCurrent()
    {
        _isPaused = false; // saltar rompe la pausa
        EndIntroOverlay();
        // A running video has no engine to stop, so the video end path is triggered directly.
        if (_videoTimer != null) { OnVideoEnded(); return; }
        // Stopping the engine raises TrackEnded, and OnTrackEnded then advances exactly as on a
        // natural end.
        ActiveEngine.Stop();  // dispara TrackEnded → PlayNext
    }

    public void Start()
    {
        Diag($"Start · pausado={_isPaused} cola={_queue.Count} sonando={_nowPlaying?.Title ?? "-"}");
        _isRunning = true;
        // “Start” sobre una pausa reanuda donde quedó; en reposo abre el
        // primer elemento de la cola.
        if (_isPaused)
        {
            _isPaused = false;
            DiscountWatchdog(DateTime.Now - _pausedAt);
            ActiveEngine.Play();
            return;
        }
        PlayNext();
    }

    private void DiscountWatchdog(TimeSpan time)
    {
        if (_pausedItem != _nowPlaying) { _pausedItem = _nowPlaying; _pausedTime = TimeSpan.Zero; }
        _pausedTime += time;
    }

    public void Stop()
    {
        EndIntroOverlay();
        _isRunning = false;
        _isPaused = false;
        _standbyReady = false;
        _standbyItem = null;
        _preloading = false;
        // Cancelling the old token stops pending crossfade fade-outs and tail waits. They would
        // otherwise lower volume or preload after the stop.
        _fadeOutCts.Cancel();
        _fadeOutCts = new CancellationTokenSource();
        CancelVideoTimer();
        // A video has no engine TrackEnded, so its completion is reported here as Skipped.
        if (_videoItem != null)
        {
            var v = _videoItem;
            _videoItem = null;
            v.Status = PlayoutStatus.Skipped;
            if (v.StartedAt > DateTime.MinValue) v.ActualDuration = DateTime.Now - v.StartedAt;
            ItemCompleted?.Invoke(this, v);
        }
        _engineA.Stop();
        _engineB.Stop();
        _nowPlaying = null;
    }

    /// <summary>
    /// Detiene la emisión aplicando un fundido de salida suave antes de
    /// cerrar ambos motores.
    /// </summary>
    public async Task StopWithFadeAsync()
    {
        if (!_isRunning) return;
        EndIntroOverlay();
        _isRunning = false;
        _stopAfterCurrent = false;
        // Anular cualquier fundido automático en curso.
        _fadeOutCts.Cancel();
        _fadeOutCts = new CancellationTokenSource();
        CancelVideoTimer();
        if (_videoItem != null)
        {
            var v = _videoItem;
            _videoItem = null;
            v.Status = PlayoutStatus.Skipped;
            if (v.StartedAt > DateTime.MinValue) v.ActualDuration = DateTime.Now - v.StartedAt;
            ItemCompleted?.Invoke(this, v);
        }
        // Never shorter than 2.5 s, even if FadeOutDuration is set lower.
        float fadeSecs = Math.Max(FadeOutDuration, 2.5f);
        await Task.WhenAll(
            FadeOutAsync(_engineA, fadeSecs),
            FadeOutAsync(_engineB, fadeSecs));
        _engineA.Stop();
        _engineB.Stop();
        _isPaused = false;
        _standbyReady = false;
        _standbyItem = null;
        _preloading = false;
        _nowPlaying = null;
    }

    #region Monitoreo interno

    private void OnMonitorTick(object? sender, ElapsedEventArgs e)
    {
        // While stop-after-current is set the monitor stays out of the way, so neither a crossfade
        // nor the watchdog can start the next item. The natural end then stops playout.
        if (!_isRunning || _isPaused || _crossfading || _stopAfterCurrent) return;

        // Videos: manejados por su propio timer (avance antes del final).
        if (_videoTimer != null) return;

        // Guardián del cambio de pista: si la pista superó su duración (o su
        // marca de mezcla) sin terminar, se fuerza el avance.
        var current = _nowPlaying;
        float currentCueOut = current?.CueOut ?? 0f;

        if (current != null && current.StartedAt > DateTime.MinValue && current.Duration > TimeSpan.Zero)
        {
            var cap = currentCueOut > 0 ? currentCueOut : current.Duration.TotalSeconds;
            // Five seconds of grace past the mix mark or duration, measured on wall-clock time
            // since start less the time the item spent paused or was moved back.
            var paused = current == _pausedItem ? _pausedTime : TimeSpan.Zero;
            if ((DateTime.Now - current.StartedAt - paused).TotalSeconds > cap + 5)
            {
                Diag($"Watchdog: «{current.Title}» superó su duración sin terminar — forzando avance (cola={_queue.Count})");
                if (PeekNext() != null)
                {
                    // The forced advance goes through the normal crossfade path. If that path
                    // refuses, for example mid-crossfade, the next tick tries again.
                    StartCrossfadeAsync(ActiveEngine);
                }
                else
                {
                    // With nothing left the item is closed by hand, because the stalled engine may
                    // never raise TrackEnded.
                    current.Status = PlayoutStatus.Played;
                    _nowPlaying = null;
                    _isRunning = false;
                    ItemCompleted?.Invoke(this, current);
                }
                return;
            }
        }

        // Sin nada en espera, el crossfade por mitad de pista no aplica.
        if (PeekNext() == null) return;

        // Sin marca de mezcla, solo canciones y publicidades cruzan al final del archivo.
        if (!AllowsCrossfadeOut(current?.Type, currentCueOut)) return;

        var engine = ActiveEngine;
        var position = engine.Position;
        var total = engine.Duration;

        if (total == TimeSpan.Zero)
        {
            // Falls back to the item's metadata duration when the engine reports none.
            total = _nowPlaying?.Duration ?? TimeSpan.Zero;
        }

        if (total == TimeSpan.Zero) return;

        bool shouldCross;
        if (currentCueOut > 0f)
        {
            // Con marca de mezcla: el crossfade arranca al llegar a la marca.
            shouldCross = position.TotalSeconds >= currentCueOut;
        }
        else
        {
            // Sin punto de mezcla: la pista se despide antes de su final con la
            // duración del crossfade configurada.
            float effCross = GetEffectiveCrossfadeDuration(current?.Type);
            // A track no longer than the crossfade would cross from its first tick, so it is left
            // to end naturally.
            if (total.TotalSeconds <= effCross) return;
            var remaining = total - position;
            // The remaining > 0 check keeps a finished or overrun position from triggering.
            // Example: a 200 s track with the default 3.5 s crosses from 196.5 s.
            shouldCross = remaining > TimeSpan.Zero && remaining.TotalSeconds <= effCross;
        }

        if (shouldCross)
        {
            Diag(currentCueOut > 0f
                ? $"Crossfade por punto de mezcla en «{current?.Title}»: posición {position.TotalSeconds:F1}s ≥ mix {currentCueOut:F1}s"
                : $"Crossfade por fin de archivo en «{current?.Title}»: posición {position.TotalSeconds:F1}s de {total.TotalSeconds:F1}s");
            StartCrossfadeAsync(engine);
        }
    }

    #endregion

    /// <summary>
    /// Si la pista de salida puede hacer crossfade hacia la de entrada: con marca de
    /// mezcla siempre; sin ella, solo canciones y publicidades.
    /// </summary>
    private static bool AllowsCrossfadeOut(PlayoutItemType? type, float cueOut)
    {
        if (cueOut > 0f) return true;
        return type is PlayoutItemType.Track or PlayoutItemType.Advertisement;
    }

    private float GetEffectiveCrossfadeDuration(PlayoutItemType? type)
    {
        if (type == PlayoutItemType.Advertisement)
            return AdvertisementCrossfadeDuration;
        // Jingles and other types also use CrossfadeDuration here. Without a mix mark
        // AllowsCrossfadeOut already excludes them.
        return CrossfadeDuration;
    }

    private void OnLevelChanged(AudioEngine source, LevelMeterEventArgs e)
    {
        // El vúmetro sigue al motor que está al aire.
        if (ReferenceEquals(source, ActiveEngine))
            LevelChanged?.Invoke(this, e);
    }

    private void CancelVideoTimer()
    {
        var t = _videoTimer;
        _videoTimer = null;
        // The field is cleared before Dispose, so callbacks and the monitor see no video timer at
        // once.
        t?.Dispose();
    }

    /// <summary>
    /// Reproduce un video: lo marca al aire y programa su avance por timer.
    /// </summary>
    private void PlayVideoItem(PlayoutItem item)
    {
        _videoItem = item;
        item.StartedAt = DateTime.Now;
        item.Status = PlayoutStatus.Playing;
        _standbyReady = false;
        _standbyItem = null;
        _preloading = false;
        NowPlayingChanged?.Invoke(this, item);

        // Programa el avance un poco antes del final.
        double totalSecs = item.CueOut > 0 ? item.CueOut - item.CueIn : item.Duration.TotalSeconds;
        // A mix mark within 1 s of the cue-in, or before it, is ignored and the file duration is
        // used instead. 60 s is used only when both are unusable.
        if (totalSecs <= 1)
            totalSecs = item.Duration.TotalSeconds;
        if (totalSecs <= 0) totalSecs = 60; // seguridad

        CancelVideoTimer();
        _videoTimer = new System.Threading.Timer(
            _ => OnVideoEnded(), null, TimeSpan.FromSeconds(VideoTriggerDelay(totalSecs)),
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>Se invoca cuando el timer de video se dispara.</summary>
    private void OnVideoEnded()
    {
        CancelVideoTimer();
        var item = _videoItem;
        _videoItem = null;
        if (item == null) return;

        item.Status = PlayoutStatus.Played;
        item.ActualDuration = DateTime.Now - item.StartedAt;
        _nowPlaying = null;
        ItemCompleted?.Invoke(this, item);

        if (_isRunning && !_stopAfterCurrent)
        {
            // Si el siguiente ya quedó precargado en el motor en espera, se
            // conmuta a ese motor antes de continuar.
            if (_standbyReady && ReferenceEquals(_standbyItem, PeekNext()))
                _useA = !_useA;
            PlayNext();
        }
        else
        {
            _stopAfterCurrent = false;
            _isRunning = false;
        }
    }

    /// <summary>
    /// Carga la siguiente pista en el motor de espera y la deja lista para
    /// arrancar sin demora. No toca el estado de reproducción: corre en
    /// paralelo a la pista en curso.
    /// </summary>
    private async Task PreloadStandbyAsync()
    {
        if (_preloading || _standbyReady || PeekNext() == null) return;
        _preloading = true;
        try
        {
            // PeekNext is read again after the guard. The value stays consistent because this runs
            // before the first await.
            var peek = PeekNext()!;
            // Los videos se cargan al reproducirlos, no por adelantado.
            if (MetadataReader.IsVideoFile(peek.FilePath)) { _preloading = false; return; }
            var standby = StandbyEngine;
            standby.Volume = 0f;
            standby.TargetLufs = TargetLufs;
            standby.SetVstActive(false);
            await standby.LoadAsync(peek);
            // Applied a second time after loading, in case the load turned the VST back on for
            // this engine. The incoming engine is switched on only when it goes to air.
            standby.SetVstActive(false);
            // The result is kept only if playout is still running and the same item is still next.
            // Otherwise the load is left unused and the next item loads on demand.
            if (_isRunning && ReferenceEquals(PeekNext(), peek))
            {
                _standbyItem = peek;
                _standbyReady = true;
            }
        }
        catch (Exception ex)
        {
            Diag($"Precarga falló: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Always cleared, also after a failed or discarded load, so the next fade-out can try
            // again.
            _preloading = false;
        }
    }

    /// <summary>
    /// async void: exceptions after the await are not seen by the callers, which are event handlers
    /// and Start.
    /// </summary>
    private async void PlayNext()
    {
        if (!_isRunning || PeekNext() == null)
        {
            Diag($"PlayNext sin efecto · running={_isRunning} cola={_queue.Count}");
            return;
        }

        var item = PeekNext()!;
        // Taken before the await, so a monitor tick during loading cannot start the same item
        // again.
        TakeNext(item);
        item.Status = PlayoutStatus.Playing;
        EndIntroOverlay();

        _nowPlaying = item;

        // --- Videos: reproducción directa ---
        if (MetadataReader.IsVideoFile(item.FilePath))
        {
            PlayVideoItem(item);
            return;
        }

        var engine = ActiveEngine;
        engine.TargetLufs = TargetLufs;
        engine.Volume = 1f;

        if (_standbyReady && ReferenceEquals(_standbyItem, item))
        {
            // El motor de espera ya cargó la pista: la canción arranca al instante.
            item.StartedAt = DateTime.Now;
            engine.SetVstActive(true);
            engine.Play();
            _standbyReady = false;
            _standbyItem = null;
        }
        else
        {
            // Cae al camino clásico de carga completa (primera pista, saltos manuales).
            _standbyReady = false;
            _standbyItem = null;
            _preloading = false;
            try
            {
                await engine.LoadAsync(item);
            }
            catch (Exception ex)
            {
                // Un archivo que no pueda abrirse no debe congelar todo el sistema:
                // se marca como error y la cola continúa con lo siguiente.
                Diag($"No se pudo cargar «{item.Title}» ({item.FilePath}): {ex.GetType().Name}: {ex.Message}");
                item.Status = PlayoutStatus.Error;
                _nowPlaying = null;
                ItemCompleted?.Invoke(this, item);
                // Moves straight on to the following item. Each unreadable file adds one more
                // recursive PlayNext. With nothing left the playout stops, as at the end of the queue.
                if (PeekNext() == null) _isRunning = false;
                else if (_isRunning) PlayNext();
                return;
            }
            item.StartedAt = DateTime.Now;
            engine.SetVstActive(true);
            engine.Play();
        }
        Diag($"Al aire: «{item.Title}» · motor {(_useA ? "A" : "B")} · reproduciendo={engine.IsPlaying} · cola={_queue.Count}");

        NowPlayingChanged?.Invoke(this, item);
        // Mientras esta canción suena, la siguiente ya se va precargando.
        _ = PreloadStandbyAsync();
    }

    /// <summary>
    /// Ejecuta la mezcla superpuesta *(crossfade)* entre la pieza activa y la de entrada.
    /// Solo una mezcla a la vez (candado de exclusión mutua).
    /// </summary>
    private async Task StartCrossfadeAsync(AudioEngine fadingOut)
    {
        // The lock only makes the check-and-set of _crossfading atomic. The crossfade body runs
        // outside it and awaits.
        lock (_crossfadeLock)
        {
            // Exclusión mutua estricta + la salida debe seguir siendo la activa.
            if (_crossfading || !_isRunning || PeekNext() == null) return;
            // A call made for an engine that already swapped roles is dropped, so one track cannot
            // fade out twice.
            if (!ReferenceEquals(fadingOut, ActiveEngine)) return;
            _crossfading = true;
        }

        try
        {
            // Cancela cualquier fundido pendiente del crossfade anterior.
            _fadeOutCts.Cancel();
            _fadeOutCts = new CancellationTokenSource();
            var ct = _fadeOutCts.Token;
            EndIntroOverlay();

            var fadingItem = _nowPlaying;
            var nextItem = PeekNext()!;

            // Un jingle de muy corta duración no hace crossfade real: se corta
            // casi en seco para no atravesar la locución entrante.
            bool hardCut = nextItem.Type == PlayoutItemType.Jingle && nextItem.Duration.TotalSeconds > 0
                && nextItem.Duration.TotalSeconds <= 1.5;

            // Fundido de la saliente: con marca de mezcla manda su FadeOut; sin
            // ella, la saliente suena hasta el final del archivo.
            float preFade = fadingItem?.CueOut > 0 ? fadingItem.FadeOut : 0f;

            // Fade lengths of 0.1 s or less count as no fade at all.
            float xFade = hardCut ? 0.3f : (preFade > 0.1f ? preFade : 0f);

            // Taken before any await, so the monitor's PeekNext cannot see the same item during
            // loading.
            TakeNext(nextItem);
            nextItem.Status = PlayoutStatus.Playing;
            _nowPlaying = nextItem;

            // --- Videos: sin crossfade de audio, con anticipacion por timer ---
            if (MetadataReader.IsVideoFile(nextItem.FilePath))
            {
                nextItem.StartedAt = DateTime.Now;
                fadingOut.SetVstActive(false);
                NowPlayingChanged?.Invoke(this, nextItem);
                // The decks do not swap for a video. The old audio fades on the still-active
                // engine while the video timer takes over.
                _ = FadeOutThenPreloadAsync(fadingOut, fadingItem, xFade, ct); // tail + fade audio

                double totalSecs = nextItem.CueOut > 0
                    ? nextItem.CueOut - nextItem.CueIn
                    : nextItem.Duration.TotalSeconds;
                if (totalSecs <= 1)
                    totalSecs = nextItem.Duration.TotalSeconds;
                if (totalSecs <= 0) totalSecs = 60;

                CancelVideoTimer();
                _videoItem = nextItem;
                _videoTimer = new System.Threading.Timer(
                    _ => OnVideoEnded(), null, TimeSpan.FromSeconds(VideoTriggerDelay(totalSecs)),
                    Timeout.InfiniteTimeSpan);
                return;
            }
            // Swapped before loading, so a monitor tick during the await already treats the
            // incoming engine as active.
            _useA = !_useA;

            var incomingEngine = ActiveEngine;
            incomingEngine.TargetLufs = TargetLufs;
            incomingEngine.Volume = 1f;

            // La pista saliente deja de pasar por el VST.
            fadingOut.SetVstActive(false);

            if (hardCut)
            {
                // Jingles de corte rápido: no pasan por el VST.
                incomingEngine.SetVstActive(false);
            }
            else
            {
                // Reinicio del estado del VST antes de entregarle la pista entrante.
                VstPluginHost.ResetState();
                incomingEngine.SetVstActive(true);
            }

            // Ruta de la precarga: la canción ya está cargada y el crossfade
            // arranca al instante.
            if (_standbyReady && ReferenceEquals(_standbyItem, nextItem))
            {
                nextItem.StartedAt = DateTime.Now;
                incomingEngine.Play();
            }
            else
            {
                _standbyReady = false;
                _preloading = false;
                try
                {
                    await incomingEngine.LoadAsync(nextItem);
                }
                catch (Exception ex)
                {
                    // Un archivo defectuoso no debe congelar el crossfade a media
                    // mezcla: se marca el error y el proceso sigue con lo que quede
                    // en la lista, misma salvaguarda que lleva PlayNext.
                    Diag($"Crossfade: no se pudo cargar «{nextItem.Title}»: {ex.GetType().Name}: {ex.Message}");
                    nextItem.Status = PlayoutStatus.Error;
                    // The outgoing engine, now standby after the swap, keeps fading. PlayNext then
                    // loads the following item into the active engine.
                    // With nothing left the playout stops, as at the end of the queue.
                    fadingOut.SetVstActive(true);     // la saliente vuelve a pasar por el VST
                    _nowPlaying = null;
                    ItemCompleted?.Invoke(this, nextItem);
                    _ = FadeOutThenPreloadAsync(fadingOut, fadingItem, xFade, ct);
                    if (PeekNext() == null) _isRunning = false;
                    else if (_isRunning) PlayNext();
                    return;
                }
                nextItem.StartedAt = DateTime.Now;
                incomingEngine.Play();
            }
            _standbyReady = false;
            _standbyItem = null;
            _preloading = false;

            NowPlayingChanged?.Invoke(this, nextItem);

            // El fundido de la saliente y la precarga corren aparte.
            _ = FadeOutThenPreloadAsync(fadingOut, fadingItem, xFade, ct);
        }
        finally
        {
            _crossfading = false;
        }
    }

    /// <summary>
    /// Baja la pista saliente y, al terminar, precarga la siguiente en el motor en espera.
    /// Con cola de eco, la saliente conserva su final y se corta tras su FadeOut.
    /// </summary>
    private async Task FadeOutThenPreloadAsync(AudioEngine engine, PlayoutItem? fadingItem, float durationSeconds, CancellationToken ct)
    {
        if (fadingItem != null && fadingItem.CueOut > 0f && fadingItem.EchoTail)
        {
            float tail = fadingItem.FadeOut;
            var remaining = engine.Duration - engine.Position;
            // The echo tail plays FadeOut seconds past the mark and is then cut with a 0.3 s fade.
            // If the file ends sooner, it simply plays out with 400 ms of slack.
            if (tail > 0.05f && TimeSpan.FromSeconds(tail) < remaining)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(0f, tail - 0.3f)), ct); }
                catch (OperationCanceledException) { }
                if (!ct.IsCancellationRequested)
                    await FadeOutAsync(engine, 0.3f, ct);
            }
            else if (remaining > TimeSpan.Zero)
            {
                try { await Task.Delay(remaining + TimeSpan.FromMilliseconds(400), ct); }
                catch (OperationCanceledException) { }
            }
            // Volume is forced to zero even after a natural end, so a reused standby engine never
            // starts loud.
            if (!ct.IsCancellationRequested) engine.Volume = 0f;
        }
        else if (durationSeconds > 0.05f)
        {
            await FadeOutAsync(engine, durationSeconds, ct);
        }
        else
        {
            // Sin fundido: la saliente suena hasta su final y luego se silencia.
            var remaining = engine.Duration - engine.Position;
            if (remaining > TimeSpan.Zero && !ct.IsCancellationRequested)
            {
                // Waits for the end plus 500 ms, then mutes. Cancellation skips both the mute and
                // the preload.
                try { await Task.Delay(remaining + TimeSpan.FromMilliseconds(500), ct); }
                catch (OperationCanceledException) { }
            }
            if (!ct.IsCancellationRequested) engine.Volume = 0f;
        }

        if (!ct.IsCancellationRequested)
            await PreloadStandbyAsync();
    }

    /// <summary>Baja el volumen del motor a cero en 28 pasos a lo largo de la duración dada.</summary>
    private static async Task FadeOutAsync(AudioEngine engine, float durationSeconds, CancellationToken ct = default)
    {
        const int steps = 28;
        float startVol = engine.Volume;
        // Example: 2.8 s over 28 steps gives 100 ms per step, each lowering volume by 1/28 of the
        // starting level.
        var stepDelay = TimeSpan.FromSeconds(durationSeconds / steps);
        for (int i = 1; i <= steps && !ct.IsCancellationRequested; i++)
        {
            try { await Task.Delay(stepDelay, ct); }
            catch (OperationCanceledException) { return; }
            engine.Volume = Math.Max(0f, startVol * (1f - i / (float)steps));
        }
        if (!ct.IsCancellationRequested) engine.Volume = 0f;
    }

    /// <summary>Fin natural de una pista en cualquiera de los motores.</summary>
    private void OnTrackEnded(object? sender, TrackEndedEventArgs e)
    {
        Diag($"Fin de «{e.Item.Title}» · motor activo={ReferenceEquals(sender, ActiveEngine)} crossfading={_crossfading} " +
             $"running={_isRunning} detenerTrasActual={_stopAfterCurrent} cola={_queue.Count}");
        e.Item.Status = PlayoutStatus.Played;
        // ActualDuration set elsewhere, such as by Stop, is kept.
        if (e.Item.ActualDuration == TimeSpan.Zero && e.Item.StartedAt > DateTime.MinValue)
            e.Item.ActualDuration = DateTime.Now - e.Item.StartedAt;

        bool fromActive = ReferenceEquals(sender, ActiveEngine);
        // Stop-after-current takes effect only when the item on air ends, not when a faded-out
        // track ends.
        if (_stopAfterCurrent && ReferenceEquals(e.Item, _nowPlaying))
        {
            _stopAfterCurrent = false;
            _isRunning = false;
            // Start then plays the preloaded next item from the standby engine.
            if (_standbyReady && ReferenceEquals(_standbyItem, PeekNext()))
                _useA = !_useA;
        }
        else if (fromActive && !_crossfading && PeekNext() == null && ReferenceEquals(e.Item, _nowPlaying))
        {
            _isRunning = false;
        }

        ItemCompleted?.Invoke(this, e.Item);

        // Ends from the standby engine (faded-out tracks) and ends during a crossfade only report
        // completion. Only the active engine's end advances.
        if (_isRunning && !_crossfading && fromActive && _videoTimer == null)
        {
            if (_standbyReady && ReferenceEquals(_standbyItem, PeekNext()))
                _useA = !_useA;
            PlayNext();
        }
    }

    /// <summary>
    /// Reproduce un sweeper por encima de la intro de la pista al aire, bajando la
    /// música <paramref name="duckDb"/> dB mientras suena. Devuelve false si la pista
    /// ya no está al aire o si el sweeper no pudo abrirse.
    /// </summary>
    public bool PlayIntroOverlay(PlayoutItem song, string filePath, float lufs, float cueIn, double duckDb)
    {
        lock (_overlayLock)
        {
            if (!_isRunning || _isPaused || !ReferenceEquals(song, _nowPlaying)) return false;
            EndIntroOverlayLocked();
            WaveStream? reader = null;
            WaveOutEvent? output = null;
            try
            {
                reader = AudioFileReaderFactory.CreateReader(filePath);
                // A cue-in past the end of the file is ignored, and the sweeper plays from the
                // start.
                if (cueIn > 0f && cueIn < reader.TotalTime.TotalSeconds)
                    reader.CurrentTime = TimeSpan.FromSeconds(cueIn);
                ISampleProvider provider = reader.ToSampleProvider();
                if (reader.WaveFormat.SampleRate != 44100 || reader.WaveFormat.Channels != 2)
                    provider = new WdlResamplingSampleProvider(provider.ToStereo(), 44100);
                provider = new NormalizationProvider(provider, TargetLufs, lufs, false);
                output = new WaveOutEvent { DesiredLatency = 200, DeviceNumber = _engineA.DeviceNumber };
                output.Init(provider, false);
                // The handler captures this generation, so a stop raised later by a replaced
                // output cannot undo the current duck.
                int gen = ++_overlayGen;
                output.PlaybackStopped += (_, _) => OnIntroOverlayEnded(gen);
                _overlayReader = reader;
                _overlayOut = output;
                _overlayDucked = ActiveEngine;
                output.Play();
                // dB to linear gain. Example: -8 dB gives about 0.40, reached over 250 ms.
                _ = RampDuckAsync(_overlayDucked, (float)Math.Pow(10, duckDb / 20), 250, gen);
                Diag($"Sweeper sobre la intro de «{song.Title}»: {Path.GetFileName(filePath)} · música {duckDb:0} dB");
                return true;
            }
            catch (Exception ex)
            {
                Diag($"Sweeper sobre la intro falló: {ex.GetType().Name}: {ex.Message}");
                // The reader and output are released here too when the failure came before
                // they were stored in the fields.
                if (!ReferenceEquals(output, _overlayOut)) output?.Dispose();
                if (!ReferenceEquals(reader, _overlayReader)) reader?.Dispose();
                EndIntroOverlayLocked();
                return false;
            }
        }
    }

    /// <summary>
    /// Fin natural del overlay: libera el output y devuelve la pista a nivel.
    /// </summary>
    private void OnIntroOverlayEnded(int gen)
    {
        lock (_overlayLock)
        {
            if (gen != _overlayGen) return;
            var duck = _overlayDucked;
            ReleaseOverlayOutputLocked();
            // The unduck keeps the same generation, so a new overlay started during the 700 ms
            // ramp stops it.
            if (duck != null) _ = RampDuckAsync(duck, 1f, 700, gen);
        }
    }

    /// <summary>Corta el overlay aunque siga sonando y devuelve la pieza a nivel.</summary>
    private void EndIntroOverlay()
    {
        lock (_overlayLock) EndIntroOverlayLocked();
    }

    /// <summary>
    /// Versión sin candado para uso interno.
    /// </summary>
    private void EndIntroOverlayLocked()
    {
        if (_overlayOut == null && _overlayDucked == null) return;
        // Bumping the generation makes stale PlaybackStopped handlers and ramps give up. The 150
        // ms restore below uses -1, so nothing cancels it.
        _overlayGen++;                      // vencen el fin y los rampeos en curso
        var duck = _overlayDucked;
        ReleaseOverlayOutputLocked();
        if (duck != null) _ = RampDuckAsync(duck, 1f, 150, -1);
    }

    /// <summary>
    /// Toma el output y el reader del overlay, limpia el estado y los libera en
    /// segundo plano.
    /// </summary>
    private void ReleaseOverlayOutputLocked()
    {
        var output = _overlayOut;
        var reader = _overlayReader;
        _overlayOut = null;
        _overlayReader = null;
        _overlayDucked = null;
        if (output == null && reader == null) return;
        // Stopping and disposing run off the lock. WaveOutEvent's Stop raises PlaybackStopped,
        // whose handler takes _overlayLock, and that could deadlock if run inside it.
        Task.Run(() =>
        {
            try { output?.Stop(); } catch { }
            try { output?.Dispose(); } catch { }
            try { reader?.Dispose(); } catch { }
        });
    }

    /// <summary>Lleva la atenuación de la pieza al valor objetivo en 10 pasos. Con
    /// generación no negativa, se abandona en cuanto el overlay cambia.</summary>
    private async Task RampDuckAsync(AudioEngine engine, float target, int ms, int gen)
    {
        float start = engine.Duck;
        for (int i = 1; i <= 10; i++)
        {
            // 10 steps of ms/10, never shorter than 1 ms. Example: 250 ms gives 25 ms steps.
            await Task.Delay(Math.Max(1, ms / 10)).ConfigureAwait(false);
            if (gen >= 0 && gen != _overlayGen) return;
            engine.Duck = start + (target - start) * i / 10f;
        }
    }

    /// <summary>Actualiza la marca de intro (y el modo) de una pista en la cola y,
    /// si es la que está al aire, en <see cref="_nowPlaying"/>.</summary>
    public void UpdateItemIntro(int trackId, float introEnd, IntroSweeperMode mode)
    {
        // _nowPlaying is added to the queue items so that the track on air also gets the new intro
        // mark. A null entry is skipped.
        foreach (var item in Queue.Where(i => i.TrackId == trackId).Append(_nowPlaying))
        {
            if (item == null || item.TrackId != trackId) continue;
            item.IntroEnd = introEnd;
            item.SweeperMode = mode;
        }
    }

    /// <summary>
    /// Detiene el monitoreo, corta fundidos y overlay, y cierra los motores.
    /// </summary>
    public void Dispose()
    {
        _monitor.Stop();
        _monitor.Dispose();
        // Fades are cancelled before the engines are disposed, so no pending step writes Volume on
        // a disposed engine.
        _fadeOutCts.Cancel();  // aborta los fundidos en curso antes de liberar los engines
        CancelVideoTimer();
        EndIntroOverlay();
        _engineA.Dispose();
        _engineB.Dispose();
    }
}
