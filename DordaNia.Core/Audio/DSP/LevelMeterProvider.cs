/*
 * Passes audio through unchanged while tracking the absolute peak of the first two channels, and
 * once per twentieth of a second of frames raises LevelChanged with both peaks in dBFS on the
 * thread that calls Read.
 */
using NAudio.Wave;

namespace DordaNia.Core.Audio.DSP;

/// <summary>
/// Pass-through ISampleProvider that computes peak level in dBFS
/// and fires <see cref="LevelChanged"/> at ~20 Hz.
/// </summary>
public sealed class LevelMeterProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _measureInterval; // frames between measurements
    private int _framesUntilMeasure;
    private float _peakLeft;
    private float _peakRight;

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Left and right peak in dBFS (-144 to 0).</summary>
    public event EventHandler<(float LeftDb, float RightDb)>? LevelChanged;

    public LevelMeterProvider(ISampleProvider source)
    {
        _source            = source;
        // At 48 kHz this is 2400 frames, one event per 50 ms of audio; the countdown carries over
        // between Read calls.
        _measureInterval   = source.WaveFormat.SampleRate / 20; // 20 Hz
        _framesUntilMeasure = _measureInterval;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read     = _source.Read(buffer, offset, count);
        int channels = WaveFormat.Channels;

        for (int i = 0; i < read / channels; i++)
        {
            float l = MathF.Abs(buffer[offset + i * channels]);
            // Channels past the second are ignored, and mono feeds the same value to both sides.
            float r = channels > 1 ? MathF.Abs(buffer[offset + i * channels + 1]) : l;

            if (l > _peakLeft)  _peakLeft  = l;
            if (r > _peakRight) _peakRight = r;

            if (--_framesUntilMeasure <= 0)
            {
                // A peak of 0.5 gives 20·log10(0.5) ≈ -6.02 dBFS, and a peak of 1e-7 or less reads
                // as the -144 floor.
                float dbL = _peakLeft  > 1e-7f ? 20f * MathF.Log10(_peakLeft)  : -144f;
                float dbR = _peakRight > 1e-7f ? 20f * MathF.Log10(_peakRight) : -144f;

                LevelChanged?.Invoke(this, (dbL, dbR));

                // Both peaks restart from zero, so each event covers only its own window.
                _peakLeft = _peakRight = 0f;
                _framesUntilMeasure = _measureInterval;
            }
        }

        return read;
    }
}
