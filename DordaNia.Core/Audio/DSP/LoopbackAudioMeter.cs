/*
 * Reports this process's current output peaks as linear values from 0 to 1, read from the Core
 * Audio session meters on the default render device rather than from any sample stream.
 */
using NAudio.CoreAudioApi;
using System;

namespace DordaNia.Core.Audio.DSP;

public sealed class LoopbackAudioMeter : IDisposable
{
    private MMDevice? _device;
    private MMDeviceEnumerator? _enumerator;
    private readonly uint _pid = (uint)Environment.ProcessId;

    public LoopbackAudioMeter()
    {
        // Any failure here leaves _device null, and GetPeakLevels then returns silence.
        try
        {
            _enumerator = new MMDeviceEnumerator();
            _device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
        }
        catch { }
    }

    public (float Left, float Right) GetPeakLevels()
    {
        if (_device == null) return (0f, 0f);

        try
        {
            var sessions = _device.AudioSessionManager.Sessions;
            float peakL = 0f;
            float peakR = 0f;

            // Every session belonging to this process is checked, and the louder value per channel
            // is kept across them; only the first two meter channels are read.
            for (int i = 0; i < sessions.Count; i++)
            {
                // Each session object is released after its check, whether or not it matched.
                using var session = sessions[i];
                if (session.GetProcessID == _pid)
                {
                    var meterInfo = session.AudioMeterInformation;
                    var peaks = meterInfo.PeakValues;

                    if (peaks.Count >= 2)
                    {
                        if (peaks[0] > peakL) peakL = peaks[0];
                        if (peaks[1] > peakR) peakR = peaks[1];
                    }
                    else if (peaks.Count == 1)
                    {
                        if (peaks[0] > peakL) peakL = peaks[0];
                        if (peaks[0] > peakR) peakR = peaks[0];
                    }
                }
            }

            return (peakL, peakR);
        }
        catch
        {
            // An error anywhere in enumeration or metering reads as silence.
            return (0f, 0f);
        }
    }

    public void Dispose()
    {
        _device?.Dispose();
        _enumerator?.Dispose();
        // With both fields cleared, later GetPeakLevels calls return zeros.
        _device     = null;
        _enumerator = null;
    }
}
