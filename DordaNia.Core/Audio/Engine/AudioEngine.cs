using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using DordaNia.Core.Audio.DSP;
using DordaNia.Core.Interfaces;
using DordaNia.Core.Models;
using DordaNia.Core.Audio.Providers;

namespace DordaNia.Core.Audio.Engine;

/// <summary>
/// Motor de audio basado en NAudio (WaveOut sobre MME).
///
/// Cadena de procesado: Lector → remuestreo a 44,1 kHz estéreo →
/// NormalizationProvider (ganancia hacia targetLUFS según el LUFS integrado de la pista)
/// → LevelMeterProvider (RMS/Peak para el UI) → VstSampleProvider
/// → SampleChannel (fader + ducking).
/// </summary>
public sealed class AudioEngine : IAudioEngine
{
    public event EventHandler<TrackEndedEventArgs>? TrackEnded;
    public event EventHandler<LevelMeterEventArgs>? LevelChanged;

    private WaveOutEvent? _waveOut;
    private WaveStream? _fileReader;
    private SampleChannel? _sampleChannel;
    private NormalizationProvider? _normalizer;
    private LevelMeterProvider? _meter;
    private VstSampleProvider? _vstProvider;
    private PlayoutItem? _currentItem;

    private float _volume = 1.0f;
    private float _targetLufs = -16f;
    public int DeviceNumber { get; set; } = -1; // -1 = dispositivo predeterminado de Windows

    public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;

    /// <summary>LUFS a los que el motor normaliza cada pista.</summary>
    public float TargetLufs
    {
        get => _targetLufs;
        // The normalizer takes this value when a track loads, so a change applies from the next
        // loaded track on.
        set => _targetLufs = value;
    }

    public TimeSpan Position
    {
        get
        {
            // Zero when nothing is loaded or the reader throws.
            if (_fileReader is null) return TimeSpan.Zero;
            try { return _fileReader.CurrentTime; } catch { return TimeSpan.Zero; }
        }
    }

    public TimeSpan Duration
    {
        get
        {
            if (_fileReader is null) return TimeSpan.Zero;
            try { return _fileReader.TotalTime; } catch { return TimeSpan.Zero; }
        }
    }

    public float CueOutSeconds => _currentItem?.CueOut ?? 0f;

    public float Volume
    {
        get => _volume;
        // Out-of-range values are clamped, e.g. 1.5 becomes 1.
        set { _volume = Math.Clamp(value, 0f, 1f); ApplyGain(); }
    }

    // Ducking gain, multiplied with the operator fader.
    private float _duck = 1.0f;
    public float Duck
    {
        get => _duck;
        set { _duck = Math.Clamp(value, 0f, 1f); ApplyGain(); }
    }

    private void ApplyGain()
    {
        if (_sampleChannel is not null)
            _sampleChannel.Volume = _volume * _duck;
    }

    public void SetVstActive(bool active)
    {
        if (_vstProvider is not null)
            _vstProvider.IsVstActive = active;
    }

    // ── Implementación de IAudioEngine ───────────────────────────────────────

    // Semáforo que impide que dos cargas modifiquen la cadena de audio a la vez.
    private readonly SemaphoreSlim _loadGuard = new(1, 1);

    /// <summary>
    /// Loads run one at a time because Load rebuilds every chain field. The disposal and rebuild
    /// run on the thread pool, off the caller's thread.
    /// </summary>
    public async Task LoadAsync(PlayoutItem item)
    {
        await _loadGuard.WaitAsync();
        try { await Task.Run(() => Load(item)); }
        finally { _loadGuard.Release(); }
    }

