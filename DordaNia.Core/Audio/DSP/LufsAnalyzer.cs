/*
 * Measures a file's integrated loudness and sample peak off the calling thread. Analyze decodes
 * the file to float samples, records the raw peak, runs each chunk through two stateful biquads,
 * and slices the filtered stream into overlapping 400 ms blocks whose mean-square energies it
 * collects. ComputeGatedLoudness then applies an absolute and a relative gate and converts the
 * mean surviving energy to LUFS. The filters keep per-channel history across chunks, so they are
 * built once per file and fed samples in order.
 */
using DordaNia.Core.Audio.Metadata;
using DordaNia.Core.Audio.Providers;
using NAudio.Wave;

namespace DordaNia.Core.Audio.DSP;

/// <summary>
/// EBU R128 loudness analysis.
/// Computes true Integrated LUFS (Loudness Units Full Scale) with K-weighting
/// and two-pass gating, plus sample peak level.
/// </summary>
public static class LufsAnalyzer
{
    /// <summary>
    /// Blocks quieter than -70 LUFS are dropped in the first pass, and the second pass drops blocks
    /// more than 10 dB below the mean of the survivors.
    /// </summary>
    private const double AbsoluteGate  = -70.0;
    private const double RelativeGateOffset = -10.0;
    /// <summary>
    /// Each block starts OverlapMs after the previous one, so consecutive 400 ms blocks share 300
    /// ms.
    /// </summary>
    private const int BlockMs   = 400;
    private const int OverlapMs = 100;

    public static async Task<(float LufsDb, float PeakDb)> AnalyzeAsync(
        string filePath, CancellationToken ct = default)
    {
        // Decoding and filtering run on the thread pool, and the token is checked once per chunk
        // read.
        return await Task.Run(() => Analyze(filePath, ct), ct);
    }

