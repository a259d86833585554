using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Model.Entities;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

/// <summary>Release search across Sonarr, Radarr and Lidarr.</summary>
public static class MediaReleases
{
    /// <summary>Rejection reasons that only say a release is no upgrade over the existing file.</summary>
    private static readonly Regex UpgradeOnly = new(
        "existing file|meets cutoff|not an upgrade|does not allow upgrades|cutoff (already )?met|upgrade(s)? (is|are) not allowed|existing (movie|episode|track)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>TMDb of a Movie or its Series.</summary>
    /// <param name="i">The item.</param>
    /// <returns>The TMDb id.</returns>
    public static string? TmdbOf(BaseItem i)
        => i.GetProviderId(MetadataProvider.Tmdb);

    /// <summary>MusicBrainz release group id of an album.</summary>
    /// <param name="i">The item.</param>
    /// <returns>The MBID, or null.</returns>
    public static string? AlbumMbid(BaseItem i)
    {
        var id = i.GetProviderId(MetadataProvider.MusicBrainzReleaseGroup);
        // An empty provider id counts as missing, so callers only need to check for null.
        return id is { Length: > 0 } ? id : null;
    }

    /// <summary>Rejections caused only by an upgrade being refused are not blockers for a replacement.</summary>
    /// <param name="r">The release.</param>
    /// <returns>The release with the upgrade-only rejections lifted.</returns>
    public static ArrRelease Unblock(ArrRelease r)
    {
        // With no rejection reasons listed there is nothing to lift, so the release is returned
        // unchanged.
        if (!r.Rejected || r.Rejections.Count == 0)
        {
            return r;
        }

        // Only reasons matching UpgradeOnly are dropped. For example, ["Existing file meets
        // cutoff", "Size too large"] leaves ["Size too large"], so the release stays rejected. If
        // every reason matches, the list ends up empty.
        var left = r.Rejections.Where(x => !UpgradeOnly.IsMatch(x)).ToList();
        // When nothing was dropped, the same instance is returned. Otherwise a copy is made with
        // `with`, and Rejected is true only while some reason is left.
        return left.Count == r.Rejections.Count ? r : r with { Rejected = left.Count > 0, Rejections = left };
    }

    /// <summary>Why an item has no release search yet.</summary>
    /// <param name="item">The item.</param>
    /// <returns>The plain-language reason.</returns>
    public static string Unknown(BaseItem? item) => item switch
    {
        MusicAlbum => "Lidarr kennt dieses Album nicht. Nimm es in Lidarr auf, dann lassen sich hier andere Versionen suchen.",
        Movie => "Radarr kennt diesen Film nicht. Füge ihn in Radarr hinzu (oder wünsche ihn über Seerr), dann lassen sich hier andere Versionen suchen.",
        null => "Diesen Titel gibt es auf dem Server nicht mehr.",
        _ => "Sonarr kennt diese Serie oder Staffel nicht. Füge sie in Sonarr hinzu (oder wünsche sie über Seerr), dann lassen sich hier andere Versionen suchen.",
    };

    /// <summary>The Servarr behind an item.</summary>
    /// <param name="paths">Server paths.</param>
    /// <param name="item">A movie, an episode, a season or an album.</param>
    /// <param name="season">Season number (episodes).</param>
    /// <param name="wholeSeason">Search the entire season.</param>
    /// <param name="token">Cancel.</param>
    /// <returns>The found title and its release target, or null.</returns>
    public static async Task<ReleaseTarget?> FindTargetAsync(IApplicationPaths paths, BaseItem item, int? season, bool wholeSeason, CancellationToken token)
    {
        var settings = ArrStore.Read(paths);
        if (item is MusicAlbum album)
        {
            var mbid = AlbumMbid(album);
            // Lidarr is searched by the release group id alone, so an album without one never gets
            // a target.
            if (mbid is null)
            {
                return null;
            }

            // Servers are tried in configured order, and the first ready one that knows the album
            // wins.
            foreach (var server in settings.Lidarr.Where(s => s.Ready))
            {
                var api = new ArrApi("lidarr", server);
                var title = await api.FindMusicAsync(mbid, false, token).ConfigureAwait(false);
                if (title is not null)
                {
                    return new ReleaseTarget(api, title.Id, null, null, await api.AlbumFilesAsync(title.Id, token).ConfigureAwait(false));
                }
            }

            return null;
        }

        if (item is Movie movie)
        {
            foreach (var server in settings.Radarr.Where(s => s.Ready))
            {
                var api = new ArrApi("radarr", server);
                var title = await api.FindAsync(TmdbOf(movie), null, movie.Name, movie.ProductionYear, token).ConfigureAwait(false);
                if (title is not null)
                {
                    var file = await api.MovieFileAsync(title.Id, token).ConfigureAwait(false);
                    // A movie has at most one file, so the file list holds zero or one entry.
                    return new ReleaseTarget(api, title.Id, null, null, file.HasValue ? [file.Value] : []);
                }
            }

            return null;
        }

        Series? show;
        int? number = null;
        switch (item)
        {
            case Episode episode:
                show = episode.Series;
                // For episodes and seasons, the caller's season is replaced by the item's own
                // number. Only a Series item uses the season passed in.
                season = episode.ParentIndexNumber;
                // With wholeSeason the episode number is dropped, so the target below becomes
                // season-wide.
                number = wholeSeason ? null : episode.IndexNumber;
                // A single-episode search cannot go on without an episode number.
                if (!wholeSeason && number is null)
                {
                    return null;
                }

                break;
            case Season s:
                show = s.Series;
                season = s.IndexNumber;
                break;
            case Series direct:
                show = direct;
                break;
            default:
                return null;
        }

        // A series item with no season from the caller, or an episode or season without a number,
        // gives no target.
        if (show is null || season is null)
        {
            return null;
        }

        foreach (var server in settings.Sonarr.Where(s => s.Ready))
        {
            var api = new ArrApi("sonarr", server);
            var title = await api.FindAsync(TmdbOf(show), show.GetProviderId(MetadataProvider.Tvdb), show.Name, show.ProductionYear, token).ConfigureAwait(false);
            if (title is null)
            {
                continue;
            }

            // If the first server that knows the show lacks the episode, the result is null. No
            // further server is tried.
            if (number is not null)
            {
                var found = await api.EpisodeAsync(title.Id, season.Value, number.Value, token).ConfigureAwait(false);
                return found is null ? null : new ReleaseTarget(api, title.Id, found.Value.Episode, null, found.Value.File is { } f ? [f] : []);
            }

            // Season is set only on season-wide targets. ListAsync, ReplaceAsync and GrabAsync
            // branch on it.
            return new ReleaseTarget(api, title.Id, null, season, await api.SeasonFilesAsync(title.Id, season.Value, token).ConfigureAwait(false));
        }

        return null;
    }

    /// <summary>Releases for a title the server already knows.</summary>
    /// <param name="target">The target.</param>
    /// <param name="token">Cancel.</param>
    /// <returns>The releases.</returns>
    public static async Task<object> ListAsync(ReleaseTarget target, CancellationToken token)
    {
        var list = target.Season is { } s
            ? await target.Api.SeasonReleasesAsync(target.Title, s, token).ConfigureAwait(false)
            : await target.Api.ReleasesAsync(target.Title, target.Episode, token).ConfigureAwait(false);

        // The indexer count is asked for only when nothing was found. It stays null if releases
        // exist or the count request fails, and a failed count does not fail the listing.
        int? indexers = null;
        if (list.Count == 0)
        {
            try
            {
                indexers = await target.Api.SearchIndexerCountAsync(token).ConfigureAwait(false);
            }
            catch (ArrException)
            {
            }
        }

        // After Unblock, releases that are still rejected sort last, because false orders before
        // true. Ties go to higher score, then larger size.
        return new
        {
            ok = true,
            indexers,
            hasFile = target.Files.Count > 0,
            files = target.Files.Count,
            releases = list.Select(Unblock).OrderBy(r => r.Rejected).ThenByDescending(r => r.Score).ThenByDescending(r => r.Size).Select(r => new { guid = r.Guid, indexerId = r.IndexerId, title = r.Title, indexer = r.Indexer, size = r.Size, quality = r.Quality, languages = r.Languages, rejected = r.Rejected, rejections = r.Rejections, age = r.Age, seeders = r.Seeders, protocol = r.Protocol, score = r.Score }),
        };
    }

    /// <summary>Releases for an item Jellyfin knows.</summary>
    /// <param name="paths">Server paths.</param>
    /// <param name="item">The item.</param>
    /// <param name="season">Season number.</param>
    /// <param name="wholeSeason">All releases for the season.</param>
    /// <param name="token">Cancel.</param>
    /// <returns>The releases.</returns>
    public static async Task<object> ItemReleasesAsync(IApplicationPaths paths, BaseItem item, int? season, bool wholeSeason, CancellationToken token)
    {
        try
        {
            var target = await FindTargetAsync(paths, item, season, wholeSeason, token).ConfigureAwait(false);
            if (target is null)
            {
                var settings = ArrStore.Read(paths);
                // canAdd needs a ready server of the matching kind. Albums also need a release
                // group id, because AddAsync refuses them without one.
                var managed = item switch
                {
                    MusicAlbum => AlbumMbid(item) is not null && settings.Lidarr.Any(s => s.Ready),
                    Movie => settings.Radarr.Any(s => s.Ready),
                    Episode or Season or Series => settings.Sonarr.Any(s => s.Ready),
                    _ => false,
                };
                // Any item that is not an album or a movie is labelled Sonarr, even when managed
                // is false.
                return new { ok = false, message = Unknown(item), canAdd = managed, app = item is MusicAlbum ? "Lidarr" : item is Movie ? "Radarr" : "Sonarr" };
            }

            return await ListAsync(target, token).ConfigureAwait(false);
        }
        catch (ArrException caught)
        {
            // Only ArrException becomes an ok=false answer; any other exception reaches the
            // caller.
            return new { ok = false, message = caught.Message };
        }
    }

    /// <summary>Replace an item's file with a chosen release.</summary>
    /// <param name="target">The target.</param>
    /// <param name="guid">Release id.</param>
    /// <param name="indexerId">Indexer id.</param>
    /// <param name="title">Release title, for the message.</param>
    /// <param name="keepOld">Keep the current file.</param>
    /// <param name="token">Cancel.</param>
    /// <returns>What happened.</returns>
    public static async Task<string> ReplaceAsync(ReleaseTarget target, string guid, int? indexerId, string? title, bool keepOld, CancellationToken token)
    {
        // Grabbing needs both the release id and the indexer id. Without either, this falls
        // through to delete-and-search.
        if (!string.IsNullOrEmpty(guid) && indexerId is { } indexer)
        {
            // The grab runs before any delete, so a grab that throws leaves the current files in
            // place.
            await target.Api.GrabAsync(guid, indexer, token).ConfigureAwait(false);
            if (!keepOld)
            {
                foreach (var file in target.Files)
                {
                    await target.Api.DeleteFileAsync(file, token).ConfigureAwait(false);
                }
            }

            var name = (title ?? string.Empty).Trim();
            // Release titles longer than 150 characters are cut to 150 in the message.
            return "Neues Release wird geladen" + (name.Length > 0 ? ": " + (name.Length > 150 ? name[..150] : name) : string.Empty);
        }

        // Without a chosen release, the current files are always deleted, whatever keepOld says,
        // and then an automatic search runs.
        foreach (var file in target.Files)
        {
            await target.Api.DeleteFileAsync(file, token).ConfigureAwait(false);
        }

        if (target.Season is { } whole)
        {
            await target.Api.SearchSeasonAsync(target.Title, whole, token).ConfigureAwait(false);
        }
        else
        {
            await target.Api.SearchOneAsync(target.Title, target.Episode, token).ConfigureAwait(false);
        }

        // The message depends on the file list, so targets with no files, such as board cards,
        // never report a removal.
        return (target.Files.Count > 0 ? "Alte Datei entfernt, es" : "Es") + " wird automatisch nach einem anderen Release gesucht";
    }

    /// <summary>Add an item's series or movie to Sonarr or Radarr.</summary>
    /// <param name="paths">Server paths.</param>
    /// <param name="item">The episode, the series, the movie or the album.</param>
    /// <param name="token">Cancel.</param>
    /// <returns>Whether it worked, and the message.</returns>
    public static async Task<(bool Success, string Message)> AddAsync(IApplicationPaths paths, BaseItem item, CancellationToken token)
    {
        /* Only the title is added; nothing is downloaded. */
        if (item is MusicAlbum album)
        {
            var mbid = AlbumMbid(album);
            if (mbid is null)
            {
                return (false, "Das Album hat keine MusicBrainz-Kennung – Lidarr kann es so nicht aufnehmen.");
            }

            // Only the first ready Lidarr server is used.
            var server = ArrStore.Read(paths).Lidarr.FirstOrDefault(s => s.Ready);
            if (server is null)
            {
                return (false, "Lidarr ist nicht eingerichtet.");
            }

            try
            {
                await new ArrApi("lidarr", server).AddMusicAsync(mbid, false, token).ConfigureAwait(false);
                return (true, album.Name + " ist jetzt in Lidarr. Es wurde nichts heruntergeladen.");
            }
            catch (ArrException caught)
            {
                return (false, caught.Message);
            }
        }

        // Episodes and seasons add their whole series. Items of any other kind end here with the
        // reason from Unknown.
        BaseItem? title = item switch
        {
            Movie movie => movie,
            Episode episode => episode.Series,
            Season season => season.Series,
            Series series => series,
            _ => null,
        };
        if (title is null)
        {
            return (false, Unknown(item));
        }

        var settings = ArrStore.Read(paths);
        var movieTitle = title is Movie;
        // Only the first ready server of the matching kind is used.
        var server2 = (movieTitle ? settings.Radarr : settings.Sonarr).FirstOrDefault(s => s.Ready);
        if (server2 is null)
        {
            return (false, (movieTitle ? "Radarr" : "Sonarr") + " ist nicht eingerichtet.");
        }

        /* A movie sits in a folder of its own; a series is matched by its folder. */
        var folder = movieTitle ? Path.GetDirectoryName(title.Path) : title.Path;
        // Mirrored paths pass no folder names to the server.
        var mirrored = MultiMapping.IsMirrored(title.Path, MultiCatalogStore.MirrorRoot(paths));
        // Trailing separators are trimmed so GetFileName returns the last segment. For
        // "/media/movies/Film (2020)/film.mkv", the folder is "/media/movies/Film (2020)",
        // folderName is "Film (2020)" and parentName is "movies".
        var folderName = mirrored || string.IsNullOrEmpty(folder) ? null : Path.GetFileName(folder.TrimEnd('/', '\\'));
        var parentName = mirrored || string.IsNullOrEmpty(folder) ? null : Path.GetFileName(Path.GetDirectoryName(folder.TrimEnd('/', '\\')));
        try
        {
            var api = new ArrApi(movieTitle ? "radarr" : "sonarr", server2);
            var (added, existing) = await api.AddTitleAsync(TmdbOf(title), title.GetProviderId(MetadataProvider.Tvdb), folderName, parentName, token).ConfigureAwait(false);
            // If the server returns an empty title, Jellyfin's name is used instead.
            var name = added.Title.Length > 0 ? added.Title : title.Name;
            return (
                true,
                name + " ist jetzt in " + (movieTitle ? "Radarr" : "Sonarr") + (existing ? " (im vorhandenen Ordner)." : ".") + " Es wurde nichts heruntergeladen.");
        }
        catch (ArrException caught)
        {
            return (false, caught.Message);
        }
    }

    /// <summary>The Sonarr title behind a board card.</summary>
    /// <param name="paths">Server paths.</param>
    /// <param name="item">The card.</param>
    /// <param name="season">One season, or all of them.</param>
    /// <returns>The target, or null.</returns>
    public static ReleaseTarget? BoardTarget(IApplicationPaths paths, BoardItem item, int? season)
    {
        // Only Radarr and Sonarr cards that carry both an id and an instance id get a target.
        if (item.ArrId is not { } id || item.InstanceId is null || (item.Kind != "radarr" && item.Kind != "sonarr"))
        {
            return null;
        }

        // The server must be the card's own instance, and it must be ready.
        var server = ArrStore.Read(paths).Of(item.Kind).FirstOrDefault(s => s.Id == item.InstanceId && s.Ready);
        if (server is null)
        {
            return null;
        }

        var api = new ArrApi(item.Kind, server);
        if (item.Kind == "radarr")
        {
            // Board targets carry no file list, so ReplaceAsync deletes nothing for them.
            return new ReleaseTarget(api, id, null, null, []);
        }

        // Without a season, the card's first listed season is used. A card with no seasons gives
        // no target.
        var one = season ?? (item.Seasons.Count > 0 ? item.Seasons[0] : null);
        return one is { } number ? new ReleaseTarget(api, id, null, number, []) : null;
    }

    /// <summary>Grab one release the server found, or ask it to search again.</summary>
    /// <param name="target">The target.</param>
    /// <param name="guid">Release id, from a search just now.</param>
    /// <param name="indexerId">Indexer id.</param>
    /// <param name="title">Release title, for the message.</param>
    /// <param name="token">Cancel.</param>
    /// <returns>What happened.</returns>
    public static async Task<string> GrabAsync(ReleaseTarget target, string guid, int? indexerId, string? title, CancellationToken token)
    {
        // This works like ReplaceAsync, but no file is ever deleted.
        if (!string.IsNullOrEmpty(guid) && indexerId is { } indexer)
        {
            await target.Api.GrabAsync(guid, indexer, token).ConfigureAwait(false);
            var name = (title ?? string.Empty).Trim();
            return "Release wird geladen" + (name.Length > 0 ? ": " + (name.Length > 150 ? name[..150] : name) : string.Empty);
        }

        if (target.Season is { } season)
        {
            await target.Api.SearchSeasonAsync(target.Title, season, token).ConfigureAwait(false);
        }
        else
        {
            await target.Api.SearchOneAsync(target.Title, target.Episode, token).ConfigureAwait(false);
        }

        return "Es wird automatisch nach einem Release gesucht";
    }
}
