using System.Windows.Input;
using System.Windows.Threading;
using DordaNia.Core.Audio.Providers;
using NAudio.Wave;

namespace DordaNia.UI.ViewModels;

/// <summary>
/// Reproductor de preescucha de los gestores: carga el archivo seleccionado, play/stop y una
/// posición enlazable al deslizador. Mientras se arrastra el deslizador la posición no se
/// refresca desde el audio; al soltarlo se salta a la posición elegida.
/// </summary>
public sealed class CuePlayer : BaseViewModel, IDisposable
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private WaveOutEvent? _out;
    private WaveStream? _reader;
    private bool _dragging;
    private double _position;
    private double _duration;
    private string _fileName = "";

    public CuePlayer()
    {
        PlayCommand = new RelayCommand(Play, () => _reader != null);
        StopCommand = new RelayCommand(Stop, () => IsPlaying);
        _timer.Tick += (_, _) =>
        {
            if (!_dragging && _reader != null) SetProperty(ref _position, _reader.CurrentTime.TotalSeconds, nameof(Position));
            OnPropertyChanged(nameof(IsPlaying));
        };
    }

    public ICommand PlayCommand { get; }
    public ICommand StopCommand { get; }

    public string FileName { get => _fileName; private set => SetProperty(ref _fileName, value); }
    public double Duration { get => _duration; private set => SetProperty(ref _duration, value); }
    public bool IsPlaying => _out?.PlaybackState == PlaybackState.Playing;

    /// <summary>Segundos; fuera de un arrastre, escribirla salta a esa posición.</summary>
    public double Position
    {
        get => _position;
        set
        {
            if (!SetProperty(ref _position, value)) return;
            if (!_dragging && _reader != null) _reader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(value, 0, Duration));
        }
    }

    /// <summary>Un archivo que no se puede leer deja el reproductor vacío.</summary>
    public void Load(string? filePath)
    {
        Release();
        FileName = filePath is null ? "" : System.IO.Path.GetFileName(filePath);
        try
        {
            if (filePath != null) _reader = AudioFileReaderFactory.CreateReader(filePath);
        }
        catch (Exception) { _reader = null; }
        Duration = _reader?.TotalTime.TotalSeconds ?? 0;
        Position = 0;
    }

    public void SetDragging(bool dragging)
    {
        _dragging = dragging;
        if (!dragging && _reader != null) _reader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(_position, 0, Duration));
    }

    private void Play()
    {
        if (_reader == null) return;
        if (_out == null)
        {
            _out = new WaveOutEvent();
            _out.Init(_reader);
            _out.PlaybackStopped += (s, _) => { if (s == _out && !IsPlaying) Stop(); }; // fin del archivo
        }
        _out.Play();
        _timer.Start();
    }

    /// <summary>■ y el fin del archivo vuelven al principio.</summary>
    private void Stop()
    {
        _out?.Stop();
        _timer.Stop();
        if (_reader != null) _reader.Position = 0;
        SetProperty(ref _position, 0, nameof(Position));
        OnPropertyChanged(nameof(IsPlaying));
    }

    private void Release()
    {
        Stop();
        _out?.Dispose();
        _out = null;
        _reader?.Dispose();
        _reader = null;
    }

    public void Dispose() => Release();
}
