/*
 * Polls for updates on a DispatcherTimer, first 30 seconds after construction and then every six
 * hours, and fills the banner when CheckAsync finds a newer version. UpdateNowAsync works from the
 * UpdateInfo stored by the last successful check. It asks for confirmation while the supplied
 * on-air callback returns true, then downloads with progress, launches the installer and closes
 * the main window. The _busy flag spans the whole download and install, blocking new checks, a
 * second install and dismissal of the banner until failure or cancellation clears it.
 */
using System.Windows.Input;
using System.Windows.Threading;
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;
using DordaNia.UI.Services;
using DordaNia.UI.Views.Dialogs;

namespace DordaNia.UI.ViewModels;

/// <summary>
/// Banner discreto que avisa actualizaciones disponibles. Si hay emisión
/// en curso pide confirmación antes de instalar; tras lanzar el instalador
/// se cierra la ventana principal.
/// </summary>
public sealed class UpdateNotifierViewModel : BaseViewModel
{
    public bool IsVisible
    {
        get => _isVisible;
        private set => SetProperty(ref _isVisible, value);
    }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string Notes
    {
        get => _notes;
        private set => SetProperty(ref _notes, value);
    }

    /// <summary>
    /// The Notes setter raises no change for this, so CheckAsync raises it by hand after setting
    /// Notes.
    /// </summary>
    public bool HasNotes => _notes.Length > 0;

    public string Status
    {
        get => _status;
        private set
        {
            SetProperty(ref _status, value);
            OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => _status.Length > 0;

    public bool IsDownloading
    {
        get => _isDownloading;
        private set
        {
            SetProperty(ref _isDownloading, value);
            // ShowButtons is derived from the same field, so it must be announced here, or the
            // buttons stay visible during the download.
            OnPropertyChanged(nameof(ShowButtons));
        }
    }

    public bool ShowButtons => !_isDownloading;

    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    /// <summary>Versión instalada — aparece en el banner y en "Acerca de".</summary>
    public string CurrentVersionText => UpdateService.CurrentVersion.ToString(3);

    /// <summary>"Versión X · instalada" (Acerca de).</summary>
    public string InstalledText => string.Format(L("str_upd_installed"), CurrentVersionText);

    public ICommand UpdateNowCommand { get; }
    public ICommand LaterCommand { get; }

    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly DispatcherTimer _timer = new();
    private readonly Func<bool> _isOnAir;

    private UpdateInfo? _info;
    private bool _busy;
    private bool _isVisible;
    private bool _isDownloading;
    private double _progress;
    private string _title = "";
    private string _notes = "";
    private string _status = "";

    public UpdateNotifierViewModel(Func<bool> isOnAir)
    {
        _isOnAir = isOnAir;
        UpdateNowCommand = new RelayCommand(async () => await UpdateNowAsync());
        // While an install is in progress, the banner cannot be dismissed.
        LaterCommand = new RelayCommand(() => { if (!_busy) IsVisible = false; });

        _timer.Interval = FirstCheck;
        // The interval switches to six hours before the check runs, so only the first tick uses
        // the 30 second delay. The handler runs on the dispatcher thread, which keeps all property
        // changes on the UI thread.
        _timer.Tick += async (_, _) =>
        {
            _timer.Interval = Interval;
            await CheckAsync(manual: false);
        };
        _timer.Start();
    }

    /// <summary>
    /// Consulta si hay una versión nueva. manual=true oculta el banner cuando
    /// ya estás actualizado. Devuelve el texto de estado para la vista de
    /// ajustes; si hay update devuelve su título y el banner lo anuncia.
    /// </summary>
    public async Task<string?> CheckAsync(bool manual)
    {
        // No check runs during a download. The current progress text is returned instead, so the
        // banner is left untouched.
        if (_busy) return Status;
        try
        {
            var info = await UpdateService.CheckAsync();
            if (info == null)
            {
                // An automatic check that finds nothing leaves an already shown banner in place;
                // only a manual check hides it.
                if (manual) IsVisible = false;
                return string.Format(L("str_upd_uptodate"), CurrentVersionText);
            }

            _info = info;
            Title = string.Format(L("str_upd_title"), info.Version.ToString(3));
            Notes = string.Join("\n", info.Notes.Select(n => "• " + n));
            OnPropertyChanged(nameof(HasNotes));
            Status = "";
            IsVisible = true;
            return Title;
        }
        catch
        {
            // A failed check returns the error text without changing the banner or the stored
            // update.
            return L("str_upd_check_failed");
        }
    }

    private async Task UpdateNowAsync()
    {
        if (_busy || _info == null) return;

        // Si justo ahora está sonando algo no cortamos la emisión a traición.
        if (_isOnAir())
        {
            var confirm = new ConfirmCloseDialog(L("str_upd_onair_title"), L("str_upd_onair_sub"), isWarning: true, confirmText: L("str_upd_onair_confirm"))
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            confirm.ShowDialog();
            if (!confirm.Confirmed) return;
        }

        _busy = true;
        IsDownloading = true;
        Progress = 0;

        try
        {
            // Progress<double> is created on the UI thread, so its callback runs there. The
            // percentage is truncated for the text, so 42.7 reads as 42.
            var progress = new Progress<double>(p =>
            {
                Progress = p;
                Status = string.Format(L("str_upd_downloading"), (int)p);
            });
            Status = string.Format(L("str_upd_downloading"), 0);

            var installer = await UpdateService.DownloadAsync(_info, progress);

            Status = L("str_upd_installing");
            // This is set before launching so that the Close below does not prompt. It is reset in
            // both the cancelled path and the failure path.
            if (System.Windows.Application.Current.MainWindow is MainWindow mw)
                mw.SkipCloseConfirmation = true;

            if (!UpdateService.LaunchInstaller(installer))
            {
                // When the installer does not start, the state is restored and _info is kept, so
                // the user can press update again.
                if (System.Windows.Application.Current.MainWindow is MainWindow mw2)
                    mw2.SkipCloseConfirmation = false;
                Status = L("str_upd_cancelled");
                IsDownloading = false;
                _busy = false;
                return;
            }

            System.Windows.Application.Current.MainWindow?.Close();
        }
        catch (Exception ex)
        {
            if (System.Windows.Application.Current.MainWindow is MainWindow mw)
                mw.SkipCloseConfirmation = false;
            Status = string.Format(L("str_upd_error"), ex.Message);
            IsDownloading = false;
            _busy = false;
        }
    }

    private static string L(string key) => LocalizationService.Get(key);
}
