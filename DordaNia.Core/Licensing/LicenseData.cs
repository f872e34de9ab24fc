namespace DordaNia.Core.Licensing;

public enum LicenseStatus
{
    Valid,
    NotFound,
    Corrupted,
    InvalidSignature,
    HwidMismatch,
    Expired
}

/// <summary>Contenido JSON del archivo license.lic; la firma cubre todos los demás campos.</summary>
public sealed class LicenseData
{
    public string Licensee { get; set; } = string.Empty;
    public string Edition { get; set; } = string.Empty;
    public string Hwid { get; set; } = string.Empty;
    public string IssuedAt { get; set; } = string.Empty;
    public string ExpiresAt { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;

    /// <summary>Los campos firmados, en orden fijo y separados por '|'.</summary>
    public string GetSignablePayload() =>
        string.Join("|", Licensee, Edition, Hwid, IssuedAt, ExpiresAt);
}
