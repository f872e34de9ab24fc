using NAudio.Wave;

namespace DordaNia.Core.Audio.DSP;

/// <summary>
/// Wraps any ISampleProvider and passes stereo audio through the active VST2 plugin.
/// Pass-through (no-op) when no plugin is loaded or when VST is disabled.
/// </summary>
public sealed class VstSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    public WaveFormat WaveFormat => _source.WaveFormat;

    // Deinterleave scratch, grown on demand
    private float[] _left  = Array.Empty<float>();
    private float[] _right = Array.Empty<float>();

    /// <summary>Enables or bypasses VST processing.</summary>
    public volatile bool IsVstActive = true;

    public VstSampleProvider(ISampleProvider source)
    {
        _source = source;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        if (read == 0)
            return read;

        if (!IsVstActive)
            return read;

        // The plugin is read once into a local, so a swap in the middle of a Read can't change
        // which instance processes this block.
        var plugin = VstPluginHost.Current;
        if (plugin is null || !plugin.IsLoaded)
            return read;

        // Input is assumed to be interleaved stereo. With other channel counts the data would be
        // split wrongly.
        int frames = read / 2;

        // Buffers only grow, so steady-state reads allocate nothing.
        if (_left.Length < frames)
        {
            _left  = new float[frames];
            _right = new float[frames];
        }

        for (int i = 0; i < frames; i++)
        {
            _left[i]  = buffer[offset + i * 2];
            _right[i] = buffer[offset + i * 2 + 1];
        }

        // If the plugin throws, the block is returned as it was, though in-place output may
        // already be partly written.
        try { plugin.Process(_left, _right, frames); }
        catch { return read; }

        for (int i = 0; i < frames; i++)
        {
            buffer[offset + i * 2]     = _left[i];
            buffer[offset + i * 2 + 1] = _right[i];
        }

        return read;
    }
}
