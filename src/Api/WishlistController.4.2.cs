using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class WishlistController : ControllerBase
{
    // Expired rejected requests used to linger until the next write.
    // Purge on every list/notify call, at most once every ten minutes: the full read is a JSON
    // parse, too heavy to run on every request of the very list it serves.
    private void PurgeRejected(bool force = false)
    {
        var now = DateTime.UtcNow;
        // The timestamp is set before the read, so concurrent callers inside the ten-minute window
        // return at once instead of each parsing the file; force bypasses the window.
        if (!force && now.Ticks - Interlocked.Read(ref _lastPurge) < TimeSpan.FromMinutes(10).Ticks) return;
        Interlocked.Exchange(ref _lastPurge, now.Ticks);
        var data = WishlistStore.Read(_paths);
        var days = data.RejectedKeepDays;
        // Cheap check on the read copy so the store lock is only taken when something has expired.
        if (!data.Items.Any(i => i.Status == "rejected" && i.Updated.HasValue
                && (now - i.Updated.Value).TotalDays > days)) return;
        var unwatch = new List<(int Id, string Type, string Tmdb)>();
        WishlistStore.Update(_paths, d =>
        {
            // Expired items are selected again inside the update, since the list may have changed
            // between the read and the lock.
            var expired = d.Items.Where(i => i.Status == "rejected" && i.Updated.HasValue
                                             && (now - i.Updated.Value).TotalDays > days).ToList();
            foreach (var i in expired)
            {
                // Only requests that were watched and carry a request id are queued for
                // unwatching, after the lock is released.
                if (i.SeerrWatch && i.SeerrRequestId.HasValue)
                    unwatch.Add((i.SeerrRequestId.Value, i.Type, i.Tmdb ?? i.Imdb ?? ""));
                d.Items.Remove(i);
            }
            // The removal happens in the loop above, so this normally removes nothing further and
            // returns the count left to remove.
            return d.Items.RemoveAll(i => i.Status == "rejected" && i.Updated.HasValue
                                          && (now - i.Updated.Value).TotalDays > days);
        });
        // Don't leave a watchlist entry pointing at a request we just deleted.
        foreach (var (id, type, tmdb) in unwatch) SeerrWorker.Unwatch(_paths, id, type, tmdb);
    }

    private (bool See, bool Manage, bool Admin) Rights(WishlistData data, Caller me)
    {
        // Rights granted through the Seerr side count as well as the lists kept in the wishlist
        // data.
        var (reader, forwarder) = SeerrWorker.Granted(_paths, data, me.Id);
        // Forwarders may manage; admins and editors always may.
        var manage = me.Admin || data.Editors.Contains(me.Id) || forwarder;
        // Anyone who may manage may also see; readers and listed forwarders may only see.
        return (manage || reader || data.Readers.Contains(me.Id) || data.Forwarders.Contains(me.Id), manage, me.Admin);
    }

    // Picker lists: key and label per option.
    private static object OptionsView(WishOptions o) => new
    {
        qualities = o.Qualities.Select(x => new { x.Key, x.Label }).ToList(),
        languages = o.Languages.Select(x => new { x.Key, x.Label }).ToList(),
        audio = o.Audio.Select(x => new { x.Key, x.Label }).ToList(),
        video = o.Video.Select(x => new { x.Key, x.Label }).ToList(),
        musicFormats = o.MusicFormats.Select(x => new { x.Key, x.Label }).ToList(),
    };

    private static bool HasPrefs(WishItem i) => i.Quality != null || i.Languages.Count > 0
                                                || i.Audio.Count > 0 || i.Video.Count > 0 || i.MusicFormats.Count > 0;

    /// <summary>
    /// Release source, release check time and Seerr error are sent only in edit view and are null
    /// otherwise.
    /// </summary>
    private object View(WishItem i, bool edit = false) => new
    {
        id = i.Id, userId = i.UserId, userName = i.UserName, type = i.Type, title = i.Title,
        year = i.Year, imdb = i.Imdb, tmdb = i.Tmdb, tvdb = i.Tvdb, mbid = i.Mbid, artist = i.Artist,
        poster = i.Poster, overview = i.Overview, note = i.Note, messages = Messages(i),
        linkable = i.TargetInstance != null || i.OriginInstance != null,
        quality = i.Quality, languages = i.Languages, audio = i.Audio, video = i.Video,
        musicFormats = i.MusicFormats, upgrade = i.Upgrade, seasons = i.Seasons, status = i.Status,
        reply = i.Reply, handledBy = i.HandledBy, added = i.Added, updated = i.Updated,
        seerrState = i.SeerrState, seerrRequestId = i.SeerrRequestId, seerr4k = i.Seerr4k,
        seerrImported = i.SeerrImported, seerrWatch = i.SeerrWatch, addSeasons = i.AddSeasons,
        releaseState = i.ReleaseState, releaseCinema = i.ReleaseCinema, releaseDigital = i.ReleaseDigital,
        releasePhysical = i.ReleasePhysical, releaseSource = edit ? i.ReleaseSource : null,
        releaseChecked = edit ? i.ReleaseChecked : null, notifyRelease = i.NotifyRelease,
        profileId = i.ProfileId, seerrAs = i.SeerrAs, seerrSent = i.SeerrSent,
        forApproval = i.ForApproval, seerrError = edit ? i.SeerrError : null,
        inLibrary = FindItem(_library, i),
    };

    // The library item's id when the server already has it, null otherwise.
    internal static string? FindItem(ILibraryManager library, WishItem i) =>
        i.Type == "Album" || i.Type == "Artist"
            ? FindMusic(library, i.Type, i.Mbid, i.Title, i.Artist)
            : FindInLibrary(library, i.Type, i.Imdb, i.Tmdb);

    private static string? FindMusic(ILibraryManager library, string type, string? mbid, string title, string? artist)
    {
        var itemType = type == "Artist" ? BaseItemKind.MusicArtist : BaseItemKind.MusicAlbum;
        // A MusicBrainz ID is tried first; the name search below is the fallback when it is
        // missing or finds nothing.
        if (!string.IsNullOrEmpty(mbid))
        {
            var hit = library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [itemType], Recursive = true, IsVirtualItem = false,
                HasAnyProviderId = new Dictionary<string, string>
                    { [type == "Artist" ? "MusicBrainzArtist" : "MusicBrainzReleaseGroup"] = mbid },
                Limit = 1,
            }).FirstOrDefault();
            if (hit != null) return hit.Id.ToString("N");
        }
        // No MBID match: by name, and for albums the artist has to fit.
        var byName = library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [itemType], Recursive = true, IsVirtualItem = false, Name = title, Limit = 20,
        }).FirstOrDefault(n => type == "Artist" || artist == null
                               || n is MusicAlbum a && a.AlbumArtists.Any(a => artist.Contains(a, StringComparison.OrdinalIgnoreCase)));
        return byName?.Id.ToString("N");
    }

    private async Task<ActionResult<object>> SearchMusicAsync(string term, bool artist, CancellationToken token)
    {
        var mbType = artist ? MusicBrainz.Type.Artist : MusicBrainz.Type.Album;
        var results = (await MusicBrainz.Search(mbType, term, token)).Select(r => new
        {
            tmdb = (string?)null, imdb = (string?)null, title = r.Title, year = r.Year,
            overview = r.Detail == null ? null : string.Join(" · ", r.Detail.Split('\u001f').Select(Uri.UnescapeDataString)),
            poster = r.Cover, type = artist ? "Artist" : "Album", qualities = new string?[0], seasons = new int[0],
            mbid = r.Mbid, artist = r.Artist, choosable = false,
        }).ToList();
        // Only album searches offer the FLAC preset; artist searches get an empty preset list.
        return Ok(new { results, presets = artist ? new object[0] : [new { key = Lidarr.Flac, label = LidarrSetup.FlacGroup }] });
    }

    // Does this item already exist in the library? By provider IDs.
    private string? FindInLibrary(string type, string? imdb, string? tmdb) => FindInLibrary(_library, type, imdb, tmdb);
    private static string? FindInLibrary(ILibraryManager library, string type, string? imdb, string? tmdb)
    {
        // IMDb is tried before TMDb; the first hit wins and empty IDs are skipped.
        foreach (var (key, value) in new[] { ("Imdb", imdb), ("Tmdb", tmdb) })
        {
            if (string.IsNullOrEmpty(value)) continue;
            // Anything that isn't "Series" is searched as a movie.
            var match = library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [type == "Series" ? BaseItemKind.Series : BaseItemKind.Movie],
                Recursive = true, IsVirtualItem = false,
                HasAnyProviderId = new Dictionary<string, string> { [key] = value! },
                Limit = 1,
            }).FirstOrDefault();
            if (match != null) return match.Id.ToString("N");
        }
        return null;
    }

    /// <summary>
    /// Title and year are compared only when the first item has neither IMDb nor TMDb, so two items
    /// with different provider IDs never count as the same through the title.
    /// </summary>
    private static bool Same(WishItem a, WishItem b) =>
        a.Type == b.Type && (
            (a.Mbid != null && a.Mbid == b.Mbid) ||
            (a.Imdb != null && a.Imdb == b.Imdb) ||
            (a.Tmdb != null && a.Tmdb == b.Tmdb) ||
            (a.Imdb == null && a.Tmdb == null && (a.Mbid == null || b.Mbid == null)
             && string.Equals(a.Title, b.Title, StringComparison.OrdinalIgnoreCase) && a.Year == b.Year));

    // Series/movie entries picked from Seerr have no Tvdb: Seerr then files it to any item
    // sharing the title. Complete the IDs through the Jellyfin
    // providers (cached) before the Seerr call; it goes back without them, no matter what broke.
    private sealed partial record Ids
    {
        public Ids(string? Imdb, string? Tmdb, string? Tvdb)
        {
            this.Imdb = Imdb;
            this.Tmdb = Tmdb;
            this.Tvdb = Tvdb;
        }
    }
    private static readonly ConcurrentDictionary<string, Ids> IdCache = new(StringComparer.OrdinalIgnoreCase);

    private async Task<Ids> CompleteIdsAsync(bool series, Ids have, CancellationToken token)
    {
        // Only a half-known pair is looked up: with both IMDb and TMDb set there is nothing to
        // fill, with neither there is nothing to search by.
        if (have.Imdb != null && have.Tmdb != null || have.Imdb == null && have.Tmdb == null) return have;
        // Cache key prefers TMDb, e.g. "Movie:tmdb:603"; BackfillIdsAsync builds the same string
        // to skip entries already looked up, so both must change together.
        var key = (series ? "Series:" : "Movie:") + (have.Tmdb != null ? "tmdb:" + have.Tmdb : "imdb:" + have.Imdb);
        if (!IdCache.TryGetValue(key, out var found))
        {
            var probe = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (have.Tmdb != null) probe["Tmdb"] = have.Tmdb;
            else probe["Imdb"] = have.Imdb!;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Six seconds caps the provider search on top of the caller's token, so a slow
            // provider costs at most that long per entry.
            cts.CancelAfter(TimeSpan.FromSeconds(6));
            try
            {
                var results = series
                    ? await _providers.GetRemoteSearchResults<Series, SeriesInfo>(new RemoteSearchQuery<SeriesInfo>
                        { SearchInfo = new SeriesInfo { ProviderIds = probe }, IncludeDisabledProviders = true }, cts.Token).ConfigureAwait(false)
                    : (System.Collections.Generic.IEnumerable<MediaBrowser.Model.Providers.RemoteSearchResult>?)
                        await _providers.GetRemoteSearchResults<Movie, MovieInfo>(new RemoteSearchQuery<MovieInfo>
                            { SearchInfo = new MovieInfo { ProviderIds = probe }, IncludeDisabledProviders = true }, cts.Token).ConfigureAwait(false);
                // Results are kept only when they carry the very ID that was probed, so a loose
                // title match from a provider cannot donate IDs of another title.
                var got = results!.Select(r => r.ProviderIds ?? []).ToList()
                    .Where(p => have.Tmdb != null ? p.GetValueOrDefault("Tmdb") == have.Tmdb
                                                   : string.Equals(p.GetValueOrDefault("Imdb"), have.Imdb, StringComparison.OrdinalIgnoreCase)).ToList();
                found = new Ids(got.Select(p => p.GetValueOrDefault("Imdb")).FirstOrDefault(v => !string.IsNullOrEmpty(v)),
                                got.Select(p => p.GetValueOrDefault("Tmdb")).FirstOrDefault(v => !string.IsNullOrEmpty(v)),
                                got.Select(p => p.GetValueOrDefault("Tvdb")).FirstOrDefault(v => !string.IsNullOrEmpty(v)));
                // The result is cached even when nothing was found, so a miss is not retried for
                // the life of the process.
                IdCache[key] = found;
            }
            // The resolver query dies on closed pooled connections and on timeouts, the same way the
            // others do: a lookup is never worth the request.
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
            {
                // When the caller itself cancelled, the cancellation propagates; only the local
                // timeout or a connection failure falls back to the IDs already held.
                if (token.IsCancellationRequested) throw;
                return have;
            }
        }
        // IDs already held always win over looked-up ones; lookups only fill gaps.
        return new Ids(have.Imdb ?? found.Imdb, have.Tmdb ?? found.Tmdb, have.Tvdb ?? found.Tvdb);
    }

    // Entries stored before we kept all three (or from a bare link) reach Seerr with
    // no Tvdb: bare TMDb for a show, bare IMDb for a movie, which the Seerr
    // filed to any media sharing the title.
    //
    // Complete the IDs in the background once per notification, with parallelism bounded to keep
    // remote-search traffic light. Writes back under the store lock; a batch list beats touching
    // the file one item at a time: the lock gets taken once.
    private void BackfillLater(WishlistData data, Func<WishItem, bool> which)
    {
        // Only one backfill runs at a time; a call while one is busy is dropped, not queued, and
        // the flag is cleared in the finally below.
        if (Interlocked.Exchange(ref _backfillBusy, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try { await BackfillIdsAsync(data, which, CancellationToken.None).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (HttpRequestException) { }     // a provider search dies on a sleeping pooled connection, like every lookup
            catch (IOException) { }              // one failed fill-in must never end the app
            finally { Interlocked.Exchange(ref _backfillBusy, 0); }
        });
    }

    private async Task<WishlistData> BackfillIdsAsync(WishlistData data, Func<WishItem, bool> which, CancellationToken token)
    {
        // Each run handles at most eight entries that have exactly one of IMDb or TMDb and no
        // cached lookup yet, so later notifications pick up the rest.
        var todo = data.Items.Where(which).Where(i => (i.Imdb == null) != (i.Tmdb == null))
            .Where(i => !IdCache.ContainsKey((i.Type == "Series" ? "Series:" : "Movie:")
                                               + (i.Tmdb != null ? "tmdb:" + i.Tmdb : "imdb:" + i.Imdb))).Take(8).ToList();
        if (todo.Count == 0) return data;
        var done = await Task.WhenAll(todo.Select(async i =>
        {
            // The id is captured before the await so results can be matched against the fresh list
            // read under the lock.
            var id = i.Id;
            var got = await CompleteIdsAsync(i.Type == "Series", new Ids(i.Imdb, i.Tmdb, i.Tvdb), token).ConfigureAwait(false);
            return (Id: id, Got: got);
        })).ConfigureAwait(false);
        // Only entries whose lookup now carries both IMDb and TMDb are written back.
        var changed = done.Where(d => d.Got.Imdb != null && d.Got.Tmdb != null).ToDictionary(d => d.Id, d => d.Got);
        if (changed.Count == 0) return data;
        // The list seen at load isn't what gets saved: apply to the fresh one under the lock.
        return WishlistStore.Update(_paths, fresh =>
        {
            // Entries removed since the load simply find no match here and are skipped.
            foreach (var i in fresh.Items) if (changed.TryGetValue(i.Id, out var g))
            {
                // Only empty fields are filled, and only with values of the right shape: an IMDb
                // ID like "tt0133093" stored in lower case, TMDb and TVDB as 1 to 12 digits.
                i.Imdb ??= g.Imdb is { } x && ImdbRe().IsMatch(x) ? x.ToLowerInvariant() : null;
                i.Tmdb ??= Digits(g.Tmdb);
                i.Tvdb ??= Digits(g.Tvdb);
            }
            return fresh;
        });
    }

    // TMDb has poster sizes up to w1280/original: a screensaver wants every pixel, a small card wants a 342 wide poster.
    private static string? SmallPoster(string? url) => url?.Replace("/t/p/original/", "/t/p/w342/", System.StringComparison.Ordinal);
    /// <summary>
    /// Trims first, so whitespace-only input becomes null; longer text is cut to max characters.
    /// </summary>
    private static string? Clip(string? s, int max) { s = s?.Trim(); return string.IsNullOrEmpty(s) ? null : s.Length <= max ? s : s[..max]; }
    private static string? Digits(string? s) => s != null && DigitsRe().IsMatch(s) ? s : null;

    // A search result's year is a label, and providers give it as one and as whole release dates.
    [GeneratedRegex(@"\btt\d{5,10}\b", RegexOptions.IgnoreCase)] private static partial Regex ImdbRe();
    /// <summary>
    /// Matches a trailing year from 1800 to 2099 after a space, with or without brackets, e.g.
    /// "Alien (1979)" gives 1979.
    /// </summary>
    [GeneratedRegex(@"\s\(?((?:18|19|20)\d{2})\)?$")] private static partial Regex YearRe();
    [GeneratedRegex("^\\d{1,12}$")] private static partial Regex DigitsRe();

    // Same dictionary on backend and panel: the single source of truth for the issue kinds.
    private static readonly Dictionary<string, string> IssueKinds = new()
    {
        ["video"] = "Bild", ["audio"] = "Ton", ["subtitle"] = "Untertitel", ["other"] = "Sonstiges",
    };

    // Board: cached notes with their read time, and the list the background worker last read.
    private static readonly SemaphoreSlim NotesGate = new(1, 1);
    private static (DateTime At, Dictionary<string, BoardItem> Meta) _notes = (DateTime.MinValue, []);
    private static IReadOnlyList<BoardItem> _board = [];

    // Same cap as /live: the SABnzbd endpoint persists a key into the config and must not be hammered from phones.
    private static readonly SemaphoreSlim SabGate = new(1, 1);
    private static (DateTime At, SabStatus[] Rows) _sabLive = (DateTime.MinValue, []);

    /// <summary>
    /// The key falls back from TMDb to TVDB to MusicBrainz; an item with none of them gets a key
    /// ending in the colon alone.
    /// </summary>
    internal static string ItemKey(WishItem i) => i.Type + ":" + (i.Tmdb ?? i.Tvdb ?? i.Mbid);
}
