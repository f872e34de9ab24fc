using NAudio.Wave;

namespace DordaNia.Core.Audio.Analysis;

/// <summary>
/// Analyzes an audio file to automatically generate Cue In and Cue Out markers.
///
/// Algorithm:
///   - Reads the file in segments (50ms each) to calculate RMS levels.
///   - Cue In: first segment above threshold that has a sustained run of
///     min_silence_seconds above it (ignores brief ticks/clicks).
///   - Cue Out: last segment above threshold that is preceded by a sustained
///     run of min_silence_seconds above it (ignores isolated noise in the tail).
///
/// Segment size: 50ms. If min_silence_seconds = 0.3, need 6 consecutive
/// segments above threshold at the crossing, to be a "real" cue.
///
/// Returns CueIn, CueOut, Duration in seconds.
/// </summary>
public static class CuePointDetector
{
    /// <summary>
    /// Unlike AudioAnalyzer, cancellation here throws OperationCanceledException.
    /// </summary>
    public static async Task<(float CueIn, float CueOut, TimeSpan Duration)>
        DetectAsync(string filePath, float cueInThresholdDb = -51, float cueOutThresholdDb = -26, float minSilenceSeconds = 0.3f, CancellationToken ct = default)
    {
        return await Task.Run(() => Detect(filePath, cueInThresholdDb,
            cueOutThresholdDb, minSilenceSeconds, ct), ct);
    }

    private static (float, float, TimeSpan) Detect(string filePath, float cueInDb,
        float cueOutDb, float minSilSec, CancellationToken ct)
    {
        using var reader = new AudioFileReader(filePath);

        // Thresholds in linear amplitude: dB → linear = 10^(dB/20)
        float lInThreshold  = (float)Math.Pow(10, cueInDb / 20d);
        float lOutThreshold = (float)Math.Pow(10, cueOutDb / 20d);

        int sampleRate = reader.WaveFormat.SampleRate;
        int channels   = reader.WaveFormat.Channels;

        // 50ms segments: 0.05 * fs
        int   segmentSamples     = Math.Max(1, (int)(sampleRate * 0.05f));
        // Uses the same chunk and run rules as AudioAnalyzer so that both produce the same cue
        // points for the same input.
        int   minSilenceSegments = Math.Max(1, (int)Math.Ceiling(minSilSec / 0.05f));
        float segmentSec         = (float)segmentSamples / sampleRate;

        var buf   = new float[segmentSamples * channels];
        // The initial capacity of 5000 covers about 250 s of audio, and the list grows beyond that
        // as needed.
        var levels = new List<float>(capacity: 5000);

        int read;
        while ((read = reader.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();

            // Root-mean-square level of the segment
            float sumSquares = 0;
            for (int i = 0; i < read; i++)
                sumSquares += buf[i] * buf[i];
            // read is always above zero inside the loop.
            float rms = (float)Math.Sqrt(sumSquares / read);
            levels.Add(rms);
        }

        TimeSpan duration = reader.TotalTime;
        float dur = (float)duration.TotalSeconds;

        // An empty file plays in full, from 0 to the reported duration.
        if (levels.Count == 0)
            return (0f, dur, duration);

        // ── Cue In ─────────────────────────────────────────────
        // Find the first segment whose RMS >= threshold and which has
        // at least minSilenceSegments consecutive segments above it.
        float cueIn = 0f;
        for (int i = 0; i < levels.Count; i++)
        {
            if (levels[i] < lInThreshold) continue;

            bool isRealCue = true;
            for (int j = i + 1; j < i + minSilenceSegments && j < levels.Count; j++)
            {
                if (levels[j] < lInThreshold) { isRealCue = false; break; }
            }

            if (isRealCue)
            {
                cueIn = i * segmentSec;
                break;
            }
        }

        // ── Cue Out ────────────────────────────────────────────
        // Find the last segment whose RMS >= threshold and which is
        // preceded by at least minSilenceSegments consecutive segments above it.
        float cueOut = dur;
        for (int i = levels.Count - 1; i >= 0; i--)
        {
            if (levels[i] < lOutThreshold) continue;

            bool isRealCue = true;
            for (int j = i - 1; j > i - minSilenceSegments && j >= 0; j--)
            {
                if (levels[j] < lOutThreshold) { isRealCue = false; break; }
            }

            if (isRealCue)
            {
                // Cue out is the end of the last qualifying segment, clamped to the duration
                // because the final segment can be short.
                cueOut = Math.Min((i + 1) * segmentSec, dur);
                break;
            }
        }

        // If nothing crossed the threshold, play the whole file.
        if (cueIn >= cueOut) { cueIn = 0f; cueOut = dur; }

        return (cueIn, cueOut, duration);
    }
}
