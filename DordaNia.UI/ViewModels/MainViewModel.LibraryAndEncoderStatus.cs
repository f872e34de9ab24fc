/*
 * Fills the library list from the advertisement, track and category repositories, and refreshes
 * the encoder status fields from the streaming server's JSON status page. ReloadLibraryTracks
 * reads the search text, the library type and the selected category rows. It loads and filters
 * them on a background task, then hands the result to the dispatcher, where a version counter
 * shared by all reloads decides whether the result still applies. UpdateEncoderStatusAsync fetches
 * status-json.xsl and picks the source entry for the given mount. It sets the connected flag,
 * listener count and bitrate text only after the fetch and parse succeed, and any exception goes
 * to its caller.
 */
using System.Text.Json;
using System.Windows;
using DordaNia.Core.Models;
using DordaNia.Core.Audio.Metadata;

namespace DordaNia.UI.ViewModels;

/// <summary>
/// Main window ViewModel — orchestrates playout queue, player, and library.
/// </summary>
public sealed partial class MainViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Every reload increments this number; a reload whose captured number no longer matches it
    /// when it reaches the dispatcher is stale.
    /// </summary>
    private int _libraryReloadVersion;

    /// <summary>
    /// Fire-and-forget: the load runs on a thread-pool task, so any exception from the repositories
    /// is unobserved and the list simply keeps its previous contents. Only the latest reload may
    /// fill the list: an older, slower one that finishes last is dropped.
    /// </summary>
    public void ReloadLibraryTracks()
    {
        // Example: two quick calls capture 1 and 2; if the first finishes last, its check sees 1
        // != 2 and leaves the second call's list in place.
        int version = ++_libraryReloadVersion;
        _ = Task.Run(async () =>
        {
            // Read inside the task, so the text in effect when the task starts is used, not
            // necessarily the text at call time.
            var search = LibrarySearchText.ToLower();

            // Advertisements come from their own repository and skip the category, type,
            // supported-format and new-song filters; the search matches file name or path instead
            // of title, artist or album.
            if (_libType == "Advertisement")
            {
                var ads = await _adRepo.GetAllAsync();
                if (!string.IsNullOrWhiteSpace(search))
                    ads = ads.Where(a =>
                        (a.FileName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (a.FilePath?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

                // Invoke blocks the background task until the UI thread has replaced the list, so
                // LibraryTracks is only changed on the UI thread.
                Application.Current!.Dispatcher.Invoke(() =>
                {
                    if (version != _libraryReloadVersion) return;
                    LibraryTracks.Clear();
                    foreach (var t in ads)
                        LibraryTracks.Add(t);
                });
                return;
            }

            // Determine the most specific selected category for filtering.
            // Priority: sub-subcategory → subcategory → top category.
            var selectedRow = _selectedLibrarySubSubcategory?.Id != null
                ? _selectedLibrarySubSubcategory
                : _selectedLibrarySubcategory?.Id != null
                    ? _selectedLibrarySubcategory
                    : _selectedLibraryCategory;

            List<Track> tracks;
            // No row selected, or every selected row having a null Id, means all tracks are loaded
            // and then narrowed by library type.
            if (selectedRow?.Id == null)
            {
                tracks = await _trackRepo.GetAllAsync(); // [Todos]

                // Filter by library type without altering categories.
                CategoryType? typeFilter = _libType switch
                {
                    "Music" => CategoryType.Music,
                    "Jingle" => CategoryType.Jingle,
                    "Sweeper" => CategoryType.Sweeper,
                    "Voice" => CategoryType.Voice,
                    "News" => CategoryType.News,
                    _ => null
                };

                // An unmatched _libType keeps every track; when a type filter applies, tracks with
                // no Category are dropped because null never equals the type.
                if (typeFilter.HasValue)
                    tracks = tracks.Where(t => t.Category?.Type == typeFilter.Value).ToList();
            }
            else
            {
                // Unlike the all-tracks branch, no library-type filter is applied; the category
                // repository's id list for the selected row decides the result.
                tracks = await _trackRepo.GetByCategoryIdsAsync(
                    await _catRepo.GetAllDescendantIdsAsync(selectedRow.Id.Value));
            }

            // Hide files that fail Core audio read — not real tracks.
            tracks = tracks.Where(t => MetadataReader.IsSupported(t.FilePath)).ToList();

            // Post-load search filter.
            if (!string.IsNullOrWhiteSpace(search))
                tracks = tracks.Where(t =>
                    (t.Title?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (t.Artist?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (t.Album?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

            // Keeps only tracks never played, and is applied after the search filter.
            if (ShowOnlyNewSongs)
                tracks = tracks.Where(t => t.PlayCount == 0).ToList();

            Application.Current!.Dispatcher.Invoke(() =>
            {
                // The same staleness check as in the advertisement branch.
                if (version != _libraryReloadVersion) return;
                LibraryTracks.Clear();
                foreach (var t in tracks)
                    LibraryTracks.Add(t);
            });
        });
    }

    /// <summary>
    /// mount is matched as the ending of each source's listenurl, and cfgBitrate is kept when the
    /// server reports no bitrate.
    /// </summary>
    private async Task UpdateEncoderStatusAsync(string mount, string baseUrl, int cfgBitrate)
    {
        // An HTTP failure, invalid JSON or a missing icestats property throws before any status
        // property is set.
        var json = await _http.GetStringAsync(baseUrl + "/status-json.xsl");
        using var doc = JsonDocument.Parse(json);

        var stats = doc.RootElement.GetProperty("icestats");
        var listeners = 0;
        var bitrate = cfgBitrate;

        // source may be an array with one entry per mount or a single object; with no source at
        // all, 0 listeners and the configured bitrate are shown.
        if (stats.TryGetProperty("source", out var source))
        {
            JsonElement? mountSource = null;
            if (source.ValueKind == JsonValueKind.Array)
            {
                // Ordinal suffix match: mount "/live" matches a listenurl ending in "/live", but
                // not one ending in "/Live".
                var match = source.EnumerateArray().FirstOrDefault(s =>
                    s.TryGetProperty("listenurl", out var url) &&
                    (url.GetString()?.EndsWith(mount, StringComparison.Ordinal) ?? false));
                // FirstOrDefault returns a default JsonElement, whose ValueKind is Undefined, when
                // no entry matches.
                if (match.ValueKind != JsonValueKind.Undefined)
                    mountSource = match;
            }
            else if (source.ValueKind == JsonValueKind.Object)
            {
                // A single object is used without checking its listenurl against mount.
                mountSource = source;
            }

            if (mountSource.HasValue)
            {
                if (mountSource.Value.TryGetProperty("listeners", out var listenersElement))
                    listeners = listenersElement.GetInt32();
                // Divided by 1000 for the kbps label, with integer division: 128000 gives 128 and
                // 127999 gives 127.
                if (mountSource.Value.TryGetProperty("audio_bitrate", out var bitrateElement))
                    bitrate = bitrateElement.GetInt32() / 1000;
            }
        }

        // Also reached when no source matched the mount, so a connected server reports itself as
        // connected even with default figures.
        EncoderConnected = true;
        EncoderStatusText = "Conectado";
        EncoderListeners = listeners.ToString();
        EncoderBitrate = $"{bitrate} kbps";
    }
}
