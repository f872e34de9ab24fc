using DordaNia.Core.Models;

namespace DordaNia.UI.ViewModels.Cartwall;

/// <summary>Un botón del cartwall: el archivo de su ranura y si está sonando en la mezcla.</summary>
public sealed class CartwallButtonViewModel : BaseViewModel
{
    private bool _isPlaying;

    public CartwallButtonViewModel(CartwallSlot slot) => Slot = slot;

    public CartwallSlot Slot { get; }
    public string FilePath => Slot.FilePath;
    public string Label => Slot.Label.Length > 0 ? Slot.Label : System.IO.Path.GetFileNameWithoutExtension(Slot.FilePath);

    public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }
}
