/*
 * Holds editable copies of a track's cue in, cue out, fade out, echo tail, intro end and sweeper
 * mode, loaded from the Track in the constructor. Setters clamp the time points to ActualDuration
 * and notify the dependent display and percent properties. SaveAsync writes the copies back onto
 * the same Track and persists it through TrackRepository. It then raises three static events, so
 * subscribers hear saves from any editor instance without holding a reference to it.
 */
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;
using System.Windows.Input;

namespace DordaNia.UI.ViewModels;

public sealed class WaveformEditorViewModel : BaseViewModel, IWaveformEditorVm
{
    private readonly TrackRepository _repo = new();
    private string _statusMessage = "";
    private float _cueIn;
    private float _cueOut;
    private float _fadeOut;
    private bool _echoTail;
    private float _introEnd;
    private IntroSweeperMode _sweeperMode;
    private bool _isSaving;

    public Track Track { get; }

    public string Title { get; }
    public string Artist { get; }
    public double Duration { get; }
    public string FilePath => Track.FilePath;

    public bool ShowEchoTail => true;

    // También se edita el fin de la intro, así que el overlay
    // amarillo de intro sirve de guía visual.
    public bool SupportsIntro => true;

    public float ActualDuration
    {
        // Falls back to the track's Duration until a positive length is assigned. Clamping uses
        // this value, while the percentages use Duration.
        get => _actualDuration > 0 ? _actualDuration : (float)Duration;
        set => _actualDuration = value;
    }
    private float _actualDuration;

    public float CueIn
    {
        get => _cueIn;
        // On a 180 s track, -3 becomes 0 and 500 becomes 180. The display and percent properties
        // are raised too, because they are computed from the field.
        set { _cueIn = Math.Clamp(value, 0f, ActualDuration); OnPropertyChanged(); OnPropertyChanged(nameof(CueInDisplay)); OnPropertyChanged(nameof(CueInPercent)); }
    }
    public float CueOut
    {
        get => _cueOut;
        set { _cueOut = Math.Clamp(value, 0f, ActualDuration); OnPropertyChanged(); OnPropertyChanged(nameof(CueOutDisplay)); OnPropertyChanged(nameof(CueOutPercent)); }
    }
    public float FadeOut
    {
        get => _fadeOut;
        // Only a lower bound of zero applies here; fade out is not limited by the track length.
        set { _fadeOut = Math.Max(0f, value); OnPropertyChanged(); }
    }
    public bool EchoTailMode
    {
        get => _echoTail;
        set { _echoTail = value; OnPropertyChanged(); }
    }

    /// <summary>Fin de la intro del tema (editor: intro de canción común).</summary>
    public float IntroEnd
    {
        get => _introEnd;
        set { _introEnd = Math.Clamp(value, 0f, ActualDuration); OnPropertyChanged(); }
    }

    public IntroSweeperMode SweeperMode
    {
        get => _sweeperMode;
        set { _sweeperMode = value; OnPropertyChanged(); }
    }

    public double CueInPercent => Duration > 0 ? CueIn / Duration * 100 : 0;
    /// <summary>
    /// A CueOut of 0 means none is set, so the percent is 0 and the display shows "00:00.0" instead
    /// of a formatted time.
    /// </summary>
    public double CueOutPercent => Duration > 0 && CueOut > 0 ? CueOut / Duration * 100 : 0;
    public string CueInDisplay  => Fmt(CueIn);
    public string CueOutDisplay => CueOut > 0 ? Fmt(CueOut) : "00:00.0";

    public static event Action<int, float, float, float>? TrackCuePointsSaved;
    public static event Action<int, float, IntroSweeperMode>? TrackIntroSaved;
    public static event Action<int, bool>? TrackEchoTailSaved;

    public bool IsSaving { get => _isSaving; private set => SetProperty(ref _isSaving, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public ICommand SaveCommand { get; }
    public ICommand ClearCueInCommand { get; }
    public ICommand ClearCueOutCommand { get; }

    public WaveformEditorViewModel(Track track)
    {
        Track = track;
        Title  = track.Title.Length > 0 ? track.Title : System.IO.Path.GetFileNameWithoutExtension(track.FilePath);
        Artist = track.Artist;
        Duration = track.Duration.TotalSeconds;
        // The fields are assigned directly, so values taken from the track are neither clamped nor
        // announced.
        _cueIn    = track.CueIn;
        _cueOut   = track.CueOut;
        _fadeOut  = track.FadeOut;
        _echoTail = track.EchoTail;
        _introEnd = track.IntroEnd;
        _sweeperMode = track.SweeperMode;

        SaveCommand      = new RelayCommand(async () => await SaveAsync());
        ClearCueInCommand  = new RelayCommand(() => CueIn = 0);
        // Clearing the cue out also resets FadeOut to 2.
        ClearCueOutCommand = new RelayCommand(() => { CueOut = 0; FadeOut = 2f; });
    }

    public async Task SaveAsync()
    {
        IsSaving = true;
        try
        {
            Track.CueIn     = _cueIn;
            Track.CueOut    = _cueOut;
            Track.FadeOut   = _fadeOut;
            Track.EchoTail  = _echoTail;
            Track.IntroEnd  = _introEnd;
            Track.SweeperMode = _sweeperMode;
            // The Track instance is changed before the write. The events below are raised only
            // after UpdateAsync completes, so a failed save shows the error message and notifies
            // nobody.
            await _repo.UpdateAsync(Track);

            // Notificar a las playlists y Now Playing que refresquen el estado visible —
            // así el cambio se ve en la grilla sin reiniciar, y "Play seleccionadas"
            // arranca en el CueIn correcto.
            TrackCuePointsSaved?.Invoke(Track.Id, _cueIn, _cueOut, _fadeOut);
            TrackIntroSaved?.Invoke(Track.Id, _introEnd, _sweeperMode);
            TrackEchoTailSaved?.Invoke(Track.Id, _echoTail);

            StatusMessage = "Guardado correctamente";
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        finally { IsSaving = false; }
    }

    /// <summary>
    /// Formats minutes, seconds and tenths: 75.36 s gives 1 whole minute, 15 seconds and 360 ms,
    /// shown as "01:15.3".
    /// </summary>
    private static string Fmt(float s) { var t = TimeSpan.FromSeconds(s); return $"{(int)t.TotalMinutes:D2}:{t.Seconds:D2}.{t.Milliseconds / 100}"; }
}
