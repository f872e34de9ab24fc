using System.Security.Cryptography;
using System.Text;

namespace DordaNia.Core.Licensing;

/// <summary>Identificador estable de esta computadora, al que se ata la licencia.</summary>
public static class HwidGenerator
{
    /// <summary>SHA-256 del nombre de la máquina, el sistema y el número de procesadores, en 32 dígitos hexadecimales.</summary>
    public static string GetHwid()
    {
        string source = string.Join("|", Environment.MachineName, Environment.OSVersion.Platform,
            Environment.ProcessorCount, Environment.Is64BitOperatingSystem);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return Convert.ToHexString(hash, 0, 16);
    }
}
