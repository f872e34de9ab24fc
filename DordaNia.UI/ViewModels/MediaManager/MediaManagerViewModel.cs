/*
 * Builds the media manager's state from the repositories. At construction it loads every category
 * root with its track counts. Music roots go to MusicTree and all others to SweeperTree, and then
 * the full track list is shown. Choosing a tree node replaces Tracks with that category's tracks
 * plus its descendants' tracks, and a version counter keeps only the newest list request.
 * Importing asks for a selected category, scans the chosen files or folder with progress, assigns
 * that category to the new tracks and saves them. It then recounts every tree node and reloads the
 * list if the same node is still selected.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Win32;
using DordaNia.Core.Audio.Metadata;
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;

namespace DordaNia.UI.ViewModels.MediaManager;

/// <summary>
/// Gestor de medios: árbol de música y árbol de cuñas/jingles (el resto de tipos), la lista de
/// pistas de la categoría elegida con sus descendientes (o de todas), preescucha e importación
/// de archivos o carpetas a la categoría elegida.
/// </summary>
public sealed class MediaManagerViewModel : BaseViewModel
{
    /// <summary>
    /// Uses the dialog filter format "label|patterns", with the extensions separated by semicolons.
    /// </summary>
    private const string AudioFilter = "Audio|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma";

    private readonly CategoryRepository _categoryRepo = new();
    private readonly TrackRepository _trackRepo = new();
    private CategoryTreeItemViewModel? _selectedCategoryNode;
    private TrackItemViewModel? _selectedTrack;
    private string _statusMessage = "";
    private bool _isImporting;
    private double _importProgress;
    /// <summary>
    /// Is true only while Deselect runs, and the SelectedCategoryNode setter ignores every write
    /// made during that time.
    /// </summary>
    private bool _clearing;
    /// <summary>
    /// Each LoadTracksAsync call increments this, and only the call holding the latest value may
    /// fill Tracks.
    /// </summary>
    private int _loadVersion;

    public MediaManagerViewModel()
    {
        ImportFilesCommand = new RelayCommand(async () => await ImportFilesAsync(), () => !IsImporting);
        ImportFolderCommand = new RelayCommand(async () => await ImportFolderAsync(), () => !IsImporting);
        // Not awaited; LoadAsync catches its own errors into StatusMessage.
        _ = LoadAsync();
    }

    public CuePlayer CuePlayer { get; } = new();
    public ObservableCollection<CategoryTreeItemViewModel> MusicTree { get; } = new();
    public ObservableCollection<CategoryTreeItemViewModel> SweeperTree { get; } = new();
    public ObservableCollection<TrackItemViewModel> Tracks { get; } = new();
    public ICommand ImportFilesCommand { get; }
    public ICommand ImportFolderCommand { get; }

    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public bool IsImporting { get => _isImporting; private set => SetProperty(ref _isImporting, value); }
    public double ImportProgress { get => _importProgress; private set => SetProperty(ref _importProgress, value); }

    /// <summary>
    /// Elegir un nodo carga sus pistas y las de sus descendientes. Mientras se quita la selección
    /// de un árbol, el aviso de ese árbol (nodo nulo) no borra el nodo recién elegido en el otro.
    /// </summary>
    public CategoryTreeItemViewModel? SelectedCategoryNode
    {
        get => _selectedCategoryNode;
        set
        {
            // SetProperty returns false for the same node, so reselecting it does not reload. A
            // null value is stored, which makes CanImport refuse, but it loads nothing.
            if (_clearing || !SetProperty(ref _selectedCategoryNode, value) || value is null) return;
            _ = LoadTracksAsync(() => TracksUnderAsync(value.Id));
        }
    }

    /// <summary>La pista elegida se carga en la preescucha.</summary>
    public TrackItemViewModel? SelectedTrack
    {
        get => _selectedTrack;
        set { if (SetProperty(ref _selectedTrack, value)) CuePlayer.Load(value?.FilePath); }
    }

    /// <summary>"Todos": sin categoría elegida, todas las pistas.</summary>
    public void SelectAllTracks()
    {
        ClearMusicTreeSelection();
        ClearSweeperTreeSelection();
        // _clearing is false again here, so null is actually stored.
        SelectedCategoryNode = null;
        _ = LoadTracksAsync(_trackRepo.GetAllAsync);
    }

    public void ClearMusicTreeSelection() => Deselect(MusicTree);
    public void ClearSweeperTreeSelection() => Deselect(SweeperTree);

    private void Deselect(IEnumerable<CategoryTreeItemViewModel> roots)
    {
        // Returns on a nested call so the outer call's finally is the only one that resets the
        // flag.
        if (_clearing) return;
        _clearing = true;
        // The finally resets the flag even if a change handler throws, so later selections are not
        // ignored forever.
        try { foreach (var node in roots.SelectMany(r => r.SelfAndDescendants())) node.IsSelected = false; }
        finally { _clearing = false; }
    }

    private async Task LoadAsync()
    {
        try
        {
            var roots = await _categoryRepo.GetRootsWithChildrenAsync();
            var counts = await _categoryRepo.GetTrackCountsAsync();
            foreach (var root in roots)
                (root.Type == CategoryType.Music ? MusicTree : SweeperTree).Add(new CategoryTreeItemViewModel(root, counts));
            SelectAllTracks();
        }
        catch (Exception ex) { StatusMessage = "Error al cargar la biblioteca: " + ex.Message; }
    }

    /// <summary>Pistas de la categoría y de todas sus descendientes.</summary>
    private async Task<List<Track>> TracksUnderAsync(int categoryId) =>
        await _trackRepo.GetByCategoryIdsAsync(await _categoryRepo.GetAllDescendantIdsAsync(categoryId));

    /// <summary>Si entretanto se pide otra lista, esta respuesta se descarta.</summary>
    private async Task LoadTracksAsync(Func<Task<List<Track>>> query)
    {
        // Suppose node A is chosen (version 1) and then node B (version 2). If A's query finishes
        // last, 1 differs from 2 and A's result is dropped.
        var version = ++_loadVersion;
        try
        {
            var tracks = await query();
            if (version != _loadVersion) return;
            Tracks.Clear();
            foreach (var t in tracks) Tracks.Add(new TrackItemViewModel(t));
            StatusMessage = $"{tracks.Count} pistas";
        }
        catch (Exception ex) { StatusMessage = "Error al cargar las pistas: " + ex.Message; }
    }

    private async Task ImportFilesAsync()
    {
        // Checked before opening the dialog, so no file picking happens without a target category.
        if (!CanImport()) return;
        var dlg = new OpenFileDialog { Multiselect = true, Filter = AudioFilter, Title = "Importar archivos" };
        if (dlg.ShowDialog() != true) return;
        // Passes the chosen paths and the repository's path-existence check to the scanner.
        await ImportAsync((scanner, progress) => scanner.ScanFilesAsync(dlg.FileNames, _trackRepo.ExistsByPathAsync, progress));
    }

    private async Task ImportFolderAsync()
    {
        if (!CanImport()) return;
        var dlg = new OpenFolderDialog { Title = "Importar carpeta" };
        if (dlg.ShowDialog() != true) return;
        await ImportAsync((scanner, progress) => scanner.ScanFolderAsync(dlg.FolderName, _trackRepo.ExistsByPathAsync, progress));
    }

    /// <summary>Una pista sin categoría (CategoryId 0) no cumple la clave ajena: se exige una.</summary>
    private bool CanImport()
    {
        if (SelectedCategoryNode != null) return true;
        StatusMessage = "Elige una categoría antes de importar";
        return false;
    }

    private async Task ImportAsync(Func<LibraryScanner, IProgress<ScanProgress>, Task<List<Track>>> scan)
    {
        // The node is captured before any await, so changing the selection mid-import does not
        // change the category the tracks receive. CanImport has already ensured it is not null.
        var node = SelectedCategoryNode!;
        IsImporting = true;
        ImportProgress = 0;
        try
        {
            // Progress<T> runs this callback on the context captured when it is constructed.
            var progress = new Progress<ScanProgress>(p => { ImportProgress = p.Percent; StatusMessage = p.Summary; });
            var tracks = await scan(new LibraryScanner(), progress);
            foreach (var t in tracks) t.CategoryId = node.Id;
            // The save is skipped when the scan returned no tracks.
            if (tracks.Count > 0) await _trackRepo.AddRangeAsync(tracks);

            var counts = await _categoryRepo.GetTrackCountsAsync();
            // UpdateCounts recomputes each node's total bottom-up, so the import is also counted
            // in every ancestor category.
            foreach (var root in MusicTree.Concat(SweeperTree)) root.UpdateCounts(counts);
            // Awaited, so its "N pistas" message is replaced by the import summary below. If
            // another node is now selected, its list is left alone.
            if (SelectedCategoryNode == node)
                await LoadTracksAsync(() => TracksUnderAsync(node.Id));
            StatusMessage = $"{tracks.Count} pistas nuevas importadas en {node.Name}";
        }
        catch (Exception ex) { StatusMessage = "Error al importar: " + ex.Message; }
        finally { IsImporting = false; }
    }
}
