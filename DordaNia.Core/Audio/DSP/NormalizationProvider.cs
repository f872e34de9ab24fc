using NAudio.Wave;

namespace DordaNia.Core.Audio.DSP;

/// <summary>
/// Applies EBU R128 gain normalization: adjusts gain so the track's integrated
/// loudness matches the target. Optional AGC adds a slow gain ride on top.
/// </summary>
public sealed class NormalizationProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    private float _gain = 1f;

    // AGC state
    private readonly float _agcAttack;
    private readonly float _agcRelease;
    private readonly float _agcTarget;
    private float _agcGain = 1f;
    private float _agcPower;
    private bool  _agcEnabled;

    public WaveFormat WaveFormat => _source.WaveFormat;
    public NormalizationProvider(ISampleProvider source,
        float targetLufs = -16f, float sourceLufs = float.NaN,
        bool enableAgc = false)
    {
        _source      = source;
        _agcTarget   = targetLufs;
        _agcEnabled  = enableAgc;

        int sr = source.WaveFormat.SampleRate;
        // These are one-pole coefficients with a 10 ms attack and a 2 s release. At 48 kHz, attack
        // is about 1 - e^(-1/480), roughly 0.00208.
        _agcAttack  = 1f - MathF.Exp(-1f / (sr * 0.010f));
        _agcRelease = 1f - MathF.Exp(-1f / (sr * 2.0f));

        if (IsValidLufs(sourceLufs))
        {
            // For example, a -22 LUFS track with a -16 target needs +6 dB, which is about ×2.0
            // linear.
            float neededGainDb = targetLufs - sourceLufs;
            _gain = DecibelToLinear(neededGainDb);
        }
    }

    /// <summary>
    /// Set normalization gain given a known source LUFS value (after async analysis).
    /// </summary>
    public void SetGainFromLufs(float sourceLufs, float targetLufs)
    {
        if (IsValidLufs(sourceLufs))
        {
            float neededGainDb = targetLufs - sourceLufs;
            _gain = DecibelToLinear(neededGainDb);
        }
    }

    private static bool IsValidLufs(float v) =>
        !float.IsNaN(v) && !float.IsInfinity(v) && v > -90f;

    public void EnableAgc(bool enabled) => _agcEnabled = enabled;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);

        for (int i = offset; i < offset + read; i++)
        {
            float sample = buffer[i] * _gain;

            if (_agcEnabled)
            {
                // The target LUFS is compared with the running loudness (a slow mean square,
                // channels summed, -0.691 dB offset), not with each sample's peak. Near-silence
                // leaves the gain unchanged.
                _agcPower += (sample * sample - _agcPower) * _agcRelease;
                float level     = MathF.Sqrt(_agcPower * WaveFormat.Channels);
                float targetLin = DecibelToLinear(_agcTarget + 0.691f);
                float desired   = level > 1e-6f ? targetLin / level : _agcGain;
                desired = Math.Clamp(desired, 0.01f, 10f);

                // The gain falls fast, using attack, and rises slowly, using release, so it reacts
                // sharply to loud passages.
                if (desired < _agcGain)
                    _agcGain += (desired - _agcGain) * _agcAttack;
                else
                    _agcGain += (desired - _agcGain) * _agcRelease;

                sample *= _agcGain;
            }

            // Hard clip protection
            buffer[i] = Math.Clamp(sample, -1f, 1f);
        }

        return read;
    }

    private static float DecibelToLinear(float db) => MathF.Pow(10f, db / 20f);
}
