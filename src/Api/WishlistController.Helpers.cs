using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Querying;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Content wishes. A device asks, a person can refuse while the request is still
/// pending, and an admin or someone holding a grant decides.
/// </summary>
public partial class WishlistController : ControllerBase
{
    private static readonly Dictionary<string, string> IssueKinds = new()
    {
        ["video"] = "Bild",
        ["audio"] = "Ton",
        ["subtitle"] = "Untertitel",
        ["other"] = "Sonstiges",
    };

    // Ids found for a title, so each title is looked up only once.
    private static readonly ConcurrentDictionary<string, Ids> IdCache = new(StringComparer.OrdinalIgnoreCase);

    private static ((int Service, string Kind, string Tmdb)? Unwatch, int? Request) Forget(WishlistData data, WishItem item)
    {
        (int Service, string Kind, string Tmdb)? unwatch = null;
        int? request = null;
        if (item.SeerrWatch && item.Tmdb is not null
            && data.SeerrAccess.TryGetValue(item.UserId, out var access))
        {
            // Every type but "Series" is treated as a movie on the request service.
            unwatch = (access.SeerrId, item.Type == "Series" ? "tv" : "movie", item.Tmdb);
        }

        if (item.SeerrRequestId is int id
            && !data.Items.Any(x => !ReferenceEquals(x, item) && x.SeerrRequestId == id))
        {
            // No other wish points at this request any more, so it is ignored from
            // now on; the list keeps only the most recent entries.
            if (!data.SeerrIgnored.Contains(id)) data.SeerrIgnored.Add(id);
            // The list is capped at 1000 entries by dropping the oldest.
            if (data.SeerrIgnored.Count > 1000) data.SeerrIgnored.RemoveAt(0);
            // Only a request still pending is handed back to be withdrawn.
            request = item.SeerrState == "pending" ? id : null;
        }

        return (unwatch, request);
    }

    private void PurgeRejected(bool force = false)
    {
        var now = DateTime.UtcNow;
        if (!force)
        {
            // Runs at most once every 10 minutes unless forced.
            if (now.Ticks - Interlocked.Read(ref _lastPurge) < TimeSpan.FromMinutes(10).Ticks)
            {
                return;
            }
        }

        Interlocked.Exchange(ref _lastPurge, now.Ticks);
        var data = WishlistStore.Read(_paths);
        var days = data.RejectedKeepDays;
        // Read-only check first, so the store is only written when something has expired. Age
        // counts from Updated, or from Added when Updated is missing. A period of zero (the
        // default) or less turns deletion off.
        if (days <= 0 || !data.Items.Any(x => x.Status == "rejected"
            && (x.Updated ?? x.Added) < now.AddDays(-days)))
        {
            return;
        }

        var unwatch = new List<(int, string, string)>();
        var unask = new List<int>();
        WishlistStore.Update(_paths, fresh =>
        {
            fresh.Items.RemoveAll(x =>
            {
                // Checked again on the fresh data because the store may have changed since the
                // read above.
                if (x.Status != "rejected" || (x.Updated ?? x.Added) >= now.AddDays(-days))
                {
                    return false;
                }

                var (u, request) = Forget(fresh, x);
                if (u is not null) unwatch.Add(u.Value);
                if (request is not null) unask.Add(request.Value);
                return true;
            });
            return unask.Count;
        });
        // The request service is called only after the store update has finished.
        foreach (var (service, kind, tmdb) in unwatch)
        {
            SeerrWorker.Unwatch(_paths, service, kind, tmdb);
        }
        foreach (var request in unask)
        {
            SeerrWorker.Withdraw(_paths, request);
        }
    }

    /// <summary>
    /// Reader and editor together, the way readers and editors work for a folder
    /// in the file manager. Admins always may.
    /// </summary>
    private (bool Read, bool Write, bool Admin) Rights(WishlistData data, Caller me)
    {
        var seerr = SeerrWorker.Granted(_paths, data, me.Id);
        var write = me.Admin || data.Editors.Contains(me.Id) || seerr.CanManage;
        // Write implies read. Forwarders and readers get read only.
        return (write || seerr.CanView || data.Readers.Contains(me.Id) || data.Forwarders.Contains(me.Id), write, me.Admin);
    }

