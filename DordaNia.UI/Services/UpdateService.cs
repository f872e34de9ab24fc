using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using DordaNia.Core.Licensing;

namespace DordaNia.UI.Services;

/// <summary>Una versión publicada: su número, sus novedades y de dónde se descarga el instalador.</summary>
public sealed record UpdateInfo(Version Version, string[] Notes, string Url);

/// <summary>
/// Busca actualizaciones en un manifiesto JSON (<c>{"version":"1.2.3","url":"…","notes":["…"]}</c>)
/// por canal, descarga el instalador y lo lanza.
/// </summary>
public static class UpdateService
{
    /// <summary>Manifiesto por defecto. Sobrescribible con la variable de entorno <c>DORDANIA_UPDATE_URL</c>.</summary>
    public const string DefaultUrl = "https://updates.example/dordania/{channel}.json";

    public static string Url =>
        (Environment.GetEnvironmentVariable("DORDANIA_UPDATE_URL") is { Length: > 0 } u ? u : DefaultUrl)
            .Replace("{channel}", LicenseService.Channel);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static Version CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);

    private sealed record Manifest(string Version, string Url, string[]? Notes);

    /// <summary>Null cuando la versión publicada no es más nueva que la instalada.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var m = await Http.GetFromJsonAsync<Manifest>(Url)
                ?? throw new InvalidDataException("Manifiesto vacío");
        var version = Version.Parse(m.Version);
        return version > CurrentVersion ? new UpdateInfo(version, m.Notes ?? [], m.Url) : null;
    }

    /// <summary>Guarda el instalador en un archivo temporal informando el progreso de 0 a 100.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress)
    {
        using var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;
        string path = Path.Combine(Path.GetTempPath(), $"DordaNia-{info.Version.ToString(3)}-setup.exe");
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            if (total > 0) progress.Report(100.0 * done / total.Value);
        }
        progress.Report(100);
        return path;
    }

    /// <summary>False cuando el instalador no arrancó (por ejemplo, el usuario rechazó la elevación).</summary>
    public static bool LaunchInstaller(string path)
    {
        try
        {
            return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }) != null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
