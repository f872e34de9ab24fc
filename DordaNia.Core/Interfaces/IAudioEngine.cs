using DordaNia.Core.Models;

namespace DordaNia.Core.Interfaces;

/// <summary>Evento emitido al terminar de reproducirse un track.</summary>
/// <param name="item">Elemento del playout cuya reproducción terminó.</param>
public class TrackEndedEventArgs(PlayoutItem item) : EventArgs
{
    /// <summary>Elemento del playout cuya reproducción terminó.</summary>
    public PlayoutItem Item { get; } = item;
}

/// <summary>Evento emitido periódicamente con los niveles de audio del mixer.</summary>
/// <param name="leftDb">Nivel del canal izquierdo, en dBFS.</param>
/// <param name="rightDb">Nivel del canal derecho, en dBFS.</param>
public class LevelMeterEventArgs(float leftDb, float rightDb) : EventArgs
{
    /// <summary>Nivel del canal izquierdo, en dBFS.</summary>
    public float LeftDb { get; } = leftDb;

    /// <summary>Nivel del canal derecho, en dBFS.</summary>
    public float RightDb { get; } = rightDb;
}

/// <summary>Un reproductor de un solo elemento del playout con su cadena de audio.</summary>
public interface IAudioEngine : IDisposable
{
    event EventHandler<TrackEndedEventArgs>? TrackEnded;
    event EventHandler<LevelMeterEventArgs>? LevelChanged;

    int DeviceNumber { get; set; }
    bool IsPlaying { get; }
    float TargetLufs { get; set; }
    TimeSpan Position { get; }
    TimeSpan Duration { get; }
    float CueOutSeconds { get; }
    float Volume { get; set; }
    float Duck { get; set; }

    void SetVstActive(bool active);
    Task LoadAsync(PlayoutItem item);
    void Play();
    void Pause();
    void Stop();
    void Seek(TimeSpan position);
}
