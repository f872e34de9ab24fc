using System.Text;
using System.Text.Json;
using System.Reflection;

namespace DordaNia.Core.Licensing;

/// <summary>Resultado de validar el archivo de licencia local.</summary>
/// <param name="Status">Estado de la licencia.</param>
/// <param name="Data">Datos de la licencia, cuando se pudo leer el archivo.</param>
public sealed record LicenseResult(LicenseStatus Status, LicenseData? Data = null)
{
    /// <summary>Indica si la licencia está vigente y puede usarse.</summary>
    public bool IsValid => Status == LicenseStatus.Valid;

    /// <summary>Indica si es una licencia de prueba gratuita (edición Trial-*).</summary>
    public bool IsTrial => Data?.Edition.StartsWith(LicenseService.TrialEditionPrefix, StringComparison.Ordinal) == true;

    /// <summary>Días que le quedan a la prueba (incluido el día de hoy); null si no aplica a una prueba.</summary>
    public int? DaysLeft => DateTime.TryParse(Data?.ExpiresAt, out var exp)
        ? Math.Max(0, ((int)(exp.Date - DateTime.UtcNow.Date).TotalDays) + 1)
        : null;

    /// <summary>Mensaje listo para mostrar al usuario según el estado.</summary>
    public string StatusMessage => Status switch
    {
        LicenseStatus.Valid when IsTrial => DaysLeft == 1
            ? "Prueba gratuita — último día."
            : $"Prueba gratuita — quedan {DaysLeft} días.",
        LicenseStatus.Valid => "Licencia válida — " + Data?.Licensee,
        LicenseStatus.NotFound => "Caldavel aún no está activado en esta computadora.",
        LicenseStatus.Corrupted => "El archivo de licencia está dañado o incompleto.",
        LicenseStatus.InvalidSignature => "La licencia no es auténtica (firma inválida).",
        LicenseStatus.HwidMismatch => "La licencia pertenece a otra computadora.",
        LicenseStatus.Expired when IsTrial => "Tu prueba gratuita terminó el " + Data?.ExpiresAt
            + ". Adquiere tu licencia para seguir usando Caldavel: tu música y tu programación siguen guardadas.",
        LicenseStatus.Expired => "La licencia expiró el " + Data?.ExpiresAt + ".",
        _ => "Estado de licencia desconocido.",
        };
}

