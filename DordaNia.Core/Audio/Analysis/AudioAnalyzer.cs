using NAudio.Wave;

namespace DordaNia.Core.Audio.Analysis;

/// <summary>Results from analyzing an audio file.</summary>
public record AnalysisResult(
    float Lufs, float TruePeakDb, float CueIn, float CueOut, TimeSpan Duration);

/// <summary>
/// Audio analyzer: ITU-R BS.1770 integrated loudness, true peak, cue in/out.
/// Streams through the file in chunks — memory stays bounded regardless of track length.
/// </summary>
public static class AudioAnalyzer
{
    private const double AbsoluteGate = -70.0; // LUFS absolute gate
    private const double RelativeGateOffset = -10.0;
    private const int BlockMs = 400;           // 400 ms loudness blocks
    private const int HopMs = 100;             // 75% overlap
    private const int ChunkMs = 50;            // cue detection resolution

    /// <summary>
    /// Runs the whole analysis on a thread-pool thread. Cancellation stops the read loop early and
    /// throws, so no partial result is returned.
    /// </summary>
    public static async Task<AnalysisResult> AnalyzeAsync(
        string filePath,
        float cueInThresholdDb = -51f,
        float cueOutThresholdDb = -26f,
        float minSilenceSeconds = 0.3f,
        CancellationToken ct = default)
    {
        return await Task.Run(() => Analyze(filePath, cueInThresholdDb,
            cueOutThresholdDb, minSilenceSeconds, ct), ct);
    }

