/*
 * Defines the playout engine contract: a mutable queue of PlayoutItem entries, transport controls
 * for starting, stopping, pausing, restarting, skipping and seeking, and events for the current
 * item, finished items, levels and diagnostic text. Queue edits are index-based, so each index
 * refers to a position in Queue as it currently stands.
 */
using DordaNia.Core.Models;

namespace DordaNia.Core.Interfaces;

/// <summary>El motor de emisión: la cola de playout y los dos reproductores que la mezclan.</summary>
public interface IPlayoutEngine
{
    event EventHandler<PlayoutItem>? NowPlayingChanged;
    event EventHandler<PlayoutItem>? ItemCompleted;
    event EventHandler<LevelMeterEventArgs>? LevelChanged;
    event Action<string>? Diagnostic;

    PlayoutItem? NowPlaying { get; }
    IReadOnlyList<PlayoutItem> Queue { get; }
    bool IsRunning { get; }
    bool IsPaused { get; }
    bool Loop { get; set; }
    bool StopAfterCurrent { get; set; }
    float TargetLufs { get; set; }
    /// <summary>
    /// Write-only, so the current device cannot be read back through this interface.
    /// </summary>
    int DeviceNumber { set; }

    void Enqueue(PlayoutItem item);
    void EnqueueRange(IEnumerable<PlayoutItem> items);
    void InsertAt(int index, PlayoutItem item);
    void RemoveAt(int index);
    IReadOnlyList<Guid> RemoveByTrackId(int trackId);
    void MoveItem(int fromIndex, int toIndex);

    void Start();
    void Stop();
    Task StopWithFadeAsync();
    void Pause();
    void Restart();
    void SkipCurrent();
    void Seek(TimeSpan position);
}
