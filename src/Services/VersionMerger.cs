/*
 * Merges movies that share a provider id into multi-version entries, and attaches mirrored copies
 * to local ones. RunAsync holds a process-wide semaphore and calls RunCoreAsync. When the static
 * Paths yields a mirror root, that core first prunes stale mirror links and turns on cross-folder
 * series grouping for mixed TV libraries. It then merges groups of local movies and links mirrored
 * copies to a local primary. A merge sets PrimaryVersionId on each secondary item and lists its
 * path in the primary's LinkedAlternateVersions, and every changed item is saved with
 * UpdateToRepositoryAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Fasst Filme, die dieselbe TMDB-/IMDB-Kennung tragen und in derselben
/// Bibliothek liegen, zu einem Eintrag mit mehreren Versionen zusammen.
///
/// Gespiegelte Fassungen werden nicht untereinander zusammengeführt, sondern
/// an ein lokales Exemplar mit derselben Kennung angehängt.
/// </summary>
public class VersionMerger
{
    /// <summary>Verhindert, dass zwei Durchläufe gleichzeitig laufen.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Used for every item query, for collection folder and virtual folder lookups, and for
    /// resolving primary ids by Guid.
    /// </summary>
    private readonly ILibraryManager _library;
    private readonly ILogger _logger;

    public VersionMerger(ILibraryManager library, ILogger logger)
    {
        _library = library;
        _logger = logger;
    }

    /// <summary>
    /// Angeheftete Fassung einer Quelle: hinter der Kennung bzw. SxxEyy folgt " - " und der Name der Instanz.
    /// </summary>
    public static bool IsPinnedFile(string path) =>
        System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(path), @"(\]|S\d+E\d+) - .+$");

    /// <summary>Anwendungspfade, aus denen der Spiegelordner bestimmt wird.</summary>
    public static MediaBrowser.Common.Configuration.IApplicationPaths? Paths { get; set; }

    /// <summary>
    /// Sperrt den ganzen Lauf, damit nicht zwei Zusammenführungen gleichzeitig
    /// dieselben Einträge ändern.
    /// </summary>
    public async Task<int> RunAsync(
        IProgress<double> progress,
        CancellationToken cancellationToken,
        bool sameLibrary = true)
    {
        // The wait sits outside the try because a cancelled wait throws before the gate is taken.
        // Release must then not run.
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The semaphore is static, so it serializes runs across every VersionMerger instance
            // in the process, not only calls on this one.
            return await RunCoreAsync(progress, cancellationToken, sameLibrary).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Liefert die Anzahl der Gruppen, die tatsächlich zusammengeführt wurden.
    /// </summary>
    private async Task<int> RunCoreAsync(
        IProgress<double> progress,
        CancellationToken cancellationToken,
        bool sameLibrary)
    {
        // If Paths was never set, root stays null. The cleanup, series grouping and mirror-linking
        // steps are then skipped, and IsMirrored is never consulted.
        var root = Paths is { } paths ? MultiCatalogStore.MirrorRoot(paths) : null;

        if (root != null)
        {
            // Cleanup runs before the movie query below, so pruned links and cleared primary ids
            // are already saved when groups and links are built.
            await CleanMirrorLinks(root, cancellationToken).ConfigureAwait(false);
            await GroupSharedSeries(root, cancellationToken).ConfigureAwait(false);
        }

        // Nur eigenständige Filme mit Pfad; Nebenversionen und Extras bleiben außen vor.
        var items = _library
            .GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.Movie],
                Recursive = true,
                IsVirtualItem = false
            })
            .OfType<Video>()
            .Where(v => v.PrimaryVersionId == null && v.ExtraType == null && !string.IsNullOrEmpty(v.Path))
            .ToList();

        // Nur nicht gespiegelte Filme mit derselben Kennung in derselben
        // Bibliothek und mit gleichem 2D/3D-Format zusammenführen.
        var groups = sameLibrary
            ? items
                .Where(v => !(root != null && MultiMapping.IsMirrored(v.Path, root)))
                .GroupBy(IdKey)
                .Where(g => g.Key != null && g.Count() > 1)
                .SelectMany(g => g.GroupBy(PlaceKey).Where(p => p.Key != null && p.Count() > 1))
                .Select(g => g.ToList())
                .ToList()
            : [];

        // Gespiegelte Exemplare werden an ein lokales Exemplar mit derselben
        // Kennung angehängt.
        var links = root == null
            ? []
            : items
                .GroupBy(IdKey)
                .Where(g => g.Key != null && g.Any(v => MultiMapping.IsMirrored(v.Path, root)) && g.Any(v => !MultiMapping.IsMirrored(v.Path, root)))
                .Select(g => g.ToList())
                .ToList();

        var merged = 0;
        // Groups hold only non-mirrored movies. They are bucketed by IdKey and then split by
        // PlaceKey, and null keys and single-item buckets are dropped. Example: three local copies
        // with key "tmdb:1", two 2D in library A and one in library B, yield one group (the A
        // pair). With sameLibrary false, this list is empty.
        for (var i = 0; i < groups.Count; i++)
        {
            // Cancellation is checked between groups only, so a group whose merge has started runs
            // until its next awaited update.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await MergeAsync(groups[i], cancellationToken).ConfigureAwait(false);
                merged++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets OperationCanceledException escape and end the run. Any other
                // failure is logged, is not counted, and the loop moves on to the next group.
                _logger.LogWarning(ex, "Better-Jellyfin: Versionen von {Name} konnten nicht zusammengeführt werden", groups[i][0].Name);
            }

            // Merging covers 0 to 90 percent. With 4 groups the reports are 22.5, 45, 67.5 and 90.
            // An empty list never enters the loop, so no division by zero occurs. The link phase
            // reports nothing until the final 100.
            progress.Report(90.0 * (i + 1) / groups.Count);
        }

        // Each link group shares one IdKey and holds at least one mirrored and one local movie.
        // The call below splits it into those two lists.
        foreach (var group in links)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (await LinkMirrorAsync(
                            group.Where(v => !(root != null && MultiMapping.IsMirrored(v.Path, root))).ToList(),
                            group.Where(v => root != null && MultiMapping.IsMirrored(v.Path, root)).ToList(),
                            cancellationToken)
                        .ConfigureAwait(false))
                {
                    // A link group is counted only when LinkMirrorAsync reports that the primary's
                    // alternate list grew.
                    merged++;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Better-Jellyfin: Versionen anderer Instanzen von {Name} konnten nicht angehängt werden", group[0].Name);
            }
        }

        if (merged > 0)
        {
            _logger.LogInformation("Better-Jellyfin: {Count} Filme mit mehreren Versionen zusammengeführt", merged);
        }

        progress.Report(100);
        return merged;
    }

    /// <summary>
    /// TMDB takes precedence over IMDB. Example: a copy with TMDB 123 gets "tmdb:123", while a copy
    /// carrying only IMDB tt5 gets "imdb:tt5", so those two never share a group. No id gives null,
    /// and the item is left out.
    /// </summary>
    private static string? IdKey(Video v)
    {
        var tmdb = v.GetProviderId(MetadataProvider.Tmdb);
        if (!string.IsNullOrEmpty(tmdb))
        {
            return "tmdb:" + tmdb;
        }

        var imdb = v.GetProviderId(MetadataProvider.Imdb);
        return string.IsNullOrEmpty(imdb) ? null : "imdb:" + imdb;
    }

    /// <summary>
    /// Only the first collection folder counts. Example: a 2D movie in a folder with Id g gives g
    /// in "N" format (32 hex digits, no hyphens) plus "|2d". A movie outside any collection folder
    /// yields null and is not merged.
    /// </summary>
    private string? PlaceKey(Video v)
    {
        var root = _library.GetCollectionFolders(v).FirstOrDefault();
        return root == null ? null : root.Id.ToString("N") + (v.Video3DFormat == null ? "|2d" : "|3d");
    }

    /// <summary>
    /// Returns true only when new entries were added to the primary's alternate versions. Mirrors
    /// are re-pointed and saved even when nothing new was added.
    /// </summary>
    private async Task<bool> LinkMirrorAsync(List<Video> locals, List<Video> mirrors, CancellationToken cancellationToken)
    {
        // The local with the most media sources wins. Ties go to 2D over 3D, then to the wider
        // default video stream.
        var primary = locals
            .Where(v => v.PrimaryVersionId == null)
            .OrderByDescending(v => v.MediaSourceCount)
            .ThenBy(v => v.Video3DFormat == null ? 0 : 1)
            .ThenByDescending(v => v.GetDefaultVideoStream()?.Width ?? 0)
            .FirstOrDefault();
        // With no candidate, nothing is written and the group is not counted.
        if (primary == null)
        {
            return false;
        }

        var alternates = primary.LinkedAlternateVersions.ToList();
        var changed = false;
        foreach (var mirror in mirrors)
        {
            // The mirror itself and every version it reports are offered. DistinctBy drops repeats
            // by Id, and the primary is excluded so it never lists itself.
            var pool = new List<Video> { mirror };
            pool.AddRange(mirror.GetAllVersions());
            foreach (var version in pool.DistinctBy(v => v.Id).Where(v => v.Id != primary.Id))
            {
                // Paths are compared case-insensitively, so an entry already present under
                // different casing is not added twice.
                if (!alternates.Any(a => string.Equals(a.Path, version.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    alternates.Add(new LinkedChild { Path = version.Path, ItemId = version.Id });
                    changed = true;
                }
            }

            // Each mirror points at the primary even when all its paths were already listed.
            mirror.SetPrimaryVersionId(primary.Id);
            await mirror.UpdateToRepositoryAsync(MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit, cancellationToken).ConfigureAwait(false);
        }

        // The primary is saved only when its list grew.
        if (changed)
        {
            primary.LinkedAlternateVersions = alternates.ToArray();
            await primary.UpdateToRepositoryAsync(MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit, cancellationToken).ConfigureAwait(false);
        }

        return changed;
    }

    /// <summary>
    /// Schaltet für Serienbibliotheken, die gespiegelte und lokale Ordner
    /// mischen, die ordnerübergreifende Seriengruppierung ein und zieht die
    /// Präsentationsschlüssel vorhandener Serien nach.
    /// </summary>
    private async Task GroupSharedSeries(string root, CancellationToken cancellationToken)
    {
        // Only TV libraries are changed. Their locations must include at least one mirrored path
        // or a path under the root, and at least one that is neither. Their ItemId must also
        // resolve to a CollectionFolder.
        foreach (var library in _library.GetVirtualFolders())
        {
            var locations = library.Locations ?? Array.Empty<string>();
            if (library.CollectionType != CollectionTypeOptions.tvshows
                || !locations.Any(l => MultiMapping.IsMirrored(l, root) || Uninstaller.Under(l, root))
                || !locations.Any(l => !MultiMapping.IsMirrored(l, root) && !Uninstaller.Under(l, root))
                || !Guid.TryParse(library.ItemId, out var folderId)
                || _library.GetItemById(folderId) is not CollectionFolder folder)
            {
                continue;
            }

            var options = folder.GetLibraryOptions();
            // Libraries that already have grouping on are skipped entirely, so their existing
            // series keys are not recomputed here.
            if (options.EnableAutomaticSeriesGrouping)
            {
                continue;
            }

            options.EnableAutomaticSeriesGrouping = true;
            folder.UpdateLibraryOptions(options);
            _logger.LogInformation(
                "Better-Jellyfin: Serien in {Library} werden jetzt über Ordner hinweg zusammengefasst",
                library.Name);

            // Vorhandene Serien, Staffeln und Folgen bekommen den neuen Schlüssel.
            var shows = _library
                .GetItemList(new InternalItemsQuery
                {
                    IncludeItemTypes = [BaseItemKind.Series],
                    AncestorIds = [folder.Id],
                    Recursive = true
                }).OfType<Series>().ToList();
            foreach (var show in shows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only series whose recomputed key differs are saved, and only their seasons and
                // episodes are queried and updated.
                var key = show.CreatePresentationUniqueKey();
                if (!string.Equals(key, show.PresentationUniqueKey, StringComparison.Ordinal))
                {
                    show.PresentationUniqueKey = key;
                    await show.UpdateToRepositoryAsync(
                            MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit,
                            cancellationToken)
                        .ConfigureAwait(false);

                    var children = _library.GetItemList(new InternalItemsQuery
                    {
                        IncludeItemTypes = [BaseItemKind.Season, BaseItemKind.Episode],
                        AncestorIds = [show.Id],
                        Recursive = true
                    });
                    foreach (var child in children)
                    {
                        // A season gets the series key and then a recomputed key of its own. An
                        // episode only gets the series key. Children already holding the new key
                        // are not written.
                        if (child is Season season && season.SeriesPresentationUniqueKey != key)
                        {
                            season.SeriesPresentationUniqueKey = key;
                            season.PresentationUniqueKey = season.CreatePresentationUniqueKey();
                            await season.UpdateToRepositoryAsync(
                                    MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit,
                                    cancellationToken)
                                .ConfigureAwait(false);
                        }
                        else if (child is Episode episode && episode.SeriesPresentationUniqueKey != key)
                        {
                            episode.SeriesPresentationUniqueKey = key;
                            await episode.UpdateToRepositoryAsync(
                                    MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit,
                                    cancellationToken)
                                .ConfigureAwait(false);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Löst gespiegelte Filme von nicht mehr vorhandenen Hauptversionen und
    /// entfernt Verweise auf gespiegelte Versionen, deren Datei fehlt.
    /// </summary>
    private async Task CleanMirrorLinks(string root, CancellationToken cancellationToken)
    {
        // Every non-virtual movie is scanned, including secondary versions, unlike the later merge
        // query.
        var items = _library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [BaseItemKind.Movie],
            Recursive = true,
            IsVirtualItem = false
        }).OfType<Video>().ToList();

        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (MultiMapping.IsMirrored(item.Path!, root))
            {
                // A mirrored movie whose primary id no longer resolves to an item is detached and
                // saved. Mirrored movies never have their own alternate lists pruned.
                if (item.PrimaryVersionId is { } pid && _library.GetItemById(pid) == null)
                {
                    item.SetPrimaryVersionId(null);
                    await item.UpdateToRepositoryAsync(
                            MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                continue;
            }

            if (item.LinkedAlternateVersions.Length == 0)
            {
                continue;
            }

            // Entries are kept if their path is empty, is not mirrored, or still exists on disk.
            // Only mirrored paths whose file is gone are dropped.
            var cleaned = item.LinkedAlternateVersions
                .Where(l => string.IsNullOrEmpty(l.Path)
                    || !MultiMapping.IsMirrored(l.Path, root)
                    || File.Exists(l.Path))
                .ToArray();
            // The item is saved only when at least one entry was removed.
            if (cleaned.Length != item.LinkedAlternateVersions.Length)
            {
                item.LinkedAlternateVersions = cleaned;
                await item.UpdateToRepositoryAsync(
                        MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Each item in the group becomes a secondary of one chosen primary. Its path and its own
    /// alternate entries are folded into the primary's list.
    /// </summary>
    private static async Task MergeAsync(List<Video> items, CancellationToken cancellationToken)
    {
        // Bevorzugt ein Exemplar, das schon mehrere Quellen hat; sonst eine
        // normale 2D-Videodatei mit der größten Breite.
        var primary = items.FirstOrDefault(v => v.MediaSourceCount > 1 && v.PrimaryVersionId == null) ??
            items.OrderBy(v => v.Video3DFormat == null && v.VideoType == MediaBrowser.Model.Entities.VideoType.VideoFile ? 0 : 1)
                .ThenByDescending(v => v.GetDefaultVideoStream()?.Width ?? 0)
                .First();

        // Starting from the primary's existing entries keeps versions linked by earlier runs. The
        // path checks below skip duplicates case-insensitively.
        var alternates = primary.LinkedAlternateVersions.ToList();
        foreach (var item in items.Where(i => !i.Id.Equals(primary.Id)))
        {
            // Each secondary is saved once here, and again below when its own alternate list is
            // cleared.
            item.SetPrimaryVersionId(primary.Id);
            await item.UpdateToRepositoryAsync(MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit, cancellationToken).ConfigureAwait(false);

            if (!alternates.Any(a => string.Equals(a.Path, item.Path, StringComparison.OrdinalIgnoreCase)))
            {
                alternates.Add(new LinkedChild { Path = item.Path, ItemId = item.Id });
            }

            // Entries the secondary already linked move to the primary, so no version is lost when
            // the secondary's list is emptied.
            foreach (var linked in item.LinkedAlternateVersions)
            {
                if (!alternates.Any(a => string.Equals(a.Path, linked.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    alternates.Add(linked);
                }
            }

            if (item.LinkedAlternateVersions.Length > 0)
            {
                item.LinkedAlternateVersions = Array.Empty<LinkedChild>();
                await item.UpdateToRepositoryAsync(MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit, cancellationToken).ConfigureAwait(false);
            }
        }

        // The primary is always saved, even when no new entries were added.
        primary.LinkedAlternateVersions = alternates.ToArray();
        await primary.UpdateToRepositoryAsync(MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit, cancellationToken).ConfigureAwait(false);
    }
}
