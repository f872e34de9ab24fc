using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DordaNia.Core.Licensing;

/// <summary>Error de la petición de prueba gratuita (pensado para mostrárselo tal cual al usuario).</summary>
public sealed class TrialRequestException(string message) : Exception(message);

/// <summary>
/// Cliente de la prueba gratuita de <see cref="LicenseService.TrialDays"/> días: un
/// POST con los datos de la estación y de contacto. El servidor firma la licencia con
/// su clave privada «Trial» —que nunca sale del servidor— y este cliente la
/// guarda como cualquier otra en AppData.
/// </summary>
public static class TrialService
{
    /// <summary>Endpoint por defecto. Sobrescribible con la variable de entorno <c>CALDAVEL_TRIAL_URL</c>.</summary>
    public const string DefaultUrl = "https://licensing.example/api/trial.php";

    /// <summary>
    /// An empty environment variable is ignored and falls back to DefaultUrl.
    /// </summary>
    public static string Url =>
        Environment.GetEnvironmentVariable("CALDAVEL_TRIAL_URL") is { Length: > 0 } u ? u : DefaultUrl;

    /// <summary>
    /// One shared client is used for every request; with the 30 s timeout, an expired request
    /// surfaces as TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <param name="station">Nombre de la cadena escrito por el usuario.</param>
    /// <param name="email">Correo de contacto (obligatorio).</param>
    /// <param name="phone">Teléfono o WhatsApp (obligatorio).</param>
    public static async Task<LicenseResult> RequestAsync(
        string station, string email, string phone, string appVersion, CancellationToken ct = default)
    {
        Response? response;
        try
        {
            string json = JsonSerializer.Serialize(new
            {
                hwid = HwidGenerator.GetHwid(),
                channel = LicenseService.Channel,
                station,
                email,
                phone,
                appVersion,
            });
            using HttpResponseMessage http = await Http.PostAsync(Url,
                new StringContent(json, Encoding.UTF8, "application/json"), ct);
            // A non-success status code is not thrown on; its JSON body is still read so the
            // server's error text can reach the user.
            response = await http.Content.ReadFromJsonAsync<Response>(cancellationToken: ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            // Network, timeout, cancellation and malformed-response failures all become one
            // user-facing message; other exceptions pass through unchanged.
            throw new TrialRequestException("No se pudo conectar con el servidor de Caldavel. Revisa tu conexión a Internet e inténtalo de nuevo.");
        }

        // The server's own error text is shown when present; otherwise a generic message is used.
        if (response is null || !response.Ok || response.License is null)
            throw new TrialRequestException(response?.Error ?? "El servidor no pudo activar la prueba. Inténtalo más tarde.");

        // The licence is written to a fixed temp name so it goes through the same Import path as a
        // hand-picked file, which means a concurrent request would overwrite it.
        string temp = Path.Combine(Path.GetTempPath(), "caldavel_trial.lic");
        // UTF-8 is written without a BOM; Validate reads it back with UTF8 encoding.
        await File.WriteAllTextAsync(temp,
            JsonSerializer.Serialize(response.License), new UTF8Encoding(false), ct);
        try
        {
            return LicenseService.Import(temp);
        }
        finally
        {
            // The temp file is deleted whether Import succeeds, returns invalid, or throws.
            File.Delete(temp);
        }
    }

    private sealed class Response
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("license")] public LicenseData? License { get; set; }
    }
}
