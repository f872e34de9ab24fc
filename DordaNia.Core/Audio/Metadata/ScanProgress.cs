/*
 * Reports file-scan progress as a counter with a total, the current file name and an added count.
 */
namespace DordaNia.Core.Audio.Metadata;

public record ScanProgress(
    int Current,
    int Total,
    string CurrentFile,
    int Added = 0
)
{
    public double Percent => Total > 0 ? Current * 100d / Total : 0;
    public string Summary => $"Procesando {Current} de {Total}: {CurrentFile}";
}