    private static object OptionsView(WishOptions o)
    {
        object Items(IEnumerable<WishOption> list) => list.Select(x => new { key = x.Key, label = x.Label }).ToList();

        return new
        {
            qualities = Items(o.Qualities),
            languages = Items(o.Languages),
            audio = Items(o.Audio),
            video = Items(o.Video),
            musicFormats = Items(o.MusicFormats),
        };
    }

    private static bool HasPrefs(WishItem i) => i.Quality is not null
        || i.Languages.Count > 0 || i.Audio.Count > 0 || i.Video.Count > 0 || i.MusicFormats.Count > 0;

    /// <summary>
    /// releaseSource, releaseChecked and seerrError are sent only to editors, otherwise null.
    /// </summary>
    private object View(WishItem i, bool edit = false) => new
    {
        id = i.Id, userId = i.UserId, userName = i.UserName, type = i.Type,
        title = i.Title, year = i.Year, imdb = i.Imdb, tmdb = i.Tmdb, tvdb = i.Tvdb, mbid = i.Mbid, artist = i.Artist,
        poster = i.Poster, overview = i.Overview, note = i.Note,
        messages = Messages(i),
        linked = i.TargetInstance is not null || i.OriginInstance is not null,
        quality = i.Quality, languages = i.Languages, audio = i.Audio, video = i.Video, musicFormats = i.MusicFormats, upgrade = i.Upgrade,
        seasons = i.Seasons,
        status = i.Status, reply = i.Reply, handledBy = i.HandledBy, added = i.Added, updated = i.Updated,
        seerrState = i.SeerrState, seerrRequestId = i.SeerrRequestId, seerr4k = i.Seerr4k,
        seerrImported = i.SeerrImported, seerrWatch = i.SeerrWatch, addSeasons = i.AddSeasons,
        releaseState = i.ReleaseState,
        releaseCinema = i.ReleaseCinema,
        releaseDigital = i.ReleaseDigital,
        releasePhysical = i.ReleasePhysical,
        releaseSource = edit ? i.ReleaseSource : null,
        releaseChecked = edit ? i.ReleaseChecked : null,
        notifyRelease = i.NotifyRelease,
        profileId = i.ProfileId, seerrAs = i.SeerrAs,
        seerrSent = i.SeerrSent, forApproval = i.ForApproval,
        seerrError = edit ? i.SeerrError : null,
        libraryId = FindItem(_library, i),
    };

    /// <summary>The library item that fulfils a wish, music by MusicBrainz id or name, the rest by provider id.</summary>
    internal static string FindItem(ILibraryManager library, WishItem i)
        => i.Type is "Album" or "Artist"
            ? FindMusic(library, i.Type, i.Mbid, i.Title, i.Artist)
            : FindInLibrary(library, i.Type, i.Imdb, i.Tmdb);

