/*
 * Encodes 32-bit float PCM into AAC through a Media Foundation transform and writes the resulting
 * bytes to a caller-supplied stream. The constructor starts Media Foundation and creates the
 * encoder. It then fixes a 16-bit PCM input type and the first output template that accepts the
 * requested rate, channels and bitrate, and signals the start of streaming. Write converts floats
 * to 16-bit samples in a 1024-frame accumulator. Each full accumulator goes through EncodeFrame,
 * which submits one timestamped sample and then calls DrainOutput to pull every ready output
 * sample into the stream. Dispose ends the stream, drains the remainder, releases the transform
 * and shuts Media Foundation down.
 */
using System.Runtime.InteropServices;

namespace DordaNia.Core.Audio.Network;

/// <summary>
/// AAC encoder using Media Foundation COM interfaces.
/// All GUIDs and well-known attribute keys are defined locally.
/// </summary>
internal sealed class AacEncoder : IDisposable
{
    // ---- GUIDs -----------------------------------------------------------

    private static readonly Guid MFMediaType_Audio =
        new("73647561-0000-0010-8000-00AA00389B71");

    private static readonly Guid MFAudioFormat_AAC =
        new("00001610-0000-0010-8000-00AA00389B71");

    private static readonly Guid MFAudioFormat_PCM =
        new("00000001-0000-0010-8000-00AA00389B71");

    private static readonly Guid MF_MT_MAJOR_TYPE =
        new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");

    private static readonly Guid MF_MT_SUBTYPE =
        new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");

    private static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND =
        new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");

    private static readonly Guid MF_MT_AUDIO_NUM_CHANNELS =
        new("37e48bf5-645e-4c5b-89de-ada9e29b696a");

    private static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE =
        new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");

    private static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND =
        new("1aab75c8-cfef-451c-ab95-ac034b8e1731");

    private static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT =
        new("322de230-9eeb-43bd-ab7a-ff412251541d");

    private static readonly Guid MF_MT_AAC_PAYLOAD_TYPE =
        new("bfbabe79-7434-4d1c-94f0-72a3b9e17188");

    private static readonly Guid MF_MT_AAC_AUDIO_PROFILE_LEVEL_INDICATION =
        new("7632f0e6-9538-4d61-acda-ea29c8c14456");

    private static readonly Guid CLSID_AACEncoder =
        new("93AF0C51-2275-45d2-A35B-F2BA21CAED00");

    private static readonly Guid IID_IMFTransform =
        new("BF94C121-5B05-4E6F-8000-BA598961414D");

    /// <summary>
    /// The position in this table is the ADTS sampling-frequency index, so WriteAdtsHeader finds
    /// 48000 at index 3 and 44100 at index 4.
    /// </summary>
    private static readonly int[] AdtsSampleRates =
    {
        96000, 88200, 64000, 48000, 44100, 32000, 22050, 16000, 12000, 11025, 8000, 7350
    };

    // ---- NativeMethods ---------------------------------------------------

    private const int MF_SDK_VERSION = 0x0002;
    /// <summary>
    /// Init combines the two as MF_SDK_VERSION &lt;&lt; 16 | MF_API_VERSION, which gives 0x20070 as
    /// the version passed to MFStartup.
    /// </summary>
    private const int MF_API_VERSION = 0x0070;

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(int Version, int dwFlags);

