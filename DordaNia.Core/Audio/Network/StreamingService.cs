using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.Lame;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using DordaNia.Core.Models;

namespace DordaNia.Core.Audio.Network;

/// <summary>
/// Servicio de encoding + transmisión a servidores Icecast2 y SHOUTcast v1.
/// Usa <see cref="LameMP3FileWriter"/> como pipeline de encoding MP3: escribe el MP3
/// directamente sobre el socket de red.
/// <para>
/// <b>Formatos soportados:</b>
/// <list type="bullet">
///   <item>MP3 → nativo vía LAME + NAudio</item>
///   <item>AAC / AAC+ → vía <see cref="AacEncoder"/></item>
/// </list>
/// </para>
/// <para>
/// <b>Reconexión automática:</b> si el stream queda interrumpido por caída de red, el
/// servicio reintenta con back-off exponencial el 2, 4, 8, 16, 30 s y continúa
/// indefinidamente sin intervención del usuario.
/// </para>
/// </summary>
public sealed class StreamingService : IDisposable
{
    // ─────────────────────────────────────────────────────────────────────────────
    #region Campos

    // Audio pipeline
    private BufferedWaveProvider?    _buffer;
    private ISampleProvider?         _src;

    // Red
    private TcpClient?               _tcp;
    private NetworkStream?           _netStream;

    // Encoder — exactamente uno de los siguientes está activo
    private LameMP3FileWriter?       _mp3Writer;   // MP3 via LAME
    private AacEncoder?              _aacEncoder;  // AAC / AAC+
    private int                      _encoderSampleRate = 44100;

    // Control
    private CancellationTokenSource? _cts;
    private Task?                    _encodeTask;
    private WasapiCapture?           _lineCapture;
    private bool                     _isLineInput;

    private EncoderServer?           _server;
    private WaveFormat?              _captureFormat;

    #endregion

    /// <summary>Compartido para requests HTTP al servidor de metadata.</summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    #region Propiedades & Eventos

    /// <summary>True mientras el hilo de encoding está activo.</summary>
    public bool   IsStreaming => _encodeTask is { IsCompleted: false };

    /// <summary>Último error producido al intentar conectar o durante el streaming.</summary>
    public string? LastError  { get; private set; }

    /// <summary>Notifica cambios de estado de la transmisión (conectando, reconectando, etc.).</summary>
    public event Action<string>? StatusChanged;

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region Inicio