    private static AnalysisResult Analyze(string filePath, float cueInDb,
        float cueOutDb, float minSilSec, CancellationToken ct)
    {
        // Videos: cue detection doesn't apply, keep the analysis flow.
        if (Metadata.MetadataReader.IsVideoFile(filePath))
        {
            var d = GetVideoDuration(filePath);
            // Videos get -99 LUFS, 0 dB peak and the full duration as cue out. Duration is zero
            // when the tag read fails, which makes cue out zero too.
            return new AnalysisResult(-99f, 0f, 0f, (float)d.TotalSeconds, d);
        }

        // Stream the file to handle any size track without loading it into memory.
        using var reader = Providers.AudioFileReaderFactory.CreateReader(filePath);
        // Samples arrive as interleaved floats, so every buffer below is sized in frames times
        // channels.
        ISampleProvider sampleProvider = reader.ToSampleProvider();

        int rate = reader.WaveFormat.SampleRate;
        int channels = reader.WaveFormat.Channels;
        TimeSpan total = reader.TotalTime;
        float durationSec = (float)total.TotalSeconds;

        // K-weighting biquads per channel (ITU-R BS.1770-4)
        var (kShelf, kHp) = BuildKWeightingFilters(rate, channels);

        // Gating block energies + per-chunk RMS for cue detection
        var blockEnergies = new List<double>(capacity: (int)(durationSec * 10) + 8);
        // This is the peak of the unfiltered samples at the file's own sample rate, with no
        // oversampling, so inter-sample peaks are not captured.
        float samplePeak = 0f;

        // Loudness block/hop in samples
        int blockSamples = (rate * BlockMs / 1000) * channels;
        // At 48 kHz stereo a block is 19200 x 2 = 38400 samples and a hop is 4800 x 2 = 9600,
        // giving four blocks per second of audio.
        int hopSamples = (rate * HopMs / 1000) * channels;
        var ring = new float[blockSamples]; // circular K-weighted buffer
        int ringFill = 0;

        // Cue levels are measured on the unfiltered signal. For example, -51 dB becomes about
        // 0.0028 linear and -26 dB about 0.050.
        float cueInLevel = (float)Math.Pow(10.0, cueInDb / 20.0);
        float cueOutLevel = (float)Math.Pow(10.0, cueOutDb / 20.0);

        // At 44.1 kHz a chunk is 2205 frames, or 0.05 s. The Max guards against rates below 20 Hz,
        // where the integer maths would yield zero.
        int chunkFrames = Math.Max(1, rate * ChunkMs / 1000);
        float chunkSec = (float)chunkFrames / rate;
        var levels = new List<float>((int)(durationSec / (ChunkMs / 1000.0)) + 8);

        var raw = new float[chunkFrames * channels];
        var filtered = new float[chunkFrames * channels];
        int n;
        while ((n = sampleProvider.Read(raw, 0, raw.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Cue-point level
            float sumSq = 0f;
            // The final read may be short, so only the first n samples count. n is always above
            // zero inside the loop, so the division cannot be by zero.
            for (int i = 0; i < n; i++) sumSq += raw[i] * raw[i];
            levels.Add((float)Math.Sqrt(sumSq / n));

            // Copy, then K-filter for loudness
            Array.Copy(raw, filtered, n);
            kShelf.Process(filtered, n);
            kHp.Process(filtered, n);

            for (int i = 0; i < n; i++)
            {
                float a = MathF.Abs(raw[i]);
                if (a > samplePeak) samplePeak = a;

                // The ring fills linearly until it reaches full size. After that each hop's worth
                // of new samples completes another block.
                if (ringFill < ring.Length)
                    ring[ringFill++] = filtered[i];
                if (ringFill == ring.Length)
                {
                    double e = BlockEnergy(ring, channels);
                    // All-zero blocks are dropped here. They would fall under the absolute gate
                    // anyway.
                    if (e > 0) blockEnergies.Add(e);
                    // Slide by hop
                    Array.Copy(ring, hopSamples, ring, 0, ring.Length - hopSamples);
                    ringFill = ring.Length - hopSamples;
                }
            }
        }

        // NaN means the track was shorter than one 400 ms block. -144 means no block passed the
        // gates.
        double lufs = blockEnergies.Count > 0 ? GatedLoudness(blockEnergies) : double.NaN;
        // A silent track reports -144 dB, because the log of zero is undefined.
        float peakDb = samplePeak > 0 ? 20f * MathF.Log10(samplePeak) : -144f;

        // --- Cue point detection ---
        int minSilenceChunks = Math.Max(1, (int)Math.Ceiling(minSilSec / (ChunkMs / 1000f)));

        float cueIn = 0f;
        for (int i = 0; i < levels.Count; i++)
        {
            if (levels[i] < cueInLevel) continue;
            bool isRealCue = true;
            // The run includes chunk i itself, so the check needs i+1 through i+minSilenceChunks-1
            // to stay loud. A run cut short by the end of the list still counts as real.
            for (int j = i + 1; j < i + minSilenceChunks && j < levels.Count; j++)
                if (levels[j] < cueInLevel) { isRealCue = false; break; }
            if (isRealCue) { cueIn = i * chunkSec; break; }
        }

        float cueOut = durationSec;
        for (int i = levels.Count - 1; i >= 0; i--)
        {
            if (levels[i] < cueOutLevel) continue;
            bool isRealCue = true;
            for (int j = i - 1; j > i - minSilenceChunks && j >= 0; j--)
                if (levels[j] < cueOutLevel) { isRealCue = false; break; }
            // Cue out is placed at the end of the loud chunk, not its start, and is clamped
            // because a short final chunk can overshoot the duration.
            if (isRealCue) { cueOut = Math.Min((i + 1) * chunkSec, durationSec); break; }
        }

        // Nothing crossed the threshold → whole file plays.
        if (cueIn >= cueOut) { cueIn = 0f; cueOut = durationSec; }

        return new AnalysisResult((float)lufs, peakDb, cueIn, cueOut, total);
    }

    // --- BS.1770 internals ---

    /// <summary>
    /// Mean square summed across channels for one loudness block.
    /// </summary>
    private static double BlockEnergy(float[] samples, int channels)
    {
        // samples.Length is always a whole multiple of channels, because the ring is sized in
        // frames times channels.
        int frames = samples.Length / channels;
        double total = 0;
        for (int c = 0; c < channels; c++)
        {
            double sum = 0;
            for (int i = 0; i < frames; i++)
            {
                double v = samples[i * channels + c];
                sum += v * v;
            }
            total += sum / frames;
        }
        // Every channel is weighted 1.0. There are no surround channel weights.
        return total;
    }

    /// <summary>ITU-R BS.1770-4 two-stage gating on block energies.</summary>
    private static double GatedLoudness(List<double> blocks)
    {
        // Absolute gate in energy terms: a block's loudness is -0.691 + 10·log10(energy).
        double absThresh = Math.Pow(10, (AbsoluteGate + 0.691) / 10.0);
        var above = blocks.Where(b => b > absThresh).ToList();
        if (above.Count == 0) return -144;

        // The relative gate is set at the mean energy of the blocks that passed the absolute gate,
        // times 0.1, which is 10 dB lower.
        double relThresh = above.Average() * Math.Pow(10, RelativeGateOffset / 10.0);
        var gated = above.Where(b => b > relThresh).ToList();
        if (gated.Count == 0) return -144;

        // The -0.691 dB offset brings the K-weighted mean square onto the LUFS scale.
        return -0.691 + 10.0 * Math.Log10(gated.Average());
    }

    private static TimeSpan GetVideoDuration(string filePath)
    {
        try
        {
            // Any failure to read tags, including an unsupported or corrupt file, gives a zero
            // duration rather than throwing.
            using var tag = TagLib.File.Create(filePath);
            return tag.Properties.Duration;
        }
        catch { return TimeSpan.Zero; }
    }

    /// <summary>
    /// K-weighting filters: stage 1 high-shelf (head model), stage 2 high-pass.
    /// Coefficients from BS.1770 reference design, bilinear transform.
    /// </summary>
    private static (BiquadState shelf, BiquadState hp) BuildKWeightingFilters(int sampleRate, int channels)
    {
        // Stage 1: high shelf — gain +4 dB, f0 = 1681.9744 Hz, Q = 1/sqrt(2)
        double gainDb = 4.0;
        double f0 = 1681.974450955533;
        double Q = 0.7071067811865476;
        // Recomputing K from the actual rate keeps the curve the same at any rate. f0 must stay
        // below half the sample rate, or tan goes past its pole.
        double K = Math.Tan(Math.PI * f0 / sampleRate);
        double Vh = Math.Pow(10.0, gainDb / 20.0);
        // The fixed 0.4845 exponent sets the shelf's mid-band gain relative to Vh.
        double Vb = Math.Pow(Vh, 0.4845);
        double a0 = 1.0 + K / Q + K * K;
        var shelf = new BiquadState(channels,
            b0: (Vh + Vb * K / Q + K * K) / a0,
            b1: 2.0 * (K * K - Vh) / a0,
            b2: (Vh - Vb * K / Q + K * K) / a0,
            a1: 2.0 * (K * K - 1.0) / a0,
            a2: (1.0 - K / Q + K * K) / a0);

        // Stage 2: high-pass Butterworth, f0 = 38.1355 Hz
        f0 = 38.13547087602444;
        // A Q of about 0.5 gives the near-critically-damped response used by the reference
        // high-pass.
        Q = 0.5003270373238773;
        K = Math.Tan(Math.PI * f0 / sampleRate);
        a0 = K * K + K / Q + 1.0;
        var hp = new BiquadState(channels,
            b0: 1.0 / a0,
            b1: -2.0 / a0,
            b2: 1.0 / a0,
            a1: 2.0 * (K * K - 1.0) / a0,
            a2: (K * K - K / Q + 1.0) / a0);

        return (shelf, hp);
    }
}

/// <summary>Direct-form-I biquad with per-channel state, interleaved frames.</summary>
internal sealed class BiquadState
{
    private readonly int _ch;
    private readonly double _b0, _b1, _b2, _a1, _a2;
    private readonly double[] _x1, _x2, _y1, _y2;

    public BiquadState(int channels, double b0, double b1, double b2, double a1, double a2)
    {
        _ch = channels; _b0 = b0; _b1 = b1; _b2 = b2; _a1 = a1; _a2 = a2;
        _x1 = new double[channels]; _x2 = new double[channels];
        _y1 = new double[channels]; _y2 = new double[channels];
    }

    public void Process(float[] buf, int count)
    {
        // A count that is not a multiple of the channel count leaves its trailing partial frame
        // unfiltered.
        int frames = count / _ch;
        for (int i = 0; i < frames; i++)
        {
            for (int c = 0; c < _ch; c++)
            {
                int idx = i * _ch + c;
                double x = buf[idx];
                // a1 and a2 are subtracted here, so they are stored with the sign convention of a
                // normalised denominator.
                double y = _b0 * x + _b1 * _x1[c] + _b2 * _x2[c] - _a1 * _y1[c] - _a2 * _y2[c];
                _x2[c] = _x1[c]; _x1[c] = x;
                _y2[c] = _y1[c]; _y1[c] = y;
                buf[idx] = (float)y;
            }
        }
    }
}
