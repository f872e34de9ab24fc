/*
 * Adapts an Advertisement to the shared waveform editor interface. Cue-out is the only editable
 * value; the other editor members are fixed constants whose setters discard input. SaveAsync
 * writes the cue-out into the entity, stores it through the repository and reports the outcome in
 * StatusMessage.
 */
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;
using System.Windows.Input;

namespace DordaNia.UI.ViewModels;

/// <summary>
/// Editor de forma de onda de un anuncio: solo el cue-out se guarda (el anuncio empieza en 0 y su
/// fundido es fijo); sin eco de cola ni intro.
/// </summary>
public sealed class AdvertisementWaveformEditorViewModel : BaseViewModel, IWaveformEditorVm
{
    private readonly AdvertisementRepository _repo = new();
    private readonly Advertisement _ad;
    private float _cueOut;
    private float _actualDuration;
    private string _statusMessage = "";

    public AdvertisementWaveformEditorViewModel(Advertisement ad)
    {
        _ad = ad;
        _cueOut = ad.CueOut;
        SaveCommand = new RelayCommand(async () => await SaveAsync());
    }

    public string Title => _ad.Name;
    public string Artist => _ad.Client;
    public double Duration => _ad.Duration.TotalSeconds;
    public string FilePath => _ad.FilePath;

    public float ActualDuration
    {
        // Until a positive length is assigned, the stored Duration is returned, and assigning 0 or
        // less goes back to it.
        get => _actualDuration > 0 ? _actualDuration : (float)Duration;
        set => _actualDuration = value;
    }

    /// <summary>
    /// The empty setters let bindings write without effect, so the ad always starts at 0.
    /// </summary>
    public float CueIn { get => 0f; set { } }
    public float CueOut
    {
        get => _cueOut;
        // The value is clamped against the current ActualDuration: with 30 s, setting 45 stores 30
        // and setting -2 stores 0.
        set { _cueOut = Math.Clamp(value, 0f, ActualDuration); OnPropertyChanged(); }
    }
    public float FadeOut { get => 1f; set { } }

    public bool EchoTailMode { get => false; set { } }
    public bool ShowEchoTail => false;
    public bool SupportsIntro => false;
    public float IntroEnd { get => 0f; set { } }
    public IntroSweeperMode SweeperMode { get => IntroSweeperMode.Default; set { } }

    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public ICommand SaveCommand { get; }

    public async Task SaveAsync()
    {
        try
        {
            // The entity is changed before the update, so after a failed save it still holds the
            // new cue-out.
            _ad.CueOut = _cueOut;
            await _repo.UpdateAsync(_ad);
            StatusMessage = "Guardado correctamente";
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }
}