    private static string FindMusic(ILibraryManager library, string type, string mbid, string title, string artist)
    {
        var kind = type == "Artist" ? BaseItemKind.MusicArtist : BaseItemKind.MusicAlbum;
        if (!string.IsNullOrEmpty(mbid))
        {
            var key = type == "Artist" ? "MusicBrainzArtist" : "MusicBrainzReleaseGroup";
            var found = library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [kind],
                Recursive = true,
                IsVirtualItem = false,
                HasAnyProviderId = new Dictionary<string, string> { [key] = mbid },
                Limit = 1,
            }).FirstOrDefault();
            // The "N" format gives 32 hex digits without hyphens.
            if (found is not null) return found.Id.ToString("N");
        }

        // Names only, for requests made before MusicBrainz was asked for. A bare
        // name match would flag half the catalogue as finished, so an album also
        // has to carry one of the wanted artists.
        var candidate = library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [kind],
            Recursive = true,
            IsVirtualItem = false,
            Name = title,
            Limit = 20,
        }).FirstOrDefault(n => type == "Artist" || artist is null
            || n is MusicAlbum album && album.AlbumArtists.Any(a => artist.Contains(a, StringComparison.OrdinalIgnoreCase)));
        // An artist wish, or an album wish without artist, takes the first name hit. Only the
        // first 20 same-name items are checked, and null means none passed.
        return candidate?.Id.ToString("N");
    }

    private string FindInLibrary(string type, string imdb, string tmdb)
        => FindInLibrary(_library, type, imdb, tmdb);

    private static string FindInLibrary(ILibraryManager library, string type, string imdb, string tmdb)
    {
        // Any type other than "Series" is searched as a movie.
        var kind = type == "Series" ? BaseItemKind.Series : BaseItemKind.Movie;
        // IMDb is tried before TMDb, and the first hit wins.
        foreach (var (provider, value) in new[] { ("Imdb", imdb), ("Tmdb", tmdb) })
        {
            if (string.IsNullOrEmpty(value)) continue;
            var found = library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [kind],
                Recursive = true,
                IsVirtualItem = false,
                HasAnyProviderId = new Dictionary<string, string> { [provider] = value },
                Limit = 1,
            }).FirstOrDefault();
            if (found is not null) return found.Id.ToString("N");
        }

        return null;
    }

    // One wish per thing: kind and any of the ids being the same is the same wish,
    // an entry without IMDb and TMDb ids is told apart by title and year.
    private static bool Same(WishItem a, WishItem b)
    {
        if (a.Type != b.Type) return false;
        if (a.Mbid is not null && a.Mbid == b.Mbid) return true;
        if (a.Imdb is not null && a.Imdb == b.Imdb) return true;
        if (a.Tmdb is not null && a.Tmdb == b.Tmdb) return true;
        // Title and year decide only when a has neither IMDb nor TMDb id and the two do not carry
        // different MusicBrainz ids. The year must match exactly, including both being null.
        return a.Imdb is null && a.Tmdb is null && (a.Mbid is null || b.Mbid is null)
            && string.Equals(a.Title, b.Title, StringComparison.OrdinalIgnoreCase)
            && a.Year == b.Year;
    }

    private async Task<Ids> CompleteIdsAsync(bool series, Ids have, CancellationToken token)
    {
        // Nothing to look up when both ids are already there or neither is. Tvdb alone never
        // triggers a search.
        if ((have.Imdb is not null) == (have.Tmdb is not null)) return have;

        // The key names the kind and the id the search starts from, e.g. a series known only by
        // TMDb 123 gives "Series:tmdb:123". Tmdb wins when both exist.
        var key = (series ? "Series:" : "Movie:") + (have.Tmdb is not null ? $"tmdb:{have.Tmdb}" : $"imdb:{have.Imdb}");
        if (!IdCache.TryGetValue(key, out var found))
        {
            var ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (have.Tmdb is not null) ids["Tmdb"] = have.Tmdb;
            else ids["Imdb"] = have.Imdb;

            // Stops on the caller's token or after 6 seconds, whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(6));
            try
            {
                // Disabled providers are asked too, so a switched-off provider
                // still yields the missing id.
                var results = series
                    ? await _providers.GetRemoteSearchResults<Series, SeriesInfo>(
                        new RemoteSearchQuery<SeriesInfo>
                        {
                            SearchInfo = new SeriesInfo { ProviderIds = ids },
                            IncludeDisabledProviders = true,
                        }, cts.Token).ConfigureAwait(false)
                    : await _providers.GetRemoteSearchResults<Movie, MovieInfo>(
                        new RemoteSearchQuery<MovieInfo>
                        {
                            SearchInfo = new MovieInfo { ProviderIds = ids },
                            IncludeDisabledProviders = true,
                        }, cts.Token).ConfigureAwait(false);

                // Only keep what describes this very title, a search may return a
                // near miss before the right hit.
                var keep = results.Select(r => r.ProviderIds ?? new Dictionary<string, string>())
                    .ToList()
                    .Where(p => have.Tmdb is not null
                        ? p.GetValueOrDefault("Tmdb") == have.Tmdb
                        : string.Equals(p.GetValueOrDefault("Imdb"), have.Imdb, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Each id comes from the first kept result that carries it, so the three may stem
                // from different results.
                found = new Ids(
                    keep.Select(p => p.GetValueOrDefault("Imdb")).FirstOrDefault(v => !string.IsNullOrEmpty(v)),
                    keep.Select(p => p.GetValueOrDefault("Tmdb")).FirstOrDefault(v => !string.IsNullOrEmpty(v)),
                    keep.Select(p => p.GetValueOrDefault("Tvdb")).FirstOrDefault(v => !string.IsNullOrEmpty(v)));
                // Cached even when no result matched. Such a title then holds empty ids and is not
                // asked again while the process lives, since the backfill skips cached keys.
                IdCache[key] = found;
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
            {
                // Only cancellation by the caller propagates. A timeout or HTTP failure returns
                // the input unchanged and leaves the cache empty, so a later call tries again.
                if (token.IsCancellationRequested) throw;
                return have;
            }
        }

        // Ids the wish already had always win over those found.
        return new Ids(
            have.Imdb ?? found.Imdb,
            have.Tmdb ?? found.Tmdb,
            have.Tvdb ?? found.Tvdb);
    }

    // Fills in the ids wishes lack, so old entries can still be told apart from a
    // new request for the same film.
    private void BackfillLater(WishlistData data, Func<WishItem, bool> which)
    {
        // Only one backfill runs at a time. A call arriving while one is busy is dropped, not
        // queued.
        if (Interlocked.Exchange(ref _backfillBusy, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            // The busy flag is cleared in every case so the next call can start.
            try { await BackfillIdsAsync(data, which, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException) { }
            finally { Interlocked.Exchange(ref _backfillBusy, 0); }
        });
    }

    private async Task<WishlistData> BackfillIdsAsync(WishlistData data, Func<WishItem, bool> which, CancellationToken token)
    {
        // At most 8 wishes per run, only those with exactly one of IMDb and TMDb and not yet in
        // the cache.
        var batch = data.Items.Where(which)
            .Where(i => (i.Imdb is null) != (i.Tmdb is null))
            .Where(i => !IdCache.ContainsKey((i.Type == "Series" ? "Series:" : "Movie:") + (i.Tmdb is not null ? $"tmdb:{i.Tmdb}" : $"imdb:{i.Imdb}")))
            .Take(8).ToList();
        if (batch.Count == 0) return data;
        var done = await Task.WhenAll(batch.Select(async i =>
            (i.Id, ids: await CompleteIdsAsync(i.Type == "Series", new Ids(i.Imdb, i.Tmdb, i.Tvdb), token).ConfigureAwait(false))))
            .ConfigureAwait(false);
        // Only results that now hold both ids are written back.
        var changed = done.Where(d => d.ids.Imdb != null && d.ids.Tmdb != null).ToDictionary(d => d.Id, d => d.ids);
        if (changed.Count == 0) return data;
        // Applied to freshly read data and matched by wish id, so wishes removed or edited
        // meanwhile are not restored.
        return WishlistStore.Update(_paths, fresh =>
        {
            foreach (var i in fresh.Items)
            {
                if (!changed.TryGetValue(i.Id, out var ids)) continue;
                // ??= keeps ids set in the meantime. The IMDb id is lowercased so the exact
                // comparisons in Same match.
                i.Imdb ??= ImdbRe().IsMatch(ids.Imdb ?? "") ? ids.Imdb.ToLowerInvariant() : null;
                i.Tmdb ??= Digits(ids.Tmdb);
                i.Tvdb ??= Digits(ids.Tvdb);
            }
            return fresh;
        });
    }

    // The poster path stays whatever was asked for, only the renderings differ.
    private static string SmallPoster(string url) => url?.Replace("/t/p/original/", "/t/p/w342/", StringComparison.Ordinal);
    /// <summary>
    /// Trims, turns empty into null and cuts to max characters, e.g. Clip("  abc ", 2) gives "ab".
    /// </summary>
    private static string Clip(string s, int max) { s = s?.Trim(); return string.IsNullOrEmpty(s) ? null : s.Length <= max ? s : s[..max]; }
    /// <summary>
    /// Accepts only 1 to 12 digits, anything else becomes null.
    /// </summary>
    private static string Digits(string s) => s is not null && DigitsRe().IsMatch(s) ? s : null;
    [GeneratedRegex(@"\btt\d{5,10}\b", RegexOptions.IgnoreCase)] private static partial Regex ImdbRe();
    /// <summary>
    /// Captures a trailing year from 1800 to 2099 after a space, brackets optional, e.g. "Title
    /// (1999)" yields 1999.
    /// </summary>
    [GeneratedRegex(@"\s\(?((?:18|19|20)\d{2})\)?$")] private static partial Regex YearRe();
    [GeneratedRegex(@"^\d{1,12}$")] private static partial Regex DigitsRe();
}
