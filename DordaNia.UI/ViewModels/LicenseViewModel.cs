using System.Windows.Input;
using Microsoft.Win32;
using DordaNia.Core.Licensing;
using DordaNia.UI.Services;

namespace DordaNia.UI.ViewModels;

/// <summary>Estado de la licencia de esta computadora: importar un .lic o pedir la prueba gratuita.</summary>
public sealed class LicenseViewModel : BaseViewModel
{
    private string _statusMessage = "";
    private bool _isValid;
    private bool _isBusy;
    private string _station = "";
    private string _email = "";
    private string _phone = "";

    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    /// <summary>Whether the installed licence (license.lic in AppData) is valid; Continue follows it.</summary>
    public bool IsValid { get => _isValid; private set => SetProperty(ref _isValid, value); }
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }

    public string Station { get => _station; set => SetProperty(ref _station, value); }
    public string Email   { get => _email;   set => SetProperty(ref _email, value); }
    public string Phone   { get => _phone;   set => SetProperty(ref _phone, value); }

    public ICommand ImportCommand { get; }
    public ICommand RequestTrialCommand { get; }

    public LicenseViewModel()
    {
        Show(LicenseService.Validate());
        ImportCommand       = new RelayCommand(Import, () => !IsBusy);
        RequestTrialCommand = new RelayCommand(async () => await RequestTrialAsync(), () => !IsBusy);
    }

    /// <summary>
    /// Shows the message of the file just handled. A refused file leaves the installed licence in
    /// place, so IsValid then comes from the installed one.
    /// </summary>
    private void Show(LicenseResult result)
    {
        StatusMessage = result.StatusMessage;
        IsValid = result.IsValid || LicenseService.Validate().IsValid;
    }

    private void Import()
    {
        var dlg = new OpenFileDialog { Title = "Importar licencia", Filter = "Licencia (*.lic)|*.lic" };
        if (dlg.ShowDialog() != true) return;
        try { Show(LicenseService.Import(dlg.FileName)); }
        catch (Exception ex) { StatusMessage = "No se pudo copiar la licencia: " + ex.Message; }
    }

    private async Task RequestTrialAsync()
    {
        if (string.IsNullOrWhiteSpace(Station) || string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Phone))
        {
            StatusMessage = "Completa el nombre de la estación, el correo y el teléfono.";
            return;
        }
        IsBusy = true;
        StatusMessage = "Solicitando la prueba gratuita…";
        try
        {
            Show(await TrialService.RequestAsync(Station.Trim(), Email.Trim(), Phone.Trim(),
                UpdateService.CurrentVersion.ToString()));
        }
        // Other failures (writing or importing the received licence) would otherwise end the program.
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; CommandManager.InvalidateRequerySuggested(); }
    }
}
