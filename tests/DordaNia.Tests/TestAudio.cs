using NAudio.Wave;

namespace DordaNia.Tests;

/// <summary>Writes short WAV files for the tests: a sine tone between optional silences.</summary>
public static class TestAudio
{
    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dordania-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>16-bit stereo 44.1 kHz: leadSilence s of silence, toneSeconds s of a 1 kHz sine at peakDb dBFS, tailSilence s of silence.</summary>
    public static string WriteTone(string path, double toneSeconds, double peakDb = -6,
        double leadSilence = 0, double tailSilence = 0, int sampleRate = 44100)
    {
        var format = new WaveFormat(sampleRate, 16, 2);
        using var writer = new WaveFileWriter(path, format);
        double amp = Math.Pow(10, peakDb / 20);
        int lead = (int)(leadSilence * sampleRate), tone = (int)(toneSeconds * sampleRate), tail = (int)(tailSilence * sampleRate);
        for (int i = 0; i < lead + tone + tail; i++)
        {
            float s = i >= lead && i < lead + tone ? (float)(amp * Math.Sin(2 * Math.PI * 1000 * (i - lead) / sampleRate)) : 0f;
            writer.WriteSample(s);
            writer.WriteSample(s);
        }
        return path;
    }
}