    [DllImport("mfplat.dll")]
    private static extern int MFShutdown();

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
        nint pUnkOuter,
        uint dwClsContext,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out IMFMediaType ppMFType);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateSample(out IMFSample ppIMFSample);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMemoryBuffer(int cbMaxLength, out IMFMediaBuffer ppBuffer);

    [DllImport("mfplat.dll")]
    private static extern int MFInitMediaTypeFromWaveFormatEx(
        IMFMediaType pMFType,
        [In] ref WAVEFORMATEX pWaveFormat,
        int cbBufSize);

    // ---- Fields ----------------------------------------------------------

    private IMFTransform? _mft;
    /// <summary>
    /// Receives every encoded byte; this class writes to it and flushes it but never disposes it.
    /// </summary>
    private readonly Stream _output;
    private readonly bool _heAac;
    private readonly int _bitrate;
    private readonly int _sampleRate;
    /// <summary>
    /// Holds exactly one encoder frame of 16-bit PCM: 1024 frames × 2 channels × 2 bytes = 4096
    /// bytes.
    /// </summary>
    private readonly byte[] _pcmAccum;
    /// <summary>
    /// Number of bytes already filled in _pcmAccum; it is always even and resets to 0 after each
    /// encoded frame.
    /// </summary>
    private int _pcmFill;
    /// <summary>
    /// Count of PCM frames already submitted, used to derive each sample's timestamp; it grows by
    /// 1024 on every EncodeFrame.
    /// </summary>
    private long _samplePos;

    private const int Channels = 2; // stereo
    private const int BitsPerSample = 16;

    // ---- Construction ----------------------------------------------------

    public AacEncoder(Stream output, int bitrate, bool heAac = false, int sampleRate = 44100)
    {
        _output = output;
        // Read as kilobits per second: Init multiplies it by 1000 and divides by 8, so 128 gives
        // 16000 average bytes per second on every output template it tries.
        _bitrate = bitrate;
        _heAac = heAac;
        _sampleRate = sampleRate;
        // 1024 frames * 2 ch * 2 bytes/sample = one AAC frame aligned
        _pcmAccum = new byte[1024 * Channels * (BitsPerSample / 8)];
        // A failed Init releases the transform it already created: no instance is left to dispose.
        try { Init(); }
        catch { Dispose(); throw; }
    }

    // ---- Init ------------------------------------------------------------

    private void Init()
    {
        // Media Foundation must be started before any media type, sample or buffer is created;
        // Dispose makes the matching MFShutdown call.
        int hr = MFStartup(MF_SDK_VERSION << 16 | MF_API_VERSION, 0);
        if (hr < 0)
            throw new Exception($"MFStartup failed: 0x{hr:X8}");

        hr = CoCreateInstance(
            CLSID_AACEncoder,
            nint.Zero,
            1u, // CLSCTX_INPROC_SERVER
            IID_IMFTransform,
            out object ppv);
        if (hr < 0)
            throw new Exception($"CoCreateInstance(AACEncoder) failed: 0x{hr:X8}");
        _mft = (IMFTransform)ppv;

        // Set INPUT type — PCM via MFInitMediaTypeFromWaveFormatEx
        hr = MFCreateMediaType(out IMFMediaType? inputType);
        if (hr < 0 || inputType == null)
            throw new Exception($"MFCreateMediaType failed: 0x{hr:X8}");

        // At 44100 Hz this gives a block align of 4 bytes and 176400 bytes per second, matching
        // the layout Write produces in _pcmAccum.
        var wfx = new WAVEFORMATEX
        {
            wFormatTag = 1, // WAVE_FORMAT_PCM
            nChannels = Channels,
            nSamplesPerSec = (uint)_sampleRate,
            wBitsPerSample = BitsPerSample,
            nBlockAlign = (ushort)(Channels * BitsPerSample / 8),
            nAvgBytesPerSec = (uint)(_sampleRate * Channels * BitsPerSample / 8),
            cbSize = 0,
        };

        hr = MFInitMediaTypeFromWaveFormatEx(inputType, ref wfx, Marshal.SizeOf<WAVEFORMATEX>(wfx));
        if (hr < 0)
            throw new Exception($"MFInitMediaTypeFromWaveFormatEx failed: 0x{hr:X8}");

        hr = _mft.SetInputType(0, inputType, 0);
        // The input type is released before hr is checked, so it is freed whether or not
        // SetInputType succeeded.
        Marshal.ReleaseComObject(inputType);
        if (hr < 0)
            throw new Exception($"SetInputType failed: 0x{hr:X8}");

        // OUTPUT type BEFORE begin-stream — try the encoder's available templates in order
        // After SetInputType, GetOutputAvailableType(0, i) gives encoder variants
        uint avgBytesPerSecond = (uint)(_bitrate * 1000 / 8);
        bool outputSet = false;
        int lastHr = 0;
        int tested = 0;

        // The loop ends when GetOutputAvailableType fails or returns null, which is how the end of
        // the template list shows up. Before testing, each template has its rate, channels,
        // bitrate and payload type overwritten with this instance's values.
        for (int i = 0; ; i++)
        {
            hr = _mft.GetOutputAvailableType(0, i, out IMFMediaType? outputType);
            if (hr < 0 || outputType == null)
                break;

            tested++;
            outputType.SetUINT32(MF_MT_AUDIO_BITS_PER_SAMPLE, BitsPerSample);
            outputType.SetUINT32(MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)_sampleRate);
            outputType.SetUINT32(MF_MT_AUDIO_NUM_CHANNELS, Channels);
            outputType.SetUINT32(MF_MT_AUDIO_AVG_BYTES_PER_SECOND, avgBytesPerSecond);
            outputType.SetUINT32(MF_MT_AAC_PAYLOAD_TYPE, 1); // ADTS

            // Set only when heAac is true; otherwise the template keeps whatever profile level it
            // came with.
            if (_heAac)
                outputType.SetUINT32(MF_MT_AAC_AUDIO_PROFILE_LEVEL_INDICATION, 0x29);

            // Each candidate is first checked with the test-only flag and committed only if that
            // check passes, so a rejected template never changes the transform's state. If the
            // commit fails after a passed test, the code throws instead of trying the next
            // template.
            hr = _mft.SetOutputType(0, outputType, 1); // TEST_ONLY
            if (hr >= 0)
            {
                lastHr = _mft.SetOutputType(0, outputType, 0); // COMMIT
                Marshal.ReleaseComObject(outputType);
                if (lastHr < 0)
                    throw new Exception($"SetOutputType(commit) failed: 0x{lastHr:X8} (template #{i})");
                outputSet = true;
                break;
            }

            // Keeps the latest rejection code so the exception below can report it along with how
            // many templates were tried.
            lastHr = hr;
            Marshal.ReleaseComObject(outputType);
        }

        if (!outputSet)
            throw new InvalidOperationException(
                $"No valid AAC output template found ({tested} tested, last hr=0x{lastHr:X8}, " +
                $"sr={_sampleRate}, ch={Channels}, bps={avgBytesPerSecond}, heAac={_heAac})");

        // Begin streaming
        hr = _mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, nint.Zero);
        if (hr < 0)
            throw new Exception($"BeginStreaming failed: 0x{hr:X8}");

        // Both notifications are sent only after the input and output types are fixed, which
        // leaves the transform ready for the ProcessInput calls made by EncodeFrame.
        hr = _mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, nint.Zero);
        if (hr < 0)
            throw new Exception($"StartOfStream failed: 0x{hr:X8}");
    }

    // ---- Write ------------------------------------------------------------

    /// <summary>Encode float32 PCM → AAC, write ADTS frames to output stream.
    /// floatBuffer is reused by the caller — must be consumed synchronously.</summary>
    public void Write(byte[] floatBuffer, int offset, int byteCount)
    {
        // Trailing bytes that do not form a whole float are dropped; for a byteCount of 10, only
        // two floats are read.
        int count = byteCount / 4; // floats
        var span = MemoryMarshal.Cast<byte, float>(floatBuffer.AsSpan(offset, count * 4));
        int spanIdx = 0;

        while (spanIdx < span.Length)
        {
            int space = _pcmAccum.Length - _pcmFill;
            // Each float takes two bytes, so the free space is halved. For example, 3000 floats
            // written into an empty 4096-byte buffer copy 2048, encode a frame, then copy 952 more
            // and leave _pcmFill at 1904 for the next call.
            int toCopy = Math.Min(space / (BitsPerSample / 8), span.Length - spanIdx);
            for (int i = 0; i < toCopy; i++)
            {
                // Clamping keeps out-of-range input from wrapping when cast to short. Multiplying
                // v by 32767 truncates toward zero, so -1 becomes -32767 and 0.5 becomes 16383.
                float v = Math.Clamp(span[spanIdx++], -1f, 1f);
                short s = (short)(v * short.MaxValue);
                // The low byte goes first, giving the little-endian 16-bit layout declared in the
                // input WAVEFORMATEX.
                _pcmAccum[_pcmFill++] = (byte)(s & 0xFF);
                _pcmAccum[_pcmFill++] = (byte)((s >> 8) & 0xFF);
            }
            // Samples that fall short of a full frame stay in _pcmAccum until later Write calls
            // complete it.
            if (_pcmFill >= _pcmAccum.Length)
            {
                EncodeFrame();
                _pcmFill = 0;
            }
        }
    }

    /// <summary>
    /// Called only with a full 4096-byte accumulator, so every submitted sample is exactly 1024
    /// frames long.
    /// </summary>
    private void EncodeFrame()
    {
        if (_mft == null) return;

        // Copy accumulated PCM to a MF buffer
        MFCreateMemoryBuffer(_pcmAccum.Length, out IMFMediaBuffer buf);
        try
        {
            buf.Lock(out nint p, out int maxLen, out int _);
            Marshal.Copy(_pcmAccum, 0, p, _pcmAccum.Length);
            buf.Unlock();
            buf.SetCurrentLength(_pcmAccum.Length);

            // Create sample
            MFCreateSample(out IMFSample sample);
            try
            {
                sample.AddBuffer(buf);
                // Times are in 100-nanosecond units. At 44100 Hz the second frame (_samplePos
                // 1024) starts at 10240000000 / 44100 = 232199, and the duration below is the same
                // value; integer division truncates each result.
                sample.SetSampleTime(_samplePos * 10_000_000L / _sampleRate);
                sample.SetSampleDuration(10_240_000_000L / _sampleRate); // 1024 samples per frame
                _samplePos += 1024;

                // A failing HRESULT is turned into an exception here, and the finally blocks still
                // release the sample and the buffer.
                int hr = _mft.ProcessInput(0, sample, 0);
                Marshal.ThrowExceptionForHR(hr);
            }
            finally
            {
                Marshal.ReleaseComObject(sample);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(buf);
        }

        // Drain output
        DrainOutput();
    }

    private void DrainOutput()
    {
        if (_mft == null) return;

        // Queried once per drain; cbSize tells whether this code must supply the output buffer and
        // how large it must be.
        _mft.GetOutputStreamInfo(0, out MFT_OUTPUT_STREAM_INFO info);

        while (true)
        {
            // A fresh one-element array on each pass means no sample pointer from the previous
            // iteration is reused.
            var outBuf = new MFT_OUTPUT_DATA_BUFFER[1];

            if (info.cbSize > 0)
            {
                MFCreateMemoryBuffer(info.cbSize, out IMFMediaBuffer outMediaBuffer);
                MFCreateSample(out IMFSample outSample);
                outSample.AddBuffer(outMediaBuffer);
                Marshal.ReleaseComObject(outMediaBuffer);
                outBuf[0].pSample = outSample;
            }
            // else: provided samples mode — buffer.pSample stays null, MFT allocates

            int hr = _mft.ProcessOutput(0, 1, outBuf, out _);

            // Need-more-input is the normal end of a drain: the transform has no further output
            // until the next frame arrives or Dispose sends the drain command.
            if (hr == unchecked((int)0xC00D36B2)) // MF_E_TRANSFORM_NEED_MORE_INPUT
            {
                SafeRelease(outBuf[0].pSample);
                break;
            }
            if (hr < 0)
            {
                SafeRelease(outBuf[0].pSample);
                Marshal.ThrowExceptionForHR(hr);
            }

            IMFSample s = outBuf[0].pSample;
            try
            {
                if (s != null)
                {
                    // The output may span several buffers; the contiguous copy lets a single Lock
                    // and Marshal.Copy read the whole payload.
                    s.ConvertToContiguousBuffer(out IMFMediaBuffer cb);
                    try
                    {
                        cb.GetCurrentLength(out int len);
                        // The continue still runs both finally blocks, so the empty buffer and
                        // sample are released before the next ProcessOutput.
                        if (len <= 0) continue; // skip zero-byte samples
                        cb.Lock(out nint p, out int _, out _);
                        try
                        {
                            byte[] data = new byte[len];
                            Marshal.Copy(p, data, 0, len);
                            // Bytes are written exactly as the transform returned them, one sample
                            // at a time. A flush follows each write so the stream receives every
                            // frame as soon as it is produced.
                            _output.Write(data, 0, len);
                            _output.Flush();
                        }
                        finally
                        {
                            cb.Unlock();
                        }
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(cb);
                    }
                }
            }
            finally
            {
                SafeRelease(s);
            }
        }
    }

    /// <summary>
    /// Builds a 7-byte ADTS header whose frame length counts the header itself; the channel
    /// configuration is written as the literal 2 rather than taken from Channels.
    /// </summary>
    private void WriteAdtsHeader(int dataLen)
    {
        int totalLen = dataLen + 7;
        // Rates not found in the table fall back to index 4.
        int srIndex = Array.IndexOf(AdtsSampleRates, _sampleRate);
        if (srIndex < 0) srIndex = 4; // 44100 as fallback
        byte[] h = new byte[7];
        h[0] = 0xFF;       // sync
        h[1] = 0xF1;       // MPEG-4, layer 0, protection absent
        // For 48000 Hz, index 3 gives (1 << 6) | (3 << 2) = 0x4C.
        h[2] = (byte)((1 << 6) | ((srIndex & 0x0F) << 2) | ((2 >> 2) & 1)); // AAC-LC, sf_index
        // The frame length is a 13-bit field split across h[3], h[4] and h[5]. For a dataLen of
        // 371, totalLen is 378, which gives h[3] = 0x80, h[4] = 378 >> 3 = 47 and h[5] = (2 << 5)
        // | 0x1F = 0x5F.
        h[3] = (byte)(((2 & 3) << 6) | ((totalLen >> 11) & 0x03));        // channels, frame_len hi
        h[4] = (byte)((totalLen >> 3) & 0xFF);                             // frame_len mid
        h[5] = (byte)(((totalLen & 7) << 5) | 0x1F);                       // frame_len lo, buffer_fullness hi
        h[6] = 0xFC;       // buffer_fullness lo, all CRC bits off
        _output.Write(h, 0, 7);
    }

    // ---- Dispose ---------------------------------------------------------

    public void Dispose()
    {
        // A null _mft means Dispose already ran or Init never created the transform, so repeated
        // calls do nothing.
        if (_mft == null) return;

        try
        {
            // End-of-stream followed by the drain command makes the transform release the output
            // it was holding, and DrainOutput then writes it. Errors are swallowed so that the
            // release and shutdown below always run.
            _mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_OF_STREAM, nint.Zero);
            _mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_COMMAND_DRAIN, nint.Zero);
            DrainOutput();
        }
        catch { }

        Marshal.ReleaseComObject(_mft);
        _mft = null;
        // Matches Init's MFStartup, which came before the transform was created.
        MFShutdown();
    }

    /// <summary>
    /// Ignores null and any exception from the release, so cleanup on error paths cannot throw a
    /// second time.
    /// </summary>
    private static void SafeRelease(object? obj)
    {
        if (obj != null)
        {
            try { Marshal.ReleaseComObject(obj); } catch { }
        }
    }
}