/// <summary>
/// Valida el archivo de licencia local de un software activado online.
/// La CLAVE PRIVADA NUNCA vive en este programa: la licencia se firma en el
/// panel de administración (PHP) y a este software solo se le embebe la CLAVE
/// PÚBLICA. Por eso aquí solo hay verificación pública (la firma no la puede
/// falsificar nadie que reverse-ingenie el .exe).
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// RSA PUBLIC KEY (no es secreta). Las claves «Trial-*» se generan online
    /// gratis, se firman en el servidor con su propia clave aparte y se validan
    /// aquí contra <see cref="TrialPublicKeyPem"/>; una licencia de pago no usa
    /// ese prefijo y se valida contra esta clave.
    /// </summary>
    private const string PublicKeyXml =
        "<RSAKeyValue><Modulus>0jt2SN3cryS2qLY6CqkwwmG60YXReNyEeUxBmxjCINjDrOzfOTdtXpg1D5vOgc0ddsLwZoRmjjvsYk2/+afE9KWHPWeU3XKHHXfXxBc5du9WksA5HTqszdNZiL/DfWDR+9jILivG3fI45WSzeLBgUsFGqbyBpWCl3ibqjbycUgIwnrQ+O4JUL9X/s86iYWB87aPZzkf3WySJQwaseR7tgykJHlNPrpJXMu572z+clUCh8BQOR9jSWiu6HLJMLVAK/CVCNz3yOO+Z6GWv09/uMcIhjhMkovoEf0HRL5A4vsKS4m0L+U31Rb5hvq34p1tHge+2wcO96rW0l8vrrVkS4Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>Días de prueba gratuita que entrega el servidor (debe coincidir con api/trial.php).</summary>
    public const int TrialDays = 15;

    /// <summary>Prefijo de la edición asignada a las licencias de prueba gratuita: <c>Trial-gestionmusical</c>…</summary>
    public const string TrialEditionPrefix = "Trial-";

    /// <summary>Clave pública (PEM) con la que se verifican las licencias de prueba gratuita.</summary>
    private const string TrialPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA3o/ikR6vR/ezPP4RlRDM\ns0xzLFu1IjzUtirDWn5dDMX1yiFSqYWuZDBP5ZgXeCulIypOTjo3RbpRMh7xNg5Q\n/6L6v8LZUuUL3Dg+fcuAx9al94xLgW6by4rPXc96IixlRLcpe9EnFTG196Z2Mm0l\njLrFauyR/9SOsGORsy8lnXGQ8Ilgsxn5H51ci+rupSlaKl2DunSAabOIA7/pQPSW\nEzR8YDky/Fr2wifI/BriAQuw3OkL1JkUx6FQ0/7UR50cOB+/Mk18dNUnHu6klAND\nxDSwIHVRymH/EfOMD4S/BuIHPaoqxXRFnPf6V8DbEDyBODwn5RkWtbJxRrToy1f8\npwIDAQAB\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Canal de la versión embebido en esta build (Gestión Musical / Estándar).
    /// La prueba gratuita solo existe en el canal Gestión Musical: el servidor
    /// rechaza pedirla desde el canal Estándar.
    /// </summary>
    public static string Channel =>
        Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateChannel")?.Value
        ?? "standard";

    /// <summary>Edición esperada de una prueba gratuita para el canal de esta build.</summary>
    public static string TrialEdition => TrialEditionPrefix + Channel;

    /// <summary>Carpeta de AppData donde vive la licencia de esta máquina.</summary>
    public static string LicenseFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DordaNia");

    /// <summary>Ruta completa del archivo de licencia (license.lic).</summary>
    public static string LicensePath => Path.Combine(LicenseFolder, "license.lic");

    /// <summary>Valida el archivo de licencia de la ruta por defecto (<see cref="LicensePath"/>).</summary>
    public static LicenseResult Validate() => Validate(LicensePath);

    /// <summary>
    /// Valida cualquier archivo .lic (se usa también al elegir uno a mano en la
    /// ventana de licencia, antes de importarlo a AppData).
    /// </summary>
    public static LicenseResult Validate(string path)
    {
        // A missing file is reported as NotFound before any read, so a first run without
        // activation never shows as Corrupted.
        if (!File.Exists(path))
            return new LicenseResult(LicenseStatus.NotFound);

        // Any read or parse failure, including a literal JSON null, collapses to Corrupted; no
        // exception leaves this method.
        LicenseData data;
        try
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            data = JsonSerializer.Deserialize<LicenseData>(json)
                ?? throw new InvalidDataException("null");
        }
        catch
        {
            return new LicenseResult(LicenseStatus.Corrupted);
        }

        // Dos claves públicas posibles: la prueba gratuita se firma con "Trial",
        // las licencias de pago con la clave principal y no pueden "convertirse"
        // nunca en pruebas.
        if (!string.IsNullOrWhiteSpace(PublicKeyXml) && !VerifySignature(data) && !IsGenuineTrial(data))
            return new LicenseResult(LicenseStatus.InvalidSignature, data);

        // The hardware id is compared without regard to case, so a change in hex letter case alone
        // never causes HwidMismatch.
        if (!string.Equals(data.Hwid, HwidGenerator.GetHwid(), StringComparison.OrdinalIgnoreCase))
            return new LicenseResult(LicenseStatus.HwidMismatch, data);

        // An empty or unparseable ExpiresAt means no expiry. Only dates are compared, so the
        // licence stays valid through the whole expiry day: an expiry of day D is Expired only
        // from D+1.
        if (!string.IsNullOrWhiteSpace(data.ExpiresAt) &&
            DateTime.TryParse(data.ExpiresAt, out DateTime exp) &&
            DateTime.UtcNow.Date > exp.Date)
            return new LicenseResult(LicenseStatus.Expired, data);

        // Nota: no se considera la edición (estándar/completo) aquí.
        return new LicenseResult(LicenseStatus.Valid, data);
    }

    /// <summary>
    /// Copia un archivo .lic elegido por el usuario a AppData para dejar
    /// determinista en qué archivo está trabajando la app. Devuelve la
    /// validación del archivo ORIGEN (también si no se pudo importar).
    /// </summary>
    public static LicenseResult Import(string sourcePath)
    {
        // Only a valid source is copied; an invalid one leaves any existing license.lic untouched
        // and its status is returned as is.
        LicenseResult result = Validate(sourcePath);
        if (!result.IsValid)
            return result;

        Directory.CreateDirectory(LicenseFolder);
        // The copy overwrites the current licence. If copying throws, the exception propagates
        // instead of returning the source result.
        File.Copy(sourcePath, LicensePath, overwrite: true);
        return result;
    }

    /// <summary>Verifica la firma RSA-SHA256 de la licencia contra la CLAVE PÚBLICA embebida.</summary>
    private static bool VerifySignature(LicenseData data)
    {
        // Any failure (bad base64 signature, null fields, key load) counts as an invalid signature
        // rather than an error.
        try
        {
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.FromXmlString(PublicKeyXml);
            // Both keys sign the same payload bytes, so GetSignablePayload must stay
            // byte-identical to what the server signs.
            byte[] payload = Encoding.UTF8.GetBytes(data.GetSignablePayload());
            byte[] signature = Convert.FromBase64String(data.Signature);
            return rsa.VerifyData(payload, signature,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// La prueba gratuita se firma con la clave privada «Trial» del servidor (no
    /// con la clave principal): este método comprueba esa segunda clave
    /// pública embebida en el .exe y que la duración no supere los
    /// <see cref="TrialDays"/> esperados. Una licencia de pago jamás entra
    /// aquí: se firma con otra clave y nunca usa el prefijo Trial-*.
    /// </summary>
    private static bool IsGenuineTrial(LicenseData data)
    {
        // The edition must match this build's channel exactly, so a trial issued for another
        // channel fails here even with a valid trial signature.
        if (data.Edition != TrialEdition)
            return false;
        // Both dates must parse and span at most TrialDays days; e.g. issued on the 1st and
        // expiring on the 16th is 15 days and passes, while the 17th fails.
        if (!DateTime.TryParse(data.IssuedAt, out DateTime issued) ||
            !DateTime.TryParse(data.ExpiresAt, out DateTime exp) ||
            (exp.Date - issued.Date).TotalDays > TrialDays)
            return false;

        try
        {
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(TrialPublicKeyPem);
            byte[] payload = Encoding.UTF8.GetBytes(data.GetSignablePayload());
            byte[] signature = Convert.FromBase64String(data.Signature);
            return rsa.VerifyData(payload, signature,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }
}
