/*
 * Edits the program settings in one AppConfig instance loaded when the view model is built.
 * Encoder servers and stream URLs are wrapped in editable view models and copied back into the
 * config only by Save. The output device, 12-hour clock and VST path setters write straight into
 * the config, but they are stored only when Save calls _config.Save(). Output devices come from
 * WinMM and capture devices from WASAPI; each list starts with a default entry. Loading or
 * unloading a VST plugin acts on VstPluginHost at once. The database status is filled in
 * asynchronously after construction.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using DordaNia.Core.Audio.DSP;
using DordaNia.Core.Models;
using DordaNia.Data;
using DordaNia.Data.Repositories;

namespace DordaNia.UI.ViewModels.Config;

/// <summary>Ajustes de AppConfig: servidores del encoder, URLs de stream, dispositivos y plugin VST.</summary>
public sealed class ConfigViewModel : BaseViewModel
{
    /// <summary>
    /// All setters and commands read and write this single instance.
    /// </summary>
    private readonly AppConfig _config = AppConfig.Load();
    private EncoderServerViewModel? _selectedServer;
    private StreamUrlViewModel? _selectedStreamUrl;
    private AudioDeviceItem? _selectedOutputDevice;
    /// <summary>
    /// Set in the constructor before any binding exists, so the field is written without a change
    /// notification.
    /// </summary>
    private string _vstStatus;
    private string _dbStatus = "";
    private string _statusMessage = "";
    private string _updateStatus = "";

    public ObservableCollection<EncoderServerViewModel> Servers { get; }
    public ObservableCollection<StreamUrlViewModel> StreamUrls { get; }
    /// <summary>
    /// Index -1 stands for the default device; it is also the fallback when the configured device
    /// is not found.
    /// </summary>
    public List<AudioDeviceItem> OutputDevices { get; } = [new(-1, "Predeterminado")];
    /// <summary>Capture devices for line input; the empty id is the default device.</summary>
    public List<WasapiDeviceItem> InputDevices { get; } = [new("", "Predeterminado")];
    public EncoderType[] EncoderTypes { get; } = Enum.GetValues<EncoderType>();
    public AudioSourceType[] AudioSources { get; } = Enum.GetValues<AudioSourceType>();
    public string[] AudioFormats { get; } = ["MP3", "AAC", "AAC+"];

    /// <summary>Nothing is selected at first: the window refills its PasswordBox only on a change.</summary>
    public EncoderServerViewModel? SelectedServer { get => _selectedServer; set => SetProperty(ref _selectedServer, value); }
    public StreamUrlViewModel? SelectedStreamUrl { get => _selectedStreamUrl; set => SetProperty(ref _selectedStreamUrl, value); }

    public AudioDeviceItem? SelectedOutputDevice
    {
        get => _selectedOutputDevice;
        // Writes to the config only on an actual change to a non-null item; a null selection
        // leaves the stored index as it was.
        set { if (SetProperty(ref _selectedOutputDevice, value) && value != null) _config.OutputDevice = value.Index; }
    }

    /// <summary>
    /// Raises no change notification; the value goes straight into the config and is applied to
    /// TimeFormat only on a successful Save.
    /// </summary>
    public bool Use12HourClock { get => _config.Use12HourClock; set => _config.Use12HourClock = value; }
    public string VstPluginPath => _config.VstPluginPath;
    public string VstStatus { get => _vstStatus; private set => SetProperty(ref _vstStatus, value); }
    public string DbStatus { get => _dbStatus; private set => SetProperty(ref _dbStatus, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    /// <summary>El aviso de actualizaciones de la ventana principal: versión instalada y búsqueda manual.</summary>
    public UpdateNotifierViewModel Updater { get; }
    public string UpdateStatus { get => _updateStatus; private set => SetProperty(ref _updateStatus, value); }

    public ICommand AddServerCommand { get; }
    public ICommand RemoveServerCommand { get; }
    public ICommand AddStreamUrlCommand { get; }
    public ICommand RemoveStreamUrlCommand { get; }
    public ICommand LoadVstCommand { get; }
    public ICommand UnloadVstCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CheckUpdatesCommand { get; }

    public ConfigViewModel(UpdateNotifierViewModel updater)
    {
        Updater = updater;
        // A null result from CheckAsync is shown as an empty status.
        CheckUpdatesCommand = new RelayCommand(async () => UpdateStatus = await updater.CheckAsync(manual: true) ?? "");
        // Wraps the configured servers; edits stay in these view models until Save rebuilds the
        // config list.
        Servers    = new(_config.EncoderServers.Select(s => new EncoderServerViewModel(s)));
        StreamUrls = new(_config.StreamUrls.Select(e => new StreamUrlViewModel(e)));

        // WaveOut.DeviceCount/GetCapabilities sit in NAudio.WinForms, which this build does not
        // reference; these are the WinMM calls they make.
        for (int i = 0; i < WaveInterop.waveOutGetNumDevs(); i++)
        {
            // WinMM device ids run from 0 to count-1 and are stored as the item index, after the
            // -1 default entry.
            WaveInterop.waveOutGetDevCaps(i, out var caps, Marshal.SizeOf<WaveOutCapabilities>());
            OutputDevices.Add(new AudioDeviceItem(i, caps.ProductName));
        }
        // Written to the field, not the property, so the constructor does not write back to the
        // config. For example, a stored OutputDevice of 3 with only two devices falls back to the
        // default entry.
        _selectedOutputDevice = OutputDevices.FirstOrDefault(d => d.Index == _config.OutputDevice) ?? OutputDevices[0];

        // As elsewhere in the program, a failing WASAPI enumerator leaves only the default entry.
        try
        {
            // The using disposes the enumerator once the active capture endpoints have been
            // listed.
            using var enumerator = new MMDeviceEnumerator();
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                InputDevices.Add(new WasapiDeviceItem(d.ID, d.FriendlyName));
        }
        catch { }

        // Three states: a loaded plugin shows its name; a stored path with nothing loaded shows
        // "No cargado"; no path shows "Sin plugin".
        _vstStatus = VstPluginHost.Current?.IsLoaded == true ? "Cargado: " + VstPluginHost.Current.PluginName
                   : _config.VstPluginPath.Length > 0 ? "No cargado" : "Sin plugin";

        AddServerCommand = new RelayCommand(() =>
        {
            Servers.Add(new EncoderServerViewModel(new EncoderServer()));
            // The new server is selected so it opens for editing at once.
            SelectedServer = Servers[^1];
        });
        RemoveServerCommand = new RelayCommand(() =>
        {
            // The CanExecute predicate keeps this from running with no selection. Clearing the
            // selection afterwards disables the command again.
            Servers.Remove(SelectedServer!);
            SelectedServer = null;
        }, () => SelectedServer != null);
        AddStreamUrlCommand = new RelayCommand(() =>
        {
            StreamUrls.Add(new StreamUrlViewModel(new StreamUrlEntry { Name = "Nuevo stream" }));
            SelectedStreamUrl = StreamUrls[^1];
        });
        RemoveStreamUrlCommand = new RelayCommand(() =>
        {
            StreamUrls.Remove(SelectedStreamUrl!);
            SelectedStreamUrl = null;
        }, () => SelectedStreamUrl != null);
        LoadVstCommand   = new RelayCommand(LoadVst);
        UnloadVstCommand = new RelayCommand(() =>
        {
            // Unloading also clears the stored path, so the next Save keeps no plugin.
            VstPluginHost.Unload();
            _config.VstPluginPath = "";
            OnPropertyChanged(nameof(VstPluginPath));
            VstStatus = "Sin plugin";
        });
        SaveCommand = new RelayCommand(Save);

        _ = LoadDbStatusAsync();
    }

    private void LoadVst()
    {
        var dlg = new OpenFileDialog { Title = "Elegir plugin VST", Filter = "Plugin VST (*.dll)|*.dll" };
        // A cancelled dialog leaves the plugin, the path and the status unchanged.
        if (dlg.ShowDialog() != true) return;
        // LoadPlugin returns the plugin's name and throws when the DLL is not a usable VST2 plugin.
        try
        {
            VstStatus = "Cargado: " + VstPluginHost.LoadPlugin(dlg.FileName);
            // The path is stored only after LoadPlugin returns, so a failed load keeps the
            // previous path.
            _config.VstPluginPath = dlg.FileName;
            OnPropertyChanged(nameof(VstPluginPath));
        }
        catch (Exception ex) { VstStatus = "Error: " + ex.Message; }
    }

    private async Task LoadDbStatusAsync()
    {
        // The database path is shown whether or not the track count succeeds.
        try { DbStatus = $"{AppDbContext.DatabasePath} — {await new TrackRepository().CountAsync()} pistas"; }
        catch (Exception ex) { DbStatus = $"{AppDbContext.DatabasePath} — Error: {ex.Message}"; }
    }

    private void Save()
    {
        // Both lists are rebuilt before the try, so additions and removals reach the config even
        // if writing it fails.
        _config.EncoderServers = Servers.Select(s => s.GetServer()).ToList();
        _config.StreamUrls     = StreamUrls.Select(s => s.GetEntry()).ToList();
        try
        {
            _config.Save();
            // The clock format reaches TimeFormat only after the config has been written.
            Services.TimeFormat.Use12H = _config.Use12HourClock;
            StatusMessage = "Configuración guardada";
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
    }
}
