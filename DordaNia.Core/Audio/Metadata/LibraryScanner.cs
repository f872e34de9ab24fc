using DordaNia.Core.Models;

namespace DordaNia.Core.Audio.Metadata;

/// <summary>
/// Escanea recursivamente una carpeta del sistema de archivos en busca de audio
/// y extrae los metadatos de cada archivo. No maneja insertions en base de datos —
/// es responsabilidad del caller decidir qué hacer con los tracks encontrados.
/// </summary>
public class LibraryScanner
{
    /// <summary>Evento emitido por cada track nuevo encontrado.</summary>
    public event EventHandler<Track>? TrackFound;

    /// <summary>
    /// Escanea una carpeta de forma asíncrona y devuelve la lista de pistas encontradas.
    /// Los callbacks permiten ir actualizando la UI en tiempo real desde la UI thread.
    /// </summary>
    /// <param name="folderPath">Carpeta raíz a escanear.</param>
    /// <param name="progress">Progreso: (actual, total, archivo actual, pistas añadidas).</param>
    /// <param name="existsCheck">Predicado que determina si el archivo ya está en la base de datos.</param>
    /// <param name="ct">Token de cancelación.</param>
    public async Task<List<Track>> ScanFolderAsync(
        string folderPath,
        Func<string, Task<bool>> existsCheck,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        // All subfolders are listed up front, filtered by MetadataReader.IsSupported, so the total
        // for progress is known before the first file.
        var files = await Task.Run(() =>
            Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories)
                     .Where(MetadataReader.IsSupported)
                     .ToList(), ct);

        var results = new List<Track>();
        int added = 0;

        for (int i = 0; i < files.Count; i++)
        {
            if (ct.IsCancellationRequested) break;

            var file = files[i];
            // Progress is reported before the file is checked, so the added count excludes the
            // current file.
            progress?.Report(new ScanProgress(i + 1, files.Count, Path.GetFileName(file), added));

            // Leer metadatos en el hilo de fondo
            bool isDuplicate = await existsCheck(file);
            if (!isDuplicate)
            {
                // A file whose metadata read throws aborts the whole scan and returns no partial
                // list.
                var track = await Task.Run(() => MetadataReader.ReadFromFile(file), ct);
                results.Add(track);
                TrackFound?.Invoke(this, track);
                added++;
            }
        }

        // On cancellation the final report still shows files.Count as done.
        progress?.Report(new ScanProgress(files.Count, files.Count, "Completado", added));
        return results;
    }

    /// <summary>Escanea una lista de archivos seleccionados individualmente.</summary>
    public async Task<List<Track>> ScanFilesAsync(
        IEnumerable<string> filePaths,
        Func<string, Task<bool>> existsCheck,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Unsupported paths are dropped first, so progress counts only supported files. This
        // variant sends no final "Completado" report.
        var files = filePaths.Where(MetadataReader.IsSupported).ToList();
        var results = new List<Track>();
        int added = 0;

        for (int i = 0; i < files.Count; i++)
        {
            if (ct.IsCancellationRequested) break;

            var file = files[i];
            progress?.Report(new ScanProgress(i + 1, files.Count, Path.GetFileName(file), added));

            bool isDup = await existsCheck(file);
            if (!isDup)
            {
                var track = await Task.Run(() => MetadataReader.ReadFromFile(file), ct);
                results.Add(track);
                TrackFound?.Invoke(this, track);
                added++;
            }
        }

        return results;
    }
}
