using NAudio.Wave;

namespace DordaNia.Core.Audio.DSP;

/// <summary>
/// Equal-power (cos²+sin²=1) crossfade between two sample providers.
/// Fades out the outgoing track over the crossfade duration
/// while fading in the incoming track simultaneously.
/// </summary>
public sealed class CrossfadeSampleProvider : ISampleProvider, IDisposable
{
    private ISampleProvider? _outgoing;
    private ISampleProvider? _incoming;

    private int  _fadeSamples;
    private int  _fadePosition;
    private bool _crossfading;

    public WaveFormat WaveFormat { get; }
    public event EventHandler? CrossfadeComplete;

    public CrossfadeSampleProvider(WaveFormat format)
    {
        WaveFormat = format;
    }

    /// <summary>Assign the primary (currently playing) source.</summary>
    public void SetOutgoing(ISampleProvider provider)
    {
        _outgoing    = provider;
        _incoming    = null;
        _crossfading = false;
    }

    /// <summary>
    /// Begin crossfading toward the incoming source.
    /// Call this when the outgoing track enters its crossfade tail region.
    /// </summary>
    public void StartCrossfade(ISampleProvider incoming, float durationSeconds)
    {
        _incoming    = incoming;
        // Length is counted in interleaved samples, not frames. For example, 2 s at 44100 Hz
        // stereo gives 176400. The cast happens before the multiply, so a fractional frame count
        // is truncated per frame.
        _fadeSamples = (int)(WaveFormat.SampleRate * durationSeconds) * WaveFormat.Channels;
        _fadePosition = 0;
        _crossfading  = true;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        if (!_crossfading)
        {
            if (_outgoing is null)
            {
                // No source connected — produce silence
                return FillSilence(buffer, offset, count);
            }
            return _outgoing.Read(buffer, offset, count);
        }

        // Read from both simultaneously into scratch space
        float[] scratchOut = new float[count];
        float[] scratchIn  = new float[count];

        // A source that ends early reads short, and the mix pads it with zeros. The block length
        // is whichever side returned more.
        int readOut = _outgoing?.Read(scratchOut, 0, count) ?? 0;
        int readIn  = _incoming?.Read(scratchIn,  0, count) ?? 0;
        int read    = Math.Max(readOut, readIn);

        for (int i = 0; i < read; i++)
        {
            // t runs from 0 to 1 over _fadeSamples, so cos² + sin² stays 1 and summed power holds
            // steady through the fade. A zero-length fade goes straight to the incoming source.
            float t        = _fadeSamples > 0 ? Math.Min(1f, (float)_fadePosition / _fadeSamples) : 1f;
            float gainOut  = MathF.Cos(t * MathF.PI / 2f);   // 1 → 0
            float gainIn   = MathF.Sin(t * MathF.PI / 2f);   // 0 → 1

            float sOut = i < readOut ? scratchOut[i] : 0f;
            float sIn  = i < readIn  ? scratchIn[i]  : 0f;

            buffer[offset + i] = sOut * gainOut + sIn * gainIn;
            _fadePosition++;
        }

        // The swap to the incoming source happens only after a whole Read, so the last block can
        // overshoot the fade end. Min clamps t at 1 for those extra samples.
        if (_fadePosition >= _fadeSamples)
        {
            // The incoming source becomes the new outgoing one, so the next Read goes straight
            // through without mixing. The finished outgoing source is released.
            (_outgoing as IDisposable)?.Dispose();
            _outgoing    = _incoming;
            _incoming    = null;
            _crossfading = false;
            CrossfadeComplete?.Invoke(this, EventArgs.Empty);
        }

        return read;
    }

    private static int FillSilence(float[] buffer, int offset, int count)
    {
        Array.Clear(buffer, offset, count);
        return count;
    }

    public void Dispose()
    {
        (_outgoing as IDisposable)?.Dispose();
        (_incoming as IDisposable)?.Dispose();
    }
}
