using System.IO;
using System.Text.Json;
using DordaNia.Core.Models;

namespace DordaNia.UI;

/// <summary>Ajustes del programa, guardados en config.json junto a la licencia en AppData.</summary>
public sealed class AppConfig
{
    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DordaNia", "config.json");

    /// <summary>Umbrales (dBFS) de la detección automática de cue-in, punto de mezcla y cue-out.</summary>
    public double CueDetectStartDb { get; set; } = -25;
    public double CueDetectMixDb { get; set; } = -15;
    public double CueDetectEndDb { get; set; } = -30;

    public bool Use12HourClock { get; set; }

    /// <summary>Dispositivo de salida de WaveOut; -1 = el predeterminado de Windows.</summary>
    public int OutputDevice { get; set; } = -1;

    /// <summary>DLL del plugin VST del master; vacío = sin plugin.</summary>
    public string VstPluginPath { get; set; } = string.Empty;

    public List<EncoderServer> EncoderServers { get; set; } = new();
    public List<StreamUrlEntry> StreamUrls { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Un archivo ausente o ilegible da los valores por defecto.</summary>
    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new();
        }
        catch (JsonException) { }
        return new AppConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, Json));
    }
}