    private void Load(PlayoutItem item)
    {
        DisposeCurrentStream();
        _currentItem = item;

        _fileReader = AudioFileReaderFactory.CreateReader(item.FilePath);
        // A cue-in at or past the end of the file is ignored, and playback starts from the
        // beginning.
        if (item.CueIn > 0f)
        {
            var cueInTime = TimeSpan.FromSeconds(item.CueIn);
            if (cueInTime < _fileReader.TotalTime)
                _fileReader.CurrentTime = cueInTime;
        }

        ISampleProvider provider = _fileReader.ToSampleProvider();
        // Every path ends at 44.1 kHz stereo. Mono is widened and more channels are cut to the
        // first pair (front left/right) before resampling, since the resampler keeps the source
        // channel count.
        if (_fileReader.WaveFormat.SampleRate != 44_100 || _fileReader.WaveFormat.Channels != 2)
        {
            // Resample to 44.1 kHz stereo
            var stereo = provider.WaveFormat.Channels == 1 ? provider.ToStereo()
                : provider.WaveFormat.Channels > 2 ? new MultiplexingSampleProvider(new[] { provider }, 2) : provider;
            provider = new WdlResamplingSampleProvider(stereo, 44_100);
        }
        else if (_fileReader.WaveFormat.Channels == 1)
        {
            provider = provider.ToStereo();
        }

        // Normalization to targetLUFS, before the meter
        _normalizer = new NormalizationProvider(provider, _targetLufs, item.LufsIntegrated, false);

        ISampleProvider chain = _normalizer;

        // Level-meter tap: push RMS/Peak to the UI after normalization is applied
        _meter = new LevelMeterProvider(chain);
        _meter.LevelChanged += (_, args) => LevelChanged?.Invoke(this, new LevelMeterEventArgs(args.LeftDb, args.RightDb));
        chain = _meter;

        // VST / Studio Effects tap
        _vstProvider = new VstSampleProvider(chain);
        chain = _vstProvider;

        // Ducking is reset on each load so a duck left from the previous track does not carry
        // over.
        _duck = 1f;
        // Effective gain is fader times duck, e.g. Volume 0.8 with Duck 0.5 plays at 0.4.
        _sampleChannel = new SampleChannel(chain.ToWaveProvider16()) { Volume = _volume * _duck };

        _waveOut = new WaveOutEvent
        {
            DesiredLatency = 300,
            DeviceNumber = DeviceNumber
        };
        _waveOut.Init(_sampleChannel);
        _waveOut.PlaybackStopped += OnPlaybackStopped;
    }

    // Device loss after a track has loaded: swallow the error so it is not
    // fatal for the calling thread.
    public void Play()
    {
        _started = _waveOut is not null;
        try { _waveOut?.Play(); }
        catch { /* error de dispositivo: el motor quedará detenido */ }
    }

    public void Pause() => _waveOut?.Pause();
    // Takes the release lock, so a Load or Dispose on another thread cannot dispose the output mid-Stop.
    public void Stop() { lock (_releaseLock) _waveOut?.Stop(); }
    private readonly object _releaseLock = new();

    public void Seek(TimeSpan position)
    {
        if (_fileReader is null) return;
        try { _fileReader.CurrentTime = position; } catch { /* Ignorar errores de búsqueda */ }
    }

    private bool _stopReported;
    private bool _started;

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Set on any device stop, including Stop() or a device error, so DisposeCurrentStream does
        // not raise TrackEnded a second time.
        _stopReported = true;
        if (_currentItem is not null)
            TrackEnded?.Invoke(this, new TrackEndedEventArgs(_currentItem));
    }

    private void DisposeCurrentStream()
    {
        // Exchange hands each instance to a single caller, so it is disposed only once.
        var waveOut = Interlocked.Exchange(ref _waveOut, null);
        if (waveOut is not null)
        {
            // Unhooked first so the Stop below does not reach OnPlaybackStopped; the explicit
            // notification covers that case.
            waveOut.PlaybackStopped -= OnPlaybackStopped;

            // Item played, then changed/cleared before the device reported a stop → notify as if
            // it had ended, so listeners are not left waiting for a notification.
            if (_currentItem is not null && _started && !_stopReported)
                TrackEnded?.Invoke(this, new TrackEndedEventArgs(_currentItem));

            lock (_releaseLock)
            {
                try { waveOut.Stop(); } catch { /* dispositivo ya caído */ }
                try { waveOut.Dispose(); } catch { /* fallo nativo al liberar: seguir */ }
            }
        }
        var fileReader = Interlocked.Exchange(ref _fileReader, null);
        try { fileReader?.Dispose(); } catch { /* reader ya invalidado */ }
        _meter = null;
        _normalizer = null;
        _sampleChannel = null;
        _vstProvider = null;
        _currentItem = null;
        _stopReported = false;
        _started = false;
    }

    public void Dispose()
    {
        DisposeCurrentStream();
        _loadGuard.Dispose();
    }
}