    private static (float, float) Analyze(string filePath, CancellationToken ct)
    {
        // Video files are skipped with the -99 sentinel without opening them
        if (MetadataReader.IsVideoFile(filePath))
            return (-99f, 0f);

        using var reader = AudioFileReaderFactory.CreateReader(filePath);

        WaveFormat format   = reader.WaveFormat;
        int sampleRate      = format.SampleRate;
        int channels        = format.Channels;

        // Convert to float samples
        ISampleProvider sampleProvider = reader.ToSampleProvider();

        List<double> blockEnergies = new();
        float        peakLinear    = 0f;

        // At 48 kHz a block is 19200 frames with a 4800-frame step; in stereo both buffers hold
        // 38400 floats.
        int blockFrames   = (int)(sampleRate * BlockMs / 1000.0);
        int overlapFrames = (int)(sampleRate * OverlapMs / 1000.0);

        // Interleaved buffers for reading and per-block accumulation
        float[] readBuffer   = new float[blockFrames * channels];
        float[] blockBuffer  = new float[blockFrames * channels];
        int     blockWritten = 0;

        // K-weighting filter states (simple 2-stage biquad per channel)
        var (shelf, highPass) = BuildKWeightingFilters(sampleRate, channels);

        int read;
        while ((read = sampleProvider.Read(readBuffer, 0, readBuffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();

            // The peak is taken before K-weighting, so it is the sample peak of the raw file.
            for (int i = 0; i < read; i++)
            {
                float abs = MathF.Abs(readBuffer[i]);
                if (abs > peakLinear) peakLinear = abs;
            }

            // The shelf runs before the high-pass, and since both keep their history between
            // chunks, a block that spans two reads is filtered as one continuous signal.
            ApplyBiquad(shelf, readBuffer, read);
            ApplyBiquad(highPass, readBuffer, read);

            // Accumulate into blocks
            for (int i = 0; i < read; i++)
            {
                if (blockWritten < blockBuffer.Length)
                    blockBuffer[blockWritten++] = readBuffer[i];

                if (blockWritten == blockBuffer.Length)
                {
                    double energy = ComputeBlockEnergy(blockBuffer, channels);
                    // Blocks of exact digital silence have zero energy and are never stored, so
                    // they count toward neither gate.
                    if (energy > 0) blockEnergies.Add(energy);

                    // Keep overlap samples
                    int skip = overlapFrames * channels;
                    // This shifts out the oldest 100 ms of filtered samples, so the next block
                    // needs only that much new input.
                    Array.Copy(blockBuffer, skip, blockBuffer, 0, blockBuffer.Length - skip);
                    blockWritten = blockBuffer.Length - skip;
                }
            }
        }

        // With no stored block, because the file is shorter than one block or entirely silent,
        // loudness is NaN and a zero peak reads as negative infinity; on the path below, a zero
        // peak reads -144.
        if (blockEnergies.Count == 0)
            return (float.NaN, peakLinear > 0 ? 20f * MathF.Log10(peakLinear) : float.NegativeInfinity);

        // Two-pass gating
        double lufs = ComputeGatedLoudness(blockEnergies);
        float  peakDb = peakLinear > 0 ? 20f * MathF.Log10(peakLinear) : -144f;

        return ((float)lufs, peakDb);
    }

    private static double ComputeGatedLoudness(List<double> blocks)
    {
        // The absolute gate is applied in energy terms: a block's loudness is -0.691 + 10·log10(energy).
        double absGateThreshold = Math.Pow(10.0, (AbsoluteGate + 0.691) / 10.0);

        // Pass 1: absolute gate
        var absGated = blocks.Where(b => b > absGateThreshold).ToList();
        // Returns -144 when every block lies below -70 LUFS.
        if (absGated.Count == 0) return -144.0;

        double avgEnergy = absGated.Average();
        // Scaling by 10^(-1) puts the gate 10 dB below the mean energy: a mean of 0.01 gives a
        // threshold of 0.001.
        double relThreshold = avgEnergy * Math.Pow(10.0, RelativeGateOffset / 10.0);

        // Pass 2: relative gate
        var relGated = absGated.Where(b => b > relThreshold).ToList();
        if (relGated.Count == 0) return -144.0;

        double integratedEnergy = relGated.Average();
        // A gated mean energy of 0.01 gives -0.691 - 20 = -20.691 LUFS.
        return -0.691 + 10.0 * Math.Log10(integratedEnergy);
    }

    private static double ComputeBlockEnergy(float[] samples, int channels)
    {
        double energy = 0;
        // The whole buffer is measured, and it is always full when this is called.
        int frames    = samples.Length / channels;
        for (int ch = 0; ch < channels; ch++)
        {
            double chEnergy = 0;
            for (int i = 0; i < frames; i++)
            {
                float s = samples[i * channels + ch];
                chEnergy += (double)s * s;
            }
            // Each channel's mean square carries weight 1.0 and the channels are summed (BS.1770).
            energy += chEnergy / frames;
        }
        return energy;
    }

    // K-weighting: high-shelf pre-filter + high-pass (RLB) per EBU R128
    private static (BiquadFilter, BiquadFilter) BuildKWeightingFilters(int sampleRate, int channels)
    {
        double Q1 = 0.7071067811865476;                 // 1/√2 for shelf

        // Stage 1: pre-emphasis high-shelf at ~1682 Hz
        double f0  = 1681.974450955533;
        // Vh = 10^0.2 is a shelf gain of 4 dB, since 20·log10(Vh) = 4.
        double Vh  = Math.Pow(10.0, 0.2);
        double Vb  = Math.Pow(Vh, 0.4845);
        // This prewarps the corner frequency for the bilinear transform at the actual sample rate,
        // so the filter's shape does not depend on the rate.
        double k   = Math.Tan(Math.PI * f0 / sampleRate);
        double k2  = k * k;
        // Every coefficient is divided by this a0 term, so BiquadFilter's difference equation can
        // take a0 as 1.
        double denom1 = 1 + k / Q1 + k2;
        var shelf = new BiquadFilter(channels,
            b0: (Vh + Vb * k / Q1 + k2) / denom1,
            b1: 2 * (k2 - Vh) / denom1,
            b2: (Vh - Vb * k / Q1 + k2) / denom1,
            a1: 2 * (k2 - 1) / denom1,
            a2: (1 - k / Q1 + k2) / denom1);

        // Stage 2: high-pass RLB at ~38.13 Hz
        double f1   = 38.13547087602444;
        double Qrlb = 0.5003270373238773;
        double k3   = Math.Tan(Math.PI * f1 / sampleRate);
        double k4   = k3 * k3;
        double d2   = k4 + k3 / Qrlb + 1;
        var highPass = new BiquadFilter(channels,
            b0: 1 / d2,
            b1: -2 / d2,
            b2: 1 / d2,
            a1: 2 * (k4 - 1) / d2,
            a2: (k4 - k3 / Qrlb + 1) / d2);

        return (shelf, highPass);
    }

    private static void ApplyBiquad(BiquadFilter f, float[] buf, int count)
    {
        f.Process(buf, count);
    }
}

internal sealed class BiquadFilter
{
    private readonly int _channels;
    private readonly double _b0, _b1, _b2, _a1, _a2;
    private readonly double[] _x1, _x2, _y1, _y2;

    public BiquadFilter(int channels, double b0, double b1, double b2, double a1, double a2)
    {
        _channels = channels;
        _b0 = b0; _b1 = b1; _b2 = b2; _a1 = a1; _a2 = a2;
        _x1 = new double[channels]; _x2 = new double[channels];
        _y1 = new double[channels]; _y2 = new double[channels];
    }

    public void Process(float[] buf, int count)
    {
        // Trailing samples that do not make up a whole frame are left unfiltered.
        int frames = count / _channels;
        for (int i = 0; i < frames; i++)
        {
            for (int ch = 0; ch < _channels; ch++)
            {
                int idx = i * _channels + ch;
                double x = buf[idx];
                double y = _b0 * x + _b1 * _x1[ch] + _b2 * _x2[ch] - _a1 * _y1[ch] - _a2 * _y2[ch];
                // History shifts only after the output is computed, so the next sample sees this
                // one as x[n-1] and y[n-1].
                _x2[ch] = _x1[ch]; _x1[ch] = x;
                _y2[ch] = _y1[ch]; _y1[ch] = y;
                buf[idx] = (float)y;
            }
        }
    }
}