    /// <summary>
    /// Intenta conectar al servidor con la configuración indicada y arranca el loop de encoding.
    /// </summary>
    /// <param name="server">Configuración del servidor de destino.</param>
    /// <param name="loopbackFormat">Formato de captura del WASAPI en modo Loopback (Mix). Ignorado cuando AudioSource = LineInput.</param>
    /// <returns><c>true</c> si la conexión y el inicio son exitosos.</returns>
    public async Task<bool> StartAsync(EncoderServer server, WaveFormat? loopbackFormat = null)
    {
        // Releases any previous session first, so calling StartAsync again restarts cleanly
        // instead of leaking the old socket, capture or encode task.
        Stop();
        _server      = server;
        _isLineInput = server.AudioSource == AudioSourceType.LineInput;

        try
        {
            // ── 1. Determinar formato fuente ──────────────────────────────────────
            if (_isLineInput)
            {
                _lineCapture  = BuildWasapiCapture(server.AudioDeviceId);
                _captureFormat = _lineCapture.WaveFormat;
            }
            else
            {
                // In Mix mode the PCM format must come from the caller because FeedAudio carries
                // no format. Without it the start fails and LastError is left as it was.
                if (loopbackFormat is null) return false;
                _captureFormat = loopbackFormat;
            }

            // ── 2. Conectar y handshake ───────────────────────────────────────────
            if (!await ConnectAndHandshakeAsync(server).ConfigureAwait(false))
            {
                Cleanup();
                return false;
            }

            // ── 3. Audio chain + encoder ──────────────────────────────────────────
            BuildAudioChain(_captureFormat);
            // Must run after BuildAudioChain, because the encoder is created at the
            // _encoderSampleRate that BuildAudioChain sets.
            CreateEncoder(server);

            // ── 4. Arrancar hilo de encoding ──────────────────────────────────────
            _cts = new CancellationTokenSource();
            _encodeTask = Task.Factory.StartNew(
                () => ReconnectLoop(_cts.Token),
                _cts.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);

            // ── 5. Suscribirse a WasapiCapture (solo Line Input) ──────────────────
            if (_isLineInput && _lineCapture != null)
            {
                // Capture is subscribed only after the encode task exists, so incoming audio
                // always has a reader draining _buffer.
                _lineCapture.DataAvailable += OnLineCaptureData;
                _lineCapture.StartRecording();
            }

            return true;
        }
        catch (Exception ex)
        {
            // Only failures thrown during start land here. A rejected handshake returns false
            // without setting LastError.
            LastError = $"[{ex.GetType().Name}] {ex.Message}";
            Cleanup();
            return false;
        }
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region API pública para feed de audio (MIX)

    /// <summary>
    /// Alimenta el pipeline con audio PCM en modo MIX. Ignorado en modo Line Input.
    /// </summary>
    public void FeedAudio(byte[] buffer, int offset, int count)
    {
        if (!_isLineInput && count > 0)
            _buffer?.AddSamples(buffer, offset, count);
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region Metadata

    /// <summary>
    /// Actualiza el "Now Playing" en el servidor sin cortar la transmisión.
    /// </summary>
    public async Task UpdateMetadataAsync(string artist, string title)
    {
        var srv = _server;
        // Only sent while the encode task is running, so title changes made before connecting or
        // after stopping are dropped.
        if (srv is not { SendIcyMetadata: true } || !IsStreaming) return;

        // With an empty artist only the title is sent, e.g. ("", "News") gives "News" and ("A",
        // "B") gives "A - B".
        var song = string.IsNullOrWhiteSpace(artist) ? title : $"{artist} - {title}";
        try
        {
            if (srv.Type == EncoderType.Shoutcast1)
                await SendShoutcast1MetaAsync(srv, song).ConfigureAwait(false);
            else
                await SendIcecastMetaAsync(srv, song).ConfigureAwait(false);
        }
        catch { /* metadata es best-effort */ }
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region Stop

    /// <summary>Detiene la transmisión y libera todos los recursos.</summary>
    public void Stop()
    {
        _cts?.Cancel();
        // Waits up to 4 s for the encode thread to see the cancellation. The backoff sleep checks
        // it every 100 ms, so it normally exits well within that time.
        try { _encodeTask?.Wait(TimeSpan.FromSeconds(4)); } catch { }
        Cleanup();
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region WASAPI Line Input

    private void OnLineCaptureData(object? sender, WaveInEventArgs e)
    {
        // Line Input audio enters the same buffer that FeedAudio fills in Mix mode. Only one of
        // the two sources is active, chosen by _isLineInput.
        if (e.BytesRecorded > 0)
            _buffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region Bucle de reconexión

    private void ReconnectLoop(CancellationToken ct)
    {
        // Primera conexión ya es exitosa; arranca el encode loop.
        EncodeLoop(ct);

        // Si EncodeLoop salió por cancelación → no reconectar
        if (ct.IsCancellationRequested) return;

        var delaysSec = new[] { 2, 4, 8, 16, 30 };
        int attempt   = 0;

        while (!ct.IsCancellationRequested)
        {
            // The index is clamped to the last entry, so after the fifth failure every retry waits
            // 30 s, without limit.
            int delay = delaysSec[Math.Min(attempt, delaysSec.Length - 1)];
            StatusChanged?.Invoke($"Reconectando en {delay}s… (intento {attempt + 1})");

            // Esperar con cancelación (en ticks de 100 ms)
            for (int i = 0; i < delay * 10 && !ct.IsCancellationRequested; i++)
                Thread.Sleep(100);

            // Cancellation during the wait skips the reconnect entirely, so Stop never races a new
            // connection.
            if (ct.IsCancellationRequested) break;

            StatusChanged?.Invoke("Reconectando…");

            try
            {
                // The encoder goes before the socket because it writes into _netStream and may
                // flush trailing data on dispose.
                DisposeEncoder();
                DisposeConnection();

                var srv = _server;
                var fmt = _captureFormat;
                if (srv is null || fmt is null) break;

                bool ok = ConnectAndHandshakeAsync(srv).GetAwaiter().GetResult();
                // A failed handshake leaves _tcp and _netStream open. They are released at the
                // start of the next attempt.
                if (!ok) { attempt++; continue; }

                BuildAudioChain(fmt);
                CreateEncoder(srv);
                // The backoff restarts at 2 s after any successful reconnect, so one short outage
                // does not leave a later one at 30 s.
                attempt = 0;

                StatusChanged?.Invoke("Conectado");
                EncodeLoop(ct);
            }
            catch { attempt++; }
        }
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region EncodeLoop

    private void EncodeLoop(CancellationToken ct)
    {
        // 882 interleaved floats make 441 stereo frames, which is 10 ms at 44100 Hz.
        const int         blockSamples = 882;
        float[]           floatBuf     = new float[blockSamples];
        byte[]            byteBuf      = new byte[blockSamples * 4];
        int               emptyReads   = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var src = _src;
                if (src is null) break;

                int read = src.Read(floatBuf, 0, floatBuf.Length);

                // ReadFully = false makes an empty buffer return 0 instead of zeros, so an
                // underrun is detectable here.
                if (read == 0)
                {
                    Thread.Sleep(5);
                    // After 40 consecutive empty reads (at least 200 ms with the 5 ms sleeps), one
                    // block of silence is encoded. The server then keeps receiving data while the
                    // source is quiet.
                    if (++emptyReads < 40) continue;
                    emptyReads = 0;
                    Array.Clear(floatBuf, 0, floatBuf.Length);
                    read = floatBuf.Length;
                }
                else { emptyReads = 0; }

                // float32 → bytes (sin unsafe — copia bulk directa)
                Buffer.BlockCopy(floatBuf, 0, byteBuf, 0, read * sizeof(float));

                // Exactly one encoder is set. If neither is set (after cleanup), the loop ends.
                if (_mp3Writer is { } lw)
                    lw.Write(byteBuf, 0, read * sizeof(float));
                else if (_aacEncoder is { } ae)
                    ae.Write(byteBuf, 0, read * sizeof(float));
                else
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any write error, such as a dropped socket, ends the loop. ReconnectLoop then retries
            // unless cancellation was requested.
            StatusChanged?.Invoke($"[{ex.GetType().Name}] {ex.Message}");
        }
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region Conexión y handshake

    private async Task<bool> ConnectAndHandshakeAsync(EncoderServer server)
    {
        _tcp = new TcpClient { NoDelay = true };
        // Limits the TCP connect to 10 s. The handshake reads have their own 10 s timeouts.
        using var connCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await _tcp.ConnectAsync(server.Host, server.Port, connCts.Token).ConfigureAwait(false);
        _netStream = _tcp.GetStream();

        return server.Type == EncoderType.Shoutcast1
            ? await HandshakeShoutcastV1Async(server).ConfigureAwait(false)
            : await HandshakeIcecastAsync(server).ConfigureAwait(false);
    }

    /// <summary>
    /// Elige un sample rate válido para <see cref="AacEncoder"/> según el del capturador.
    /// Soporta nativamente 44100 y 48 kHz; cualquier otra tasa se resamplea a 44100 Hz.
    /// </summary>
    private static int ChooseAacRate(int captureRate)
    {
        return captureRate switch
        {
            44100 => 44100,
            48000 => 48000,
            _     => 44100
        };
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region Audio chain + Encoder

    /// <summary>Construye el pipeline de audio (capture → mono-to-stereo → resample).</summary>
    private void BuildAudioChain(WaveFormat captureFormat)
    {
        // Holds at most 2 s of capture. On overflow new samples are discarded, so a stalled
        // encoder cannot grow memory.
        _buffer = new BufferedWaveProvider(captureFormat)
        {
            BufferDuration        = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully             = false
        };

        ISampleProvider src = _buffer.ToSampleProvider();

        // Both encoders are fed stereo, so mono capture is duplicated to two channels.
        if (captureFormat.Channels == 1)
            src = src.ToStereo();

        // Preferir el sample rate configurado por el usuario en el Encoder
        int configuredRate = _server?.SampleRate ?? 0;
        // A SampleRate of 0 or less means "keep the capture rate". E.g. 48000 capture with 44100
        // configured is resampled to 44100.
        int targetRate     = configuredRate > 0 ? configuredRate : captureFormat.SampleRate;

        if (captureFormat.SampleRate != targetRate)
            src = new WdlResamplingSampleProvider(src, targetRate);

        _encoderSampleRate = targetRate;
        _src = src;
    }

    /// <summary>Crea el encoder adecuado para el formato configurado.</summary>
    private void CreateEncoder(EncoderServer server)
    {
        string fmt = server.AudioFormat.ToUpperInvariant();

        // AacEncoder nativo (Media Foundation). Resamplea internamente si la tasa es distinta de 44100/48000 Hz.
        if (fmt is "AAC" or "AAC+")
        {
            // The null-forgiving operator relies on being called only after a successful
            // ConnectAndHandshakeAsync, which sets _netStream.
            _aacEncoder = new AacEncoder(_netStream!, server.Bitrate, fmt == "AAC+", _encoderSampleRate);
            return;
        }

        // MP3 y demás formatos. Usamos IeeeFloat 32-bit (canal estéreo a _encoderSampleRate) para LAME NuGet.
        var floatFormat = WaveFormat.CreateIeeeFloatWaveFormat(_encoderSampleRate, 2);
        _mp3Writer = new LameMP3FileWriter(_netStream!, floatFormat, server.Bitrate);
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region Protocolo SHOUTcast v1

    private async Task<bool> HandshakeShoutcastV1Async(EncoderServer srv)
    {
        var sb = new StringBuilder();
        sb.Append("SOURCE / HTTP/1.0\r\n");
        sb.Append($"icy-password: {srv.Password}\r\n");
        sb.Append($"icy-name: {srv.Name}\r\n");
        sb.Append($"icy-genre: {srv.Genre}\r\n");
        sb.Append($"icy-url: {srv.WebUrl}\r\n");
        sb.Append("icy-pub: 0\r\n");
        sb.Append($"icy-br: {srv.Bitrate}\r\n");
        sb.Append($"Content-Type: {ContentType(srv.AudioFormat)}\r\n");
        sb.Append("\r\n");

        await _netStream!.WriteAsync(Encoding.ASCII.GetBytes(sb.ToString())).ConfigureAwait(false);

        var buf = new byte[1024];
        using var to = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        int r = await _netStream.ReadAsync(buf, to.Token).ConfigureAwait(false);
        string resp = Encoding.ASCII.GetString(buf, 0, r);

        // SHOUTcast v1 servers answer with one of several acceptance strings. Any of them counts
        // as accepted.
        return resp.Contains("OK2") || resp.Contains("ICY 200") || resp.Contains("200 OK");
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region Protocolo Icecast2

    private async Task<bool> HandshakeIcecastAsync(EncoderServer srv)
    {
        string mount  = srv.MountPoint.StartsWith('/') ? srv.MountPoint : "/" + srv.MountPoint;
        // Icecast source login uses the fixed user "source" with the server password, sent as HTTP
        // Basic.
        string cred   = Convert.ToBase64String(Encoding.UTF8.GetBytes("source:" + srv.Password));

        var sb = new StringBuilder();
        sb.Append($"SOURCE {mount} HTTP/1.0\r\n");
        sb.Append($"Authorization: Basic {cred}\r\n");
        sb.Append($"Content-Type: {ContentType(srv.AudioFormat)}\r\n");
        sb.Append($"ice-name: {srv.Name}\r\n");
        sb.Append($"ice-genre: {srv.Genre}\r\n");
        sb.Append($"ice-url: {srv.WebUrl}\r\n");
        sb.Append("ice-public: 0\r\n");
        sb.Append($"ice-description: {srv.Description}\r\n");
        sb.Append($"ice-bitrate: {srv.Bitrate}\r\n");
        sb.Append("\r\n");

        await _netStream!.WriteAsync(Encoding.ASCII.GetBytes(sb.ToString())).ConfigureAwait(false);

        var buf = new byte[1024];
        using var to = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        int r = await _netStream.ReadAsync(buf, to.Token).ConfigureAwait(false);
        return Encoding.ASCII.GetString(buf, 0, r).Contains("200 OK");
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region Metadata updates

    private async Task SendIcecastMetaAsync(EncoderServer srv, string song)
    {
        string mount     = srv.MountPoint.StartsWith('/') ? srv.MountPoint : "/" + srv.MountPoint;
        // Metadata updates authenticate as "admin" with the same password used for the source
        // login.
        string cred      = Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + srv.Password));
        string url       = $"http://{srv.Host}:{srv.Port}/admin/metadata" +
                           $"?mount={Uri.EscapeDataString(mount)}" +
                           $"&mode=updinfo&charset=UTF-8" +
                           $"&song={Uri.EscapeDataString(song)}";

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Authorization", "Basic " + cred);
        using var _ = await _http.SendAsync(req).ConfigureAwait(false);
    }

    private async Task SendShoutcast1MetaAsync(EncoderServer srv, string song)
    {
        // SHOUTcast v1 takes the password in the query string, so it is URI-escaped like the song
        // text.
        string url = $"http://{srv.Host}:{srv.Port}/admin.cgi" +
                     $"?pass={Uri.EscapeDataString(srv.Password)}" +
                     $"&mode=updinfo" +
                     $"&song={Uri.EscapeDataString(song)}";
        using var _ = await _http.GetAsync(url).ConfigureAwait(false);
    }

    #endregion

    // ─────────────────────────────────────────────────────────────────────────────
    #region Auxiliares

    /// <summary>Devuelve el Content-Type correcto para el header del stream.</summary>
    private static string ContentType(string fmt) => fmt.ToUpperInvariant() switch
    {
        "AAC"  => "audio/aac",
        "AAC+" => "audio/aacp",
        "OGG"  => "audio/ogg",
        _      => "audio/mpeg"
    };

    private static WasapiCapture BuildWasapiCapture(string deviceId)
    {
        // If the configured device cannot be found or opened, capture falls back to the default
        // device.
        if (!string.IsNullOrEmpty(deviceId))
        {
            using var enumerator = new MMDeviceEnumerator();
            try
            {
                var device = enumerator.GetDevice(deviceId);
                if (device != null)
                    return new WasapiCapture(device);
            }
            catch { }
        }
        return new WasapiCapture();
    }

    /// <summary>Libera los recursos del encoder (MP3 o AAC).</summary>
    private void DisposeEncoder()
    {
        try { _mp3Writer?.Dispose(); } catch { }
        _mp3Writer = null;
        try { _aacEncoder?.Dispose(); } catch { }
        _aacEncoder = null;
    }

    /// <summary>Cierra la conexión de red.</summary>
    private void DisposeConnection()
    {
        _netStream?.Dispose();
        _netStream = null;
        _tcp?.Dispose();
        _tcp       = null;
    }

    /// <summary>Cierre completo: para el capturador, libera encoder y conexión.</summary>
    private void Cleanup()
    {
        if (_lineCapture != null)
        {
            _lineCapture.DataAvailable -= OnLineCaptureData;
            try { _lineCapture.StopRecording(); } catch { }
            _lineCapture.Dispose();
            _lineCapture = null;
        }

        // The chain is dropped so EncodeLoop's null check on _src ends any loop still running.
        _buffer = null;
        _src    = null;

        _cts?.Dispose();
        _cts = null;
        _encodeTask = null;

        DisposeEncoder();
        DisposeConnection();
    }

    #endregion

    public void Dispose() => Stop();
}
