using System;
using System.Collections.Generic;
using System.IO;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using Jellyfin.Data.Enums;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

/// <summary>
/// Looks things up in the LOCAL Jellyfin library — the source of every "already
/// in library" check, on every surface. Because it asks Jellyfin itself it finds
/// what a library scan added, which a request store can never see.
/// </summary>
public sealed record LibraryHit(
    string? LocalId,
    bool Mirrored,
    IReadOnlyList<string> Origins);

/// <summary>
/// Counts of a library's contents. `Movies`, `Series` and `Episodes` are the
/// titles of the type NOT mounted through the plugin; `Mirrored*` is the share
/// that came through the plugin. `Albums` and `Artists` count everything of the
/// type in Jellyfin.
/// </summary>
public sealed record LibraryCounts(
    int Movies,
    int Series,
    int Episodes,
    int Albums,
    int Artists,
    int MirroredMovies,
    int MirroredSeries,
    int MirroredEpisodes);

public static class MediaLibrary
{
    /// <summary>
    /// Only the reads and writes of _counts take this lock. The count queries run outside it, so
    /// two callers can both recompute, and the later write wins.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The default tuple has a null Value, so the first call always computes.
    /// </summary>
    private static (DateTime When, LibraryCounts? Value) _counts;

    private static bool Mirrored(IApplicationPaths paths, BaseItem item)
        => MultiMapping.IsMirrored(item.Path, MultiCatalogStore.MirrorRoot(paths));

    /// <summary>
    /// The local item for a movie / series / artist / album, matched by ANY of
    /// the external ids in the request — TVDb before TMDb for a series (the
    /// request key can be either).
    /// </summary>
    public static LibraryHit Find(
        ILibraryManager library, IApplicationPaths paths,
        string type, string? tmdb, string? tvdb, string? mbid)
    {
        // Any type other than Movie, Series or Artist is looked up as an album by its MusicBrainz
        // release group.
        var (kind, ids) = type switch
        {
            "Movie" => (BaseItemKind.Movie, new[] { ("Tmdb", tmdb) }),
            "Series" => (BaseItemKind.Series, new[] { ("Tvdb", tvdb), ("Tmdb", tmdb) }),
            "Artist" => (BaseItemKind.MusicArtist, new[] { (MetadataProvider.MusicBrainzArtist.ToString(), mbid) }),
            _ => (BaseItemKind.MusicAlbum, new[] { (MetadataProvider.MusicBrainzReleaseGroup.ToString(), mbid) }),
        };
        string? local = null;
        var mirrored = false;
        var origins = new List<string>();

        foreach (var (provider, id) in ids)
        {
            // Empty ids are skipped. If every id is empty, the hit has no local id, is not
            // mirrored and has no origins.
            if (string.IsNullOrEmpty(id)) continue;
            // Only the first ten matches per provider id are examined.
            foreach (var item in library.GetItemList(new InternalItemsQuery
                     {
                         IncludeItemTypes = new[] { kind },
                         Recursive = true,
                         IsVirtualItem = false,
                         HasAnyProviderId = new Dictionary<string, string> { [provider] = id },
                         Limit = 10,
                     }))
            {
                if (Mirrored(paths, item))
                {
                    // The prefix "bj-origin-" has 10 characters, so "bj-origin-x" adds "x". A
                    // source shared by several matched items is added once.
                    mirrored = true;
                    // A movie merged from several sources: the tag carries the
                    // group's sources, so the client can offer the other quality.
                    foreach (var tag in item.Tags ?? Array.Empty<string>())
                        if (tag.StartsWith("bj-origin-", StringComparison.Ordinal)
                            && !origins.Contains(tag[10..]))
                            origins.Add(tag[10..]);
                }
                else
                {
                    // The first non-mirrored match wins. "N" formats the id as 32 hex digits with
                    // no hyphens.
                    local ??= item.Id.ToString("N");
                }
            }
            // The search stops at the first provider id that matched anything. A series found by
            // TVDb never queries TMDb, so origins from a TMDb match are not gathered.
            if (local is not null || mirrored) break;
        }
        return new LibraryHit(local, mirrored, origins);
    }

    /// <summary>
    /// With no ancestor, the count covers the whole library.
    /// </summary>
    private static int Count(ILibraryManager library, BaseItemKind kind, Guid? under = null)
        => library.GetCount(new InternalItemsQuery
        {
            IncludeItemTypes = new[] { kind },
            Recursive = true,
            IsVirtualItem = false,
            AncestorIds = under is { } id ? new[] { id } : Array.Empty<Guid>(),
        });

    /// <summary>The folder node for a mirror path, or `null` when Jellyfin has
    /// not imported it (yet).</summary>
    private static Guid? Folder(ILibraryManager library, string path)
    {
        try
        {
            // A folder missing on disk, or one Jellyfin has not indexed, yields null and is
            // counted as zero.
            return Directory.Exists(path) ? library.FindByPath(path, true)?.Id : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Filesystem and path errors are treated like a folder that has not been imported.
            return null;
        }
    }

    /// <summary>
    /// Every Jellyfin title NOT mounted through the plugin, plus everything that
    /// is — indexed COUNT queries, the mirrored ones under the mirror folders.
    /// A mirror folder Jellyfin has not imported yet counts as empty. The result
    /// is cached for a minute.
    /// </summary>
    public static LibraryCounts? Counts(ILibraryManager library, IApplicationPaths paths)
    {
        lock (Gate)
            if (_counts.Value is { } hit && DateTime.UtcNow - _counts.When < TimeSpan.FromMinutes(1))
                return hit;

        var root = MultiCatalogStore.MirrorRoot(paths);
        var movies = Folder(library, Path.Combine(root, "Movies"));
        var shows = Folder(library, Path.Combine(root, "Shows"));
        // Episodes live inside the Shows tree: no dedicated folder, so every
        // episode under that tree counts as mirrored.
        var mirroredMovies = movies is { } m ? Count(library, BaseItemKind.Movie, m) : 0;
        var mirroredSeries = shows is { } s ? Count(library, BaseItemKind.Series, s) : 0;
        var mirroredEpisodes = shows is { } sh ? Count(library, BaseItemKind.Episode, sh) : 0;
        // The totals and mirrored counts come from separate queries, so the library can change
        // between them. The clamp keeps a total of 5 with 6 mirrored at 0 instead of -1.
        var value = new LibraryCounts(
            Movies: Math.Max(0, Count(library, BaseItemKind.Movie) - mirroredMovies),
            Series: Math.Max(0, Count(library, BaseItemKind.Series) - mirroredSeries),
            Episodes: Math.Max(0, Count(library, BaseItemKind.Episode) - mirroredEpisodes),
            Albums: Count(library, BaseItemKind.MusicAlbum),
            Artists: Count(library, BaseItemKind.MusicArtist),
            MirroredMovies: mirroredMovies,
            MirroredSeries: mirroredSeries,
            MirroredEpisodes: mirroredEpisodes);
        lock (Gate)
            _counts = (DateTime.UtcNow, value);
        return value;
    }
}
