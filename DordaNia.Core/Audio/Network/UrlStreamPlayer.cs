using NAudio.Wave;
using System.Net.Http;

namespace DordaNia.Core.Audio.Network;

/// <summary>
/// Playback nativo de streams de red. Estrategia en cascada:
/// 1) MediaFoundationReader (soporta MP3/AAC/Ogg directamente vía WMF).
/// 2) Mp3FrameReader + AcmMp3FrameDecompressor para streams MP3 crudos.
/// </summary>
public sealed class UrlStreamPlayer : IDisposable
{
    private WaveOutEvent? _waveOut;
    private BufferedWaveProvider? _buffer;
    private MediaFoundationReader? _mfReader;
    private CancellationTokenSource? _cts;
    private Task? _readTask;
    private HttpClient? _http;
    private HttpResponseMessage? _response;

    public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;

    /// <summary>Formato de audio decodificado (ej: "44100 Hz · 2ch · Pcm")</summary>
    public string DecodedFormat { get; private set; } = "";

    public event EventHandler? PlaybackStopped;

    /// <summary>Arranca la reproducción del stream a los altavoces/auriculares.</summary>
    public async Task<bool> StartAsync(string url)
    {
        Stop();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // ── 1) Intentar con MediaFoundation (Apple ADTS, AAC, etc.) ────────────
        if (await TryMediaFoundationAsync(url, token))
            return true;

        if (token.IsCancellationRequested) return false;

        // ── 2) Fallback: Mp3FrameReader + ACM para streams de Icecast MP3 ─────
        return await TryMp3Async(url, token);
    }

    // ── Estrategia A: MediaFoundation directo ──────────────────────────────
    private async Task<bool> TryMediaFoundationAsync(string url, CancellationToken token)
    {
        try
        {
            var reader = await Task.Run(() => new MediaFoundationReader(url), token).ConfigureAwait(false);
            if (token.IsCancellationRequested) { reader.Dispose(); return false; }

            _mfReader = reader;
            var decoded = reader.WaveFormat;
            DecodedFormat = $"{decoded.SampleRate} Hz · {decoded.Channels}ch · {decoded.Encoding}";

            var src = reader.ToSampleProvider();
            if (decoded.Channels == 1)
                src = src.ToStereo();

            // 300 ms of output latency on both playback paths.
            _waveOut = new WaveOutEvent { DesiredLatency = 300 };
            _waveOut.Init(src.ToWaveProvider());
            _waveOut.PlaybackStopped += OnWaveOutStopped;
            _waveOut.Play();
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ── Estrategia B: Mp3FrameReader + AcmMp3FrameDecompressor ────────────
    private async Task<bool> TryMp3Async(string url, CancellationToken token)
    {
        // Lee el primer frame para determinar sample rate / canales
        Stream networkStream;
        Mp3Frame? firstFrame;
        WaveFormat pcmFormat;

        try
        {
            var http = _http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            // Requests the stream without interleaved ICY metadata, so the body holds only MP3
            // frames for Mp3Frame.LoadFromStream.
            http.DefaultRequestHeaders.TryAddWithoutValidation("Icy-MetaData", "0");

            var resp = _response = await http.GetAsync(url,
                HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode || token.IsCancellationRequested) return false;

            networkStream = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // The first frame fixes the sample rate and channel count for the whole session. Later
            // frames are decoded with this format.
            firstFrame = Mp3Frame.LoadFromStream(networkStream);
            if (firstFrame is null) return false;

            int sr = firstFrame.SampleRate;
            int ch = firstFrame.ChannelMode == ChannelMode.Mono ? 1 : 2;
            pcmFormat = new WaveFormat(sr, 16, ch);
            DecodedFormat = $"{sr} Hz · {ch}ch · MP3 {firstFrame.BitRate} kbps";

            // Holds up to 8 s of PCM. The decode loop pauses above 5 s, so the buffer is not
            // expected to fill. An empty buffer plays silence, so the output does not stop before
            // the first frames are decoded or on a short underrun; the decode loop reports the end.
            var buffer = _buffer = new BufferedWaveProvider(pcmFormat)
            {
                BufferDuration = TimeSpan.FromSeconds(8),
                ReadFully = true
            };

            _waveOut = new WaveOutEvent { DesiredLatency = 300 };
            _waveOut.Init(_buffer.ToSampleProvider().ToWaveProvider());
            _waveOut.PlaybackStopped += OnWaveOutStopped;
            _waveOut.Play();

            // Capturar el firstFrame antes de lanzar la lambda
            Mp3Frame currentFrame = firstFrame;

            // Runs with CancellationToken.None so the task always starts. The loop watches the
            // token itself.
            _readTask = Task.Run(() =>
                Mp3DecodeLoop(networkStream, currentFrame, pcmFormat, buffer, token),
                CancellationToken.None);

            return true;
        }
        catch
        {
            return false;
        }
    }

    private void Mp3DecodeLoop(
        Stream networkStream,
        Mp3Frame currentFrame,
        WaveFormat pcmFormat,
        BufferedWaveProvider buffer,
        CancellationToken token)
    {
        using var decomp = new AcmMp3FrameDecompressor(
            new Mp3WaveFormat(
                pcmFormat.SampleRate,
                pcmFormat.Channels,
                currentFrame.FrameLength,
                currentFrame.BitRate));

        byte[] pcm = new byte[65536];

        while (!token.IsCancellationRequested)
        {
            // Throttles decoding to playback speed by waiting while more than 5 s is queued.
            while (buffer.BufferedDuration > TimeSpan.FromSeconds(5) &&
                   !token.IsCancellationRequested)
            {
                Thread.Sleep(100);
            }

            if (token.IsCancellationRequested) break;

            try
            {
                int written = decomp.DecompressFrame(currentFrame, pcm, 0);
                if (written > 0)
                    buffer.AddSamples(pcm, 0, written);

                currentFrame = Mp3Frame.LoadFromStream(networkStream)!;
                if (currentFrame is null) break;
            }
            catch { break; }
        }

        // End of stream or a decode error raises PlaybackStopped. An explicit Stop does not.
        if (!token.IsCancellationRequested)
            PlaybackStopped?.Invoke(this, EventArgs.Empty);
    }

    // ── Limpieza ─────────────────────────────────────────────────────────────
    private void OnWaveOutStopped(object? sender, StoppedEventArgs e)
        => PlaybackStopped?.Invoke(this, EventArgs.Empty);

    /// <summary>Para la reproducción y libera todos los recursos.</summary>
    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        Cleanup();
    }

    private void Cleanup()
    {
        if (_waveOut != null)
        {
            _waveOut.PlaybackStopped -= OnWaveOutStopped;
            try { _waveOut.Stop(); } catch { }
            _waveOut.Dispose();
            _waveOut = null;
        }
        _buffer = null;
        _mfReader?.Dispose();
        _mfReader = null;
        // Closes the MP3 connection; the decode loop's next read then fails and ends it.
        _response?.Dispose();
        _response = null;
        _http?.Dispose();
        _http = null;
    }

    public void Dispose() => Stop();
}
