using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Client for Radarr, Sonarr and Lidarr: whether a title is known, whether a file is already on disk,
/// the queue, history and health, adding titles, searches, manual imports and, on request,
/// switching the quality profile.
///
/// Error messages are complete sentences for the user, and none of them contains the API key.
///
/// One client serves all three daemons. They speak the same protocol: same paths, same header,
/// same JSON. What differs - the API version, the title entity and the parameter names - is
/// decided by <see cref="Movies"/> and <see cref="Music"/>.
/// </summary>
public sealed class ArrApi
{
    // One client for every request. Redirects are refused outright rather than followed: the URL
    // has already been checked, and a redirect to another address would otherwise slip past that check.
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    })
    {
        Timeout = Timeout.InfiniteTimeSpan // every call carries its own deadline; one shared one would cut the search off
    };

    private readonly ArrServer _server;
    private readonly string _kind; // "radarr", "sonarr" or "lidarr"

    // Lidarr is Sonarr's twin and speaks the same protocol under /api/v1.
    private bool Movies => this._kind == "radarr";
    private bool Music => this._kind == "lidarr";
    /// <summary>
    /// Any kind other than exactly "radarr" or "lidarr" is handled as Sonarr, including "Radarr"
    /// with a capital or an empty string.
    /// </summary>
    private string App => this.Movies ? "Radarr" : this.Music ? "Lidarr" : "Sonarr";

    public ArrApi(string kind, ArrServer server)
    {
        this._kind = kind;
        this._server = server;
    }

    /// <summary>
    /// Calls system/status: returns the version on success,
    /// throws <see cref="ArrException"/> otherwise.
    /// </summary>
    public async Task<string> CheckAsync(CancellationToken token)
    {
        var status = await this.CallAsync(HttpMethod.Get, "system/status", null, token, 8).ConfigureAwait(false);
        var name = Text(status, "appName");

        // an application name, not a bare 200: other servers answer too
        if (status.ValueKind != JsonValueKind.Object || name.Length == 0)
            throw new ArrException("Unter dieser Adresse antwortet kein " + this.App + ".");

        // another daemon at this address is the wrong server
        if (!name.Equals(this.App, StringComparison.OrdinalIgnoreCase))
            throw new ArrException("Unter dieser Adresse antwortet " + name + ", nicht " + this.App + ".");

        // The version may be empty where the status names none. Success is decided by the
        // application name alone.
        return Text(status, "version");
    }

    // The endpoint lists the head of the queue. It is read once, not per row of the table.
    public async Task<List<ArrQueueRow>> QueueAsync(CancellationToken token)
    {
        // Only the first 200 queue rows are read, and rows beyond them never appear. The include
        // flags ask for unknown items and for the owner objects that ReadRow reads.
        var path = this.Movies ? "queue?page=1&pageSize=200&includeUnknownMovieItems=true&includeMovie=true"
            : this.Music ? "queue?page=1&pageSize=200&includeUnknownArtistItems=true&includeArtist=true&includeAlbum=true"
            : "queue?page=1&pageSize=200&includeUnknownSeriesItems=true&includeSeries=true&includeEpisode=true";
        var answer = await this.CallAsync(HttpMethod.Get, path, null, token, 8).ConfigureAwait(false);
        // An answer without a records array, an empty body included, is taken as the wrong server
        // rather than an empty queue.
        if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty("records", out var records)
            || records.ValueKind != JsonValueKind.Array)
            throw new ArrException("Unter dieser Adresse antwortet kein " + this.App + ".");

        return records.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.Object).Select(this.ReadRow).ToList();
    }

    private ArrQueueRow ReadRow(JsonElement r)
    {
        // A missing owner or episode leaves default, and every read from them below first checks
        // ValueKind.
        var owner = r.TryGetProperty(this.Movies ? "movie" : this.Music ? "album" : "series", out var o)
            && o.ValueKind == JsonValueKind.Object ? o : default;
        var episode = r.TryGetProperty("episode", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;

        // why a download is stuck: download client unreachable, no output path,
        // unknown series title - the server puts those in statusMessages
        var messages = new List<string>();
        if (r.TryGetProperty("statusMessages", out var sm) && sm.ValueKind == JsonValueKind.Array)
            foreach (var group in sm.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object))
                if (group.TryGetProperty("messages", out var m) && m.ValueKind == JsonValueKind.Array)
                    messages.AddRange(m.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString() ?? string.Empty));
        var errorMessage = Text(r, "errorMessage");
        if (errorMessage.Length > 0)
            messages.Add(errorMessage);
        // Season comes from the row, otherwise from its episode. Messages drops empty strings and
        // duplicates, so a text found in both statusMessages and errorMessage appears once.
        return new ArrQueueRow(
            Id: Int(r, "id") ?? 0,
            TitleId: Int(r, this.Movies ? "movieId" : this.Music ? "albumId" : "seriesId"),
            ParentId: this.Music ? Int(r, "artistId") : null,
            Season: Int(r, "seasonNumber") ?? (episode.ValueKind == JsonValueKind.Object ? Int(episode, "seasonNumber") : null),
            Episode: episode.ValueKind == JsonValueKind.Object ? Int(episode, "episodeNumber") : null,
            Release: Text(r, "title"),
            Status: Text(r, "status"),
            TrackedStatus: Text(r, "trackedDownloadStatus"),
            TrackedState: Text(r, "trackedDownloadState"),
            Messages: messages.Where(m => m.Length > 0).Distinct().ToList(),
            Size: Number(r, "size") ?? 0,
            SizeLeft: Number(r, "sizeleft") ?? 0,
            Eta: Date(r, "estimatedCompletionTime"),
            DownloadId: Text(r, "downloadId"),
            Name: owner.ValueKind == JsonValueKind.Object ? Text(owner, "title") : string.Empty,
            Year: owner.ValueKind == JsonValueKind.Object ? Int(owner, "year") : null);
    }

    /// <summary>
    /// A film is found by its TMDb id, a series by its TVDB id, then by its TMDb id among all series.
    /// Matching by name and year is the last resort, for a title without either id.
    /// </summary>
    public async Task<ArrTitle?> FindAsync(string? tmdb, string? tvdb, string name, int? year, CancellationToken token)
    {
        if (this.Movies)
        {
            // NumberStyles.None accepts digits only, so " 603", "+603" and "-1" all fail. A film
            // without a usable TMDb id is not looked up at all.
            if (!int.TryParse(tmdb, NumberStyles.None, CultureInfo.InvariantCulture, out var tmdbId))
                return null;
            return Items(await this.CallAsync(HttpMethod.Get, "movie?tmdbId=" + tmdbId, null, token, 8).ConfigureAwait(false))
                .Select(ReadMovie).FirstOrDefault();
        }

        // A TVDB id that matches no series falls through to the full list below.
        if (int.TryParse(tvdb, NumberStyles.None, CultureInfo.InvariantCulture, out var tvdbId))
        {
            var exact = Items(await this.CallAsync(HttpMethod.Get, "series?tvdbId=" + tvdbId, null, token, 8).ConfigureAwait(false))
                .Select(ReadSeries).FirstOrDefault();
            if (exact is not null)
                return exact;
        }

        // This reads every series of the server. The TMDb match is tried first, the name match
        // second.
        var all = Items(await this.CallAsync(HttpMethod.Get, "series", null, token, 8).ConfigureAwait(false))
            .Select(ReadSeries).ToList();
        // The name match applies only when the caller has no TVDB id at all (null, not merely
        // unparseable) and the series has no TMDb id. Case is ignored, and a year of null accepts
        // any year.
        return all.FirstOrDefault(s => tmdb is not null && s.Tmdb == tmdb)
            ?? all.FirstOrDefault(s => tvdb is null && s.Tmdb is null && s.Title.Equals(name, StringComparison.OrdinalIgnoreCase)
                && (year is null ? true : s.Year == year));
    }

    /// <summary>
    /// Whether the server considers a title out, and which dates it knows.
    /// </summary>
    /// <returns>null where the server does not know the title.</returns>
    public async Task<ReleaseFacts?> ReleaseAsync(string? tmdb, string? tvdb, string title, CancellationToken token)
    {
        if (this.Movies)
        {
            if (!int.TryParse(tmdb, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                return null;
            // first from the library; only a film the server does not hold is looked up
            var library = await this.CallAsync(HttpMethod.Get, "movie?tmdbId=" + id, null, token, 8).ConfigureAwait(false);
            var known = Items(library).FirstOrDefault();
            // The default from an empty list has ValueKind Undefined, not Object.
            var inLibrary = known.ValueKind is JsonValueKind.Object;
            // The lookup answers with a single object, not an array, so its result is used as it
            // is.
            if (!inLibrary)
                known = await this.CallAsync(HttpMethod.Get, "movie/lookup/tmdb?tmdbId=" + id, null, token, 8).ConfigureAwait(false);
            if (known.ValueKind is not JsonValueKind.Object)
                return null;
            // For a film in the library the server's isAvailable is used, because it already
            // weighs the film's minimum availability. A looked-up film is out only with status
            // "released".
            var status = Text(known, "status");
            return new ReleaseFacts(status,
                Date(known, "inCinemas"), Date(known, "digitalRelease"), Date(known, "physicalRelease"),
                // for a looked-up film the status decides
                inLibrary ? Flag(known, "isAvailable") : string.Equals(status, "released", StringComparison.OrdinalIgnoreCase),
                "Radarr");
        }

        // with a TVDB id the lookup is exact; otherwise it searches by title
        var term = int.TryParse(tvdb, NumberStyles.None, CultureInfo.InvariantCulture, out var tvdbId) ? "tvdb:" + tvdbId : title;
        // Escaping keeps the colon of "tvdb:" and any spaces or ampersands of a title inside the
        // term parameter.
        var hits = await this.CallAsync(HttpMethod.Get, "series/lookup?term=" + Uri.EscapeDataString(term), null, token, 8).ConfigureAwait(false);
        var hit = Items(hits).FirstOrDefault();
        if (hit.ValueKind is not JsonValueKind.Object)
            return null;
        var seriesStatus = Text(hit, "status");
        // Date returns UTC, so the comparison with DateTime.UtcNow below compares like values. A
        // series with no first air date never counts as out.
        var first = Date(hit, "firstAired");
        // Sonarr knows only the first air date
        return new ReleaseFacts(seriesStatus, first, null, null,
            first is not null && first.Value <= DateTime.UtcNow && !string.Equals(seriesStatus, "upcoming", StringComparison.OrdinalIgnoreCase),
            "Sonarr");
    }

    public async Task<ArrTitle?> FindMusicAsync(string mbid, bool artist, CancellationToken token)
    {
        // An artist is looked up by mbId and an album by foreignAlbumId. Both answer with an
        // array.
        var path = artist ? "artist?mbId=" : "album?foreignAlbumId=";
        var titles = Items(await this.CallAsync(HttpMethod.Get, path + Uri.EscapeDataString(mbid), null, token, 8).ConfigureAwait(false));
        return titles.Select(x => ReadMusic(x, artist)).FirstOrDefault();
    }

    /// <summary>per album the counters; on the artist the sum over the albums.</summary>
    private static ArrTitle ReadMusic(JsonElement x, bool artist)
    {
        var stats = x.TryGetProperty("statistics", out var s) && s.ValueKind == JsonValueKind.Object ? s : default;
        // A missing statistics object counts as zero tracks and zero files.
        var files = stats.ValueKind == JsonValueKind.Object ? Int(stats, "trackFileCount") ?? 0 : 0;
        var tracks = stats.ValueKind == JsonValueKind.Object ? Int(stats, "trackCount") ?? 0 : 0;
        var monitored = Flag(x, "monitored");
        // HasFile needs a file for every track: 12 of 12 gives true, while 10 of 12 or 0 of 0 give
        // false. The counters go into a single season numbered 0.
        return new ArrTitle(Int(x, "id") ?? 0, Text(x, artist ? "artistName" : "title"), null,
            monitored, HasFile: tracks > 0 && files >= tracks, IsAvailable: true, Date(x, "releaseDate"), null,
            Int(x, "qualityProfileId") ?? 0, null, null, Seasons: new[] { new ArrSeason(0, monitored, files, tracks) });
    }

    /// <summary>
    /// The root folder a new title goes into, and whether it is the one the library lives in:
    /// a root whose last path segment names the library folder wins, the first root otherwise.
    /// </summary>
    public static (string Root, bool InLibrary) PickRoot(IReadOnlyList<string> roots, string? libraryFolder)
    {
        if (libraryFolder is { Length: > 0 })
        {
            var lib = libraryFolder;
            // Only the last segment is compared, and case is ignored. With library folder
            // "movies", "/data/Movies/" wins over "/data/films".
            var inLibrary = roots.FirstOrDefault(r => string.Equals(LastSegment(r), lib, StringComparison.OrdinalIgnoreCase));
            if (inLibrary is not null)
                return (inLibrary, true);
        }
        // With no roots the result is an empty string. AddTitleAsync rejects an empty root list
        // before it gets here.
        return (roots.Count > 0 ? roots[0] : string.Empty, false);
    }
    /// <summary>
    /// Trailing separators are trimmed first, so "/data/Movies/" gives "Movies". Both separators
    /// split, so "D:\Media\TV" gives "TV", and "/" gives an empty string.
    /// </summary>
    internal static string LastSegment(string p) => p.TrimEnd('/', '\\').Split('/', '\\').LastOrDefault() ?? string.Empty;

    public async Task<(ArrTitle Title, bool Filed)> AddTitleAsync(string? tmdb, string? tvdb, string? folder, string? libraryFolder, CancellationToken token)
    {
        JsonElement hit;
        if (this.Movies)
        {
            if (!int.TryParse(tmdb, NumberStyles.None, CultureInfo.InvariantCulture, out var tmdbId))
                throw new ArrException("Der Film hat keine TMDb-Nummer – Radarr kann ihn so nicht aufnehmen.");
            // This lookup answers with a single object, while the series lookup below answers with
            // an array.
            hit = await this.CallAsync(HttpMethod.Get, "movie/lookup/tmdb?tmdbId=" + tmdbId, null, token, 8).ConfigureAwait(false);
        }
        else
        {
            if (!int.TryParse(tvdb, NumberStyles.None, CultureInfo.InvariantCulture, out var tvdbId))
                throw new ArrException("Die Serie hat keine TVDB-Nummer – Sonarr kann sie so nicht aufnehmen.");
            var hits = await this.CallAsync(HttpMethod.Get, "series/lookup?term=" + Uri.EscapeDataString("tvdb:" + tvdbId), null, token, 8).ConfigureAwait(false);
            hit = Items(hits).FirstOrDefault();
        }
        if (hit.ValueKind is not JsonValueKind.Object)
            throw new ArrException(this.App + " findet diesen Titel nicht.");

        var root = await this.CallAsync(HttpMethod.Get, "rootfolder", null, token, 8).ConfigureAwait(false);
        var roots = Items(root).Select(r => Text(r, "path")).Where(p => p.Length > 0).ToList();
        if (roots.Count is 0)
            throw new ArrException("In " + this.App + " ist kein Stammordner eingerichtet.");
        var profiles = await this.CallAsync(HttpMethod.Get, "qualityprofile", null, token, 8).ConfigureAwait(false);
        // The first profile with an id above 0 is taken. A missing id reads as null and is
        // skipped.
        var profile = Items(profiles).Select(p => Int(p, "id")).FirstOrDefault(p => p is > 0)
            ?? throw new ArrException("In " + this.App + " gibt es kein Qualitätsprofil.");

        var (rootFolder, inLibrary) = PickRoot(roots, libraryFolder);

        // The body is the lookup result itself, so every field the server offered goes back with
        // it.
        var body = JsonNode.Parse(hit.GetRawText())!.AsObject();
        // With the id removed, the POST creates the title instead of carrying an id over from the
        // lookup.
        body.Remove("id");
        body["qualityProfileId"] = profile;
        body["monitored"] = true;

        // The title keeps its existing folder beneath the library's root only when that root is the
        // library's and the folder is a single plain name; otherwise the server lays the folder out itself.
        var filed = inLibrary && folder is { Length: > 0 } && folder.IndexOfAny(['/', '\\']) < 0 && folder is not "." and not "..";
        // The separator follows the root. "/data/tv" with folder "Some Show" gives "/data/tv/Some
        // Show", and "D:\Media\TV" gives "D:\Media\TV\Some Show". A root containing both kinds
        // gets "/".
        if (filed)
            body["path"] = rootFolder.TrimEnd('/', '\\') + (rootFolder.Contains('\\') && !rootFolder.Contains('/') ? "\\" : "/") + folder;
        else
        {
            // path is dropped so that rootFolderPath alone decides where the server lays the
            // folder out.
            body.Remove("path");
            body["rootFolderPath"] = rootFolder;
        }

        if (this.Movies)
        {
            body["minimumAvailability"] = "released";
            // The film is added without a search.
            body["addOptions"] = new JsonObject { ["searchForMovie"] = false, ["monitor"] = "movieOnly" };
            var created = await this.CallAsync(HttpMethod.Post, "movie", body.ToJsonString(), token, 8).ConfigureAwait(false);
            return (ReadMovie(created), filed);
        }

        // Any ArrException while reading language profiles is ignored, a timeout included. A
        // cancellation by the caller still leaves as OperationCanceledException.
        try
        {
            // a language profile is set where the server has one
            var languages = await this.CallAsync(HttpMethod.Get, "languageprofile", null, token, 8).ConfigureAwait(false);
            if (Items(languages).Select(p => Int(p, "id")).FirstOrDefault(p => p is > 0) is int language)
                body["languageProfileId"] = language;
        }
        catch (ArrException) { } // a server without language profiles
        body["seasonFolder"] = true;
        // With "none" the series is registered without monitoring a single episode.
        body["addOptions"] = new JsonObject
        {
            ["monitor"] = "none"
            ,
            ["searchForMissingEpisodes"] = false,
            ["searchForCutoffUnmetEpisodes"] = false
        };
        var done = await this.CallAsync(HttpMethod.Post, "series", body.ToJsonString(), token, 8).ConfigureAwait(false);
        return (ReadSeries(done), filed);
    }

    /// <summary>
    /// Adds an artist, or an album together with its artist, to Lidarr under the first root folder,
    /// with the profiles that folder names or the first ones the server has.
    /// </summary>
    public async Task AddMusicAsync(string mbid, bool artist, CancellationToken token, bool search = true)
    {
        var roots = Items(await this.CallAsync(HttpMethod.Get, "rootfolder", null, token, 8).ConfigureAwait(false)).ToList();
        if (roots.Count is 0)
            throw new ArrException("In Lidarr ist kein Stammordner eingerichtet.");
        // The first root is always used. Defaults named on that root take precedence over the
        // server's first profiles, and 0 is sent when neither exists.
        var root = roots[0];
        var quality = Int(root, "defaultQualityProfileId")
            ?? Items(await this.CallAsync(HttpMethod.Get, "qualityprofile", null, token, 8).ConfigureAwait(false))
                .Select(p => Int(p, "id")).FirstOrDefault() ?? 0;
        var metadata = Int(root, "defaultMetadataProfileId")
            ?? Items(await this.CallAsync(HttpMethod.Get, "metadataprofile", null, token, 8).ConfigureAwait(false))
                .Select(p => Int(p, "id")).FirstOrDefault() ?? 0;

        // The term "lidarr:" plus the MusicBrainz id asks for that one entry, and escaping keeps
        // it inside the parameter.
        var hits = await this.CallAsync(HttpMethod.Get, (artist ? "artist" : "album") + "/lookup?term=" + Uri.EscapeDataString("lidarr:" + mbid), null, token, 8).ConfigureAwait(false);
        var hit = Items(hits).FirstOrDefault();
        if (hit.ValueKind is not JsonValueKind.Object)
            throw new ArrException("Lidarr findet diesen Titel nicht.");
        var body = JsonNode.Parse(hit.GetRawText())!.AsObject();

        void Prepare(JsonObject who, string monitor, bool searchMissing)
        {
            who["qualityProfileId"] = quality;
            who["metadataProfileId"] = metadata;
            who["rootFolderPath"] = Text(root, "path");
            who["monitored"] = true;
            who["addOptions"] = new JsonObject { ["monitor"] = monitor, ["searchForMissingAlbums"] = searchMissing };
        }

        if (artist)
        {
            Prepare(body, "all", search);
            // The artist is added with monitor "all" and, where search is set, with a search for
            // missing albums.
            await this.CallAsync(HttpMethod.Post, "artist", body.ToJsonString(), token, 8).ConfigureAwait(false);
            return;
        }

        // An album is added together with its artist, which is added without monitoring its other albums.
        if (body["artist"] is not JsonObject owner)
            throw new ArrException("Lidarr nennt zu diesem Album keinen Künstler.");
        // owner is the artist object nested in body, so Prepare changes it in place and those
        // changes go out with the album.
        Prepare(owner, "none", false);
        body["monitored"] = true;
        body["addOptions"] = new JsonObject { ["searchForNewAlbum"] = search };
        await this.CallAsync(HttpMethod.Post, "album", body.ToJsonString(), token, 8).ConfigureAwait(false);
    }

    // ---- board: adding on suggestion ----------------------------------------------------------

    /// <summary>
    /// The server's title search for the type-ahead of the board: at most 30 hits, each with poster,
    /// shortened overview, whether it is monitored and has files, and for a series its numbered seasons.
    /// </summary>
    public async Task<List<ArrHit>> LookupAsync(string term, bool artist, CancellationToken token)
    {
        var path = this.Movies ? "movie/lookup?term=" : this.Music ? (artist ? "artist" : "album") + "/lookup?term=" : "series/lookup?term=";
        var raw = await this.CallAsync(HttpMethod.Get, path + Uri.EscapeDataString(term), null, token, 30).ConfigureAwait(false);
        // Take(30) comes before the filter on empty titles, so fewer than 30 hits can come back.
        return Items(raw).Take(30).Select(x =>
        {
            string? poster = null;
            if (x.TryGetProperty("images", out var imgs) && imgs.ValueKind == JsonValueKind.Array)
                foreach (var img in imgs.EnumerateArray())
                {
                    var cover = Text(img, "coverType");
                    // Both "poster" and "cover" count. The first such image decides, and one
                    // without remoteUrl leaves no poster.
                    if (cover is "poster" or "cover")
                    {
                        var remote = Text(img, "remoteUrl");
                        poster = remote.Length > 0 ? remote : null;
                        break;
                    }
                }
            var overview = Text(x, "overview");
            // films and music have no seasons
            var seasons = this.Movies || this.Music ? [] : ReadSeries(x).Seasons.Select(s => s.Number).Where(n => n > 0).ToList();
            var albumArtist = this.Music && !artist && x.TryGetProperty("artist", out var by) && by.ValueKind == JsonValueKind.Object ? Text(by, "artistName") : null;
            JsonElement stats;
            // For films the hasFile flag decides. For series and music, one file is enough.
            var hasFile = this.Movies ? Flag(x, "hasFile")
                : x.TryGetProperty("statistics", out stats) && stats.ValueKind == JsonValueKind.Object
                    && (Int(stats, this.Music ? "trackFileCount" : "episodeFileCount") ?? 0) > 0;
            // Music takes its year from releaseDate, and a year of 0 or less becomes null. The
            // overview is cut to its first 280 characters followed by " …".
            return new ArrHit(
                Id: Int(x, "id") ?? 0,
                Title: this.Music ? Text(x, artist ? "artistName" : "title") : Text(x, "title"),
                Year: this.Music ? (Date(x, "releaseDate") is DateTime d ? d.Year : null) : Int(x, "year") is > 0 and var y ? y : null,
                Tmdb: this.Movies ? Int(x, "tmdbId") is { } idt ? idt.ToString(CultureInfo.InvariantCulture) : null
                    : this.Music ? null
                    : Int(x, "tmdbId") is > 0 and var t ? t.ToString(CultureInfo.InvariantCulture) : null,
                Tvdb: !this.Movies && !this.Music ? Int(x, "tvdbId") is > 0 and var v ? v.ToString(CultureInfo.InvariantCulture) : null : null,
                Mbid: this.Music ? Text(x, artist ? "foreignArtistId" : "foreignAlbumId") : null,
                Poster: poster,
                Overview: overview.Length > 280 ? string.Concat(overview.AsSpan(0, 280), " …") : overview,
                Monitored: Flag(x, "monitored"),
                HasFile: hasFile,
                Status: Text(x, "status"),
                Seasons: seasons,
                Artist: albumArtist);
        }).Where(h => h.Title.Length > 0).ToList();
    }

    /// <summary>
    /// Adds a title the server does not hold yet, monitored, under the chosen root folder and quality
    /// profile (or the first of each), and optionally starts its search.
    /// </summary>
    /// <returns>the title as the server registered it.</returns>
    public async Task<ArrTitle> AddNewAsync(string? tmdb, string? tvdb, int? profileId, string? rootPath, bool search, CancellationToken token)
    {
        JsonElement hit;
        if (this.Movies)
        {
            if (!int.TryParse(tmdb, NumberStyles.None, CultureInfo.InvariantCulture, out var tmdbId))
                throw new ArrException("Der Film hat keine TMDb-Nummer – Radarr kann ihn so nicht aufnehmen.");
            hit = await this.CallAsync(HttpMethod.Get, "movie/lookup/tmdb?tmdbId=" + tmdbId, null, token, 30).ConfigureAwait(false);
        }
        else
        {
            if (!int.TryParse(tvdb, NumberStyles.None, CultureInfo.InvariantCulture, out var tvdbId))
                throw new ArrException("Die Serie hat keine TVDB-Nummer – Sonarr kann sie so nicht aufnehmen.");
            var hits = await this.CallAsync(HttpMethod.Get, "series/lookup?term=" + Uri.EscapeDataString("tvdb:" + tvdbId), null, token, 30).ConfigureAwait(false);
            hit = Items(hits).FirstOrDefault();
        }
        if (hit.ValueKind is not JsonValueKind.Object)
            throw new ArrException(this.App + " findet diesen Titel nicht.");
        // A lookup hit with an id above 0 is already in the server's library.
        if (Int(hit, "id") is > 0)
            throw new ArrException("Dieser Titel ist schon in " + this.App + ".");

        var roots = (await this.RootFoldersAsync(token).ConfigureAwait(false)).Select(r => r.Path).ToList();
        // A given root path is used only when it matches one of the server's roots exactly, case
        // included. Otherwise the first root is used.
        var root = rootPath is { Length: > 0 } && roots.Contains(rootPath) ? rootPath : roots.FirstOrDefault();
        if (root is null)
            throw new ArrException("In " + this.App + " ist kein Stammordner eingerichtet.");
        var profiles = await this.ProfilesAsync(token).ConfigureAwait(false);
        // An unknown or missing profileId falls back to the first profile. With no profiles that
        // is 0, which the next line rejects.
        var chosen = profileId is int p && profiles.ContainsKey(p) ? p : profiles.Keys.FirstOrDefault();
        if (chosen <= 0)
            throw new ArrException("In " + this.App + " gibt es kein Qualitätsprofil.");

        var body = JsonNode.Parse(hit.GetRawText())!.AsObject();
        body.Remove("id");
        body.Remove("path"); // the server lays the folder out beneath the root itself
        body["rootFolderPath"] = root;
        body["qualityProfileId"] = chosen;
        body["monitored"] = true;
        if (this.Movies)
        {
            body["minimumAvailability"] = "released";
            // Unlike AddTitleAsync, here the caller decides whether the search starts at once.
            body["addOptions"] = new JsonObject { ["searchForMovie"] = search, ["monitor"] = "movieOnly" };
            var movie = await this.CallAsync(HttpMethod.Post, "movie", body.ToJsonString(), token, 30).ConfigureAwait(false);
            return ReadMovie(movie);
        }
        try
        {
            var languages = await this.CallAsync(HttpMethod.Get, "languageprofile", null, token, 8).ConfigureAwait(false);
            if (Items(languages).Select(l => Int(l, "id")).FirstOrDefault(l => l is > 0) is int language)
                body["languageProfileId"] = language;
        }
        catch (ArrException) { } // a server without language profiles
        body["seasonFolder"] = true;
        // Here all episodes are monitored, whereas AddTitleAsync monitors none.
        body["addOptions"] = new JsonObject
        {
            ["monitor"] = "all"
            ,
            ["searchForMissingEpisodes"] = search,
            ["searchForCutoffUnmetEpisodes"] = false
        };
        var series = await this.CallAsync(HttpMethod.Post, "series", body.ToJsonString(), token, 30).ConfigureAwait(false);
        return ReadSeries(series);
    }

    public async Task<ArrTitle?> TitleAsync(int id, bool artist, CancellationToken token)
    {
        var path = (this.Movies ? "movie/" : this.Music ? artist ? "artist/" : "album/" : "series/") + id.ToString(CultureInfo.InvariantCulture);
        // A missing title is an ordinary state, not an outage: after a 404 the server itself is
        // checked, and only a reachable server makes the title unknown.
        JsonElement title;
        try
        {
            // The filter below matches the text "(Fehler 404)" that CallAsync writes into its 404
            // message. If that message is reworded, every missing title becomes an error instead
            // of null.
            title = await this.CallAsync(HttpMethod.Get, path, null, token, 20).ConfigureAwait(false);
        }
        catch (ArrException ex) when (ex.Message.Contains("(Fehler 404)", StringComparison.Ordinal))
        {
            await this.CheckAsync(token).ConfigureAwait(false); // an honest unknown needs an honest server
            return null;
        }
        // A non-object answer, such as an empty body, also yields null.
        return title.ValueKind is JsonValueKind.Object
            ? this.Movies ? ReadMovie(title) : this.Music ? ReadMusic(title, artist) : ReadSeries(title) : null;
    }

    public Task SetMonitoredAsync(int id, bool artist, bool monitored, CancellationToken token)
    {
        var flag = monitored ? "true" : "false";
        // Ids are ints and flag is a JSON literal, so these bodies need no escaping. Albums go to
        // album/monitor; artists, films and series go to their editor.
        var (path, body) = this.Movies ? ("movie/editor", "{\"movieIds\":[" + id + "],\"monitored\":" + flag + "}")
            : this.Music
                ? artist ? ("artist/editor", "{\"artistIds\":[" + id + "],\"monitored\":" + flag + "}")
                    : ("album/monitor", "{\"albumIds\":[" + id + "],\"monitored\":" + flag + "}")
                : ("series/editor", "{\"seriesIds\":[" + id + "],\"monitored\":" + flag + "}");
        return this.CallAsync(HttpMethod.Put, path, body, token, 20);
    }

    private static ArrTitle ReadMovie(JsonElement m)
    {
        var cinema = Date(m, "inCinemas");
        // This is the earlier of the digital and physical release, or null when neither is known.
        var physical = new[] { Date(m, "digitalRelease"), Date(m, "physicalRelease") }.Where(d => d is not null).Min();
        // with minimumAvailability announced or inCinemas the cinema date comes first, otherwise the earliest home release
        var minimum = Text(m, "minimumAvailability")?.ToLowerInvariant();
        var released = minimum is "announced" or "incinemas" ? cinema ?? physical : physical ?? cinema;
        return new ArrTitle(
            Id: Int(m, "id") ?? 0,
            Title: Text(m, "title"),
            Year: Int(m, "year"),
            Monitored: Flag(m, "monitored"),
            HasFile: Flag(m, "hasFile"),
            IsAvailable: Flag(m, "isAvailable"),
            ReleaseDate: released,
            MinimumAvailability: Text(m, "minimumAvailability"),
            ProfileId: Int(m, "qualityProfileId") ?? 0,
            Tmdb: Int(m, "tmdbId") is int tmdb ? tmdb.ToString(CultureInfo.InvariantCulture) : null,
            Tvdb: null,
            Seasons: []);
    }

    private static ArrTitle ReadSeries(JsonElement s)
    {
        var seasons = new List<ArrSeason>();
        if (s.TryGetProperty("seasons", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var season in arr.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.Object))
            {
                var stats = season.TryGetProperty("statistics", out var x) && x.ValueKind == JsonValueKind.Object ? x : default;
                seasons.Add(new ArrSeason(
                    Int(season, "seasonNumber") ?? 0,
                    Flag(season, "monitored"),
                    stats.ValueKind == JsonValueKind.Object ? Int(stats, "episodeFileCount") ?? 0 : 0,
                    stats.ValueKind == JsonValueKind.Object ? Int(stats, "episodeCount") ?? 0 : 0));
            }
        var tmdb = Int(s, "tmdbId");
        var tvdb = Int(s, "tvdbId");
        // A series has a file as soon as any season has one, whereas ReadMusic requires every
        // track. Reliable is always true and Released always null here.
        return new ArrTitle(
            Id: Int(s, "id") ?? 0,
            Title: Text(s, "title"),
            Year: Int(s, "year"),
            Monitored: Flag(s, "monitored"),
            HasFile: seasons.Any(x => x.Files > 0),
            IsAvailable: true,
            ReleaseDate: null,
            MinimumAvailability: null,
            ProfileId: Int(s, "qualityProfileId") ?? 0,
            Tmdb: tmdb is > 0 ? tmdb.Value.ToString(CultureInfo.InvariantCulture) : null,
            Tvdb: tvdb is > 0 ? tvdb.Value.ToString(CultureInfo.InvariantCulture) : null,
            Seasons: seasons);
    }

    // ---- Mutations from the panel ------------------------------------------------------------

    /// <summary>Switches the quality profile of one film or series.</summary>
    public async Task SetProfileAsync(int titleId, int profileId, CancellationToken token)
    {
        // Lidarr is refused before any request is made.
        if (this.Music)
            throw new ArrException("In Lidarr lässt sich das Profil hier nicht wechseln.");

        var path = (this.Movies ? "movie/" : "series/") + titleId.ToString(CultureInfo.InvariantCulture);
        var title = await this.CallAsync(HttpMethod.Get, path, null, token, 8).ConfigureAwait(false);
        if (title.ValueKind is not JsonValueKind.Object)
            throw new ArrException(this.App + " kennt diesen Titel nicht mehr.");
        var body = JsonNode.Parse(title.GetRawText())!.AsObject();
        body["qualityProfileId"] = profileId;
        // the whole title goes back with only the profile changed
        await this.CallAsync(HttpMethod.Put, path, body.ToJsonString(), token, 30).ConfigureAwait(false);
    }

    /// <summary>
    /// The root folders of the server: the path and the free space of each.
    /// </summary>
    public async Task<List<(string Path, long? Free)>> RootFoldersAsync(CancellationToken token)
        => Items(await this.CallAsync(HttpMethod.Get, "rootfolder", null, token, 45).ConfigureAwait(false)).
            Select(r => (Path: Text(r, "path"), Free: (long?)Number(r, "freeSpace"))).Where(r => r.Path.Length > 0).ToList();

    /// <summary>The quality profiles of the server, by their id.</summary>
    public async Task<Dictionary<int, string>> ProfilesAsync(CancellationToken token)
        => Items(await this.CallAsync(HttpMethod.Get, "qualityprofile", null, token, 8).ConfigureAwait(false))
            .GroupBy(p => Int(p, "id") ?? 0).ToDictionary(g => g.Key, g => Text(g.First(), "name"));

    /// <summary>
    /// The history of one film or series, newest first; for a series with the season of each event.
    /// </summary>
    public async Task<List<ArrEvent>> EventsAsync(int titleId, CancellationToken token)
    {
        var path = this.Movies ? "history/movie?movieId=" + titleId
            : "history/series?seriesId=" + titleId + "&includeEpisode=true";
        var records = await this.CallAsync(HttpMethod.Get, path, null, token, 8).ConfigureAwait(false);
        return Items(records).Select(e =>
        {
            var data = e.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : default;
            // A season is read only for non-films, from the nested episode, and only when it is an
            // integer.
            int? season = !this.Movies && e.TryGetProperty("episode", out var ep) && ep.ValueKind == JsonValueKind.Object
                && ep.TryGetProperty("seasonNumber", out var sn) && sn.ValueKind == JsonValueKind.Number && sn.TryGetInt32(out var n)
                ? n : null;
            // A missing date becomes DateTime.MinValue and therefore sorts last.
            return new ArrEvent(Date(e, "date") ?? DateTime.MinValue, Text(e, "eventType"), Text(e, "sourceTitle"),
                data.ValueKind == JsonValueKind.Object ? Text(data, "message") : string.Empty,
                data.ValueKind == JsonValueKind.Object ? Text(data, "reason") : string.Empty, season);
        }).OrderByDescending(e => e.At).ToList();
    }

    /// <summary>
    /// The health checks of the server: severity (lower-cased), source and message.
    /// </summary>
    public async Task<List<ArrHealth>> HealthAsync(CancellationToken token)
    {
        var records = await this.CallAsync(HttpMethod.Get, "health", null, token, 8).ConfigureAwait(false);
        // Entries without a message are dropped. type is lowercased, so "Warning" and "warning"
        // compare equal.
        return Items(records).Select(h => new ArrHealth(Text(h, "type").ToLowerInvariant(), Text(h, "source"), Text(h, "message")))
            .Where(h => h.Message.Length > 0).ToList();
    }

    /// <summary>
    /// The newest entries of the server's history, one line each: date, event, title (for a series
    /// with season and episode), source and message.
    /// </summary>
    public async Task<List<ArrActivity>> HistoryAsync(int count, CancellationToken token)
    {
        var filter = this.Movies ? "&includeMovie=true" : this.Music ? "&includeArtist=true&includeAlbum=true" : "&includeSeries=true&includeEpisode=true";
        // Only the first page is read, newest first, with count entries per page.
        var page = await this.CallAsync(HttpMethod.Get, "history?page=1&pageSize=" + count + "&sortKey=date&sortDirection=descending" + filter, null, token, 8).ConfigureAwait(false);
        // Both a paged object with records and a bare array are accepted.
        var records = page.ValueKind == JsonValueKind.Object && page.TryGetProperty("records", out var rows) ? rows : page;
        return Items(records).Select(e =>
        {
            JsonElement owner(string name) => e.TryGetProperty(name, out var o) && o.ValueKind == JsonValueKind.Object ? o : default;
            // The trim removes the separator when the artist or the album is missing: artist "X"
            // with no album gives "X".
            var title = this.Movies ? Text(owner("movie"), "title")
                : this.Music ? (Text(owner("artist"), "artistName") + " – " + Text(owner("album"), "title")).Trim(' ', '–')
                : Text(owner("series"), "title");
            if (!this.Movies && !this.Music)
            {
                var episode = owner("episode");
                // Numbers are padded to two digits, so season 1, episode 5 appends " S01E05".
                // Longer numbers keep all their digits.
                if (episode.ValueKind == JsonValueKind.Object && Int(owner("episode"), "seasonNumber") is int s
                    && Int(owner("episode"), "episodeNumber") is int n)
                    title += $" S{s:00}E{n:00}";
            }
            // the message, or the reason where there is none
            var data = owner("data");
            var note = data.ValueKind == JsonValueKind.Object ? Text(data, "message").Length > 0 ? Text(data, "message") : Text(data, "reason") : string.Empty;
            return new ArrActivity(Date(e, "date") ?? DateTime.MinValue, Text(e, "eventType"), title, Text(e, "sourceTitle"), note);
        }).ToList();
    }

    /// <summary>Every episode of a series, with whether it has a file.</summary>
    public async Task<List<ArrEpisode>> EpisodesAsync(int seriesId, CancellationToken token)
    {
        var records = await this.CallAsync(HttpMethod.Get, "episode?seriesId=" + seriesId, null, token, 8).ConfigureAwait(false);
        return Items(records).Select(e => new ArrEpisode(
            Int(e, "seasonNumber") ?? 0,
            Int(e, "episodeNumber") ?? 0,
            Flag(e, "hasFile"),
            Text(e, "title"))).ToList();
    }

    /// <summary>Starts the server's automatic search for a title.</summary>
    public Task SearchAsync(int titleId, bool artist, CancellationToken token)
    {
        var command = this.Movies ? "{\"name\":\"MoviesSearch\",\"movieIds\":[" + titleId + "]}"
            : this.Music ? artist ? "{\"name\":\"ArtistSearch\",\"artistId\":" + titleId + "}"
                : "{\"name\":\"AlbumSearch\",\"albumIds\":[" + titleId + "]}"
                : "{\"name\":\"SeriesSearch\",\"seriesId\":" + titleId + "}";
        return this.CallAsync(HttpMethod.Post, "command", command, token, 8);
    }

    /// <summary>
    /// The files of a download or folder as the server's manual import sees them, with the reasons
    /// it rejects each. When a download's id yields nothing, the output path of its queue row is read.
    /// </summary>
    public async Task<List<ArrImportFile>> ImportListAsync(string downloadId, string folder, int? arrId, CancellationToken token)
    {
        // movieId goes along only for Radarr, and only when it is positive.
        var movie = this.Movies && arrId is > 0 ? "&movieId=" + arrId : string.Empty;
        // A download id takes precedence over the folder. The folder is trimmed of surrounding
        // whitespace.
        var path = "manualimport?filterExistingFiles=false&"
            + (string.IsNullOrWhiteSpace(downloadId) ? "folder=" + Uri.EscapeDataString(folder.Trim())
                : "downloadId=" + Uri.EscapeDataString(downloadId))
            + movie;
        var files = Items(await this.CallAsync(HttpMethod.Get, path, null, token, 60).ConfigureAwait(false))
            .Select(f => this.ReadImport(f, arrId)).ToList();
        // an empty answer for a download falls back to the folder its queue row names
        if (files.Count > 0 || string.IsNullOrWhiteSpace(downloadId))
            return files;
        // This is reached only for a download id with an empty answer. A folder request returns
        // its empty list as it is.
        var output = await this.OutputPathAsync(downloadId, token).ConfigureAwait(false);
        if (output.Length is 0)
            throw new ArrException(this.App + " nennt für diesen Download keinen Ordner. Der Download-Client meldet vermutlich keinen Zielpfad.");
        files = Items(await this.CallAsync(HttpMethod.Get, "manualimport?filterExistingFiles=false&folder="
            + Uri.EscapeDataString(output) + movie, null, token, 60).ConfigureAwait(false))
            .Select(f => this.ReadImport(f, arrId)).ToList();
        if (files.Count is 0)
            throw new ArrException(this.App + " findet im Ordner „" + output + "“ keine Videodatei. "
                + "Prüfe, ob der Download dort liegt, " + this.App + " ihn lesen darf und der Pfad aus Sicht von " + this.App + " stimmt.");
        return files;
    }

    /// <summary>
    /// The directory a download has been fetched into, the output path of its queue row.
    /// </summary>
    private async Task<string> OutputPathAsync(string downloadId, CancellationToken token)
    {
        // Up to 1000 rows are read, more than QueueAsync reads, so a download far down the queue
        // is still found. Rows past the first page are not.
        var path = (this.Movies ? "queue?page=1&pageSize=1000&includeUnknownMovieItems=true"
            : this.Music ? "queue?page=1&pageSize=1000&includeUnknownArtistItems=true" : "queue?page=1&pageSize=1000&includeUnknownSeriesItems=true");
        var answer = await this.CallAsync(HttpMethod.Get, path, null, token, 30).ConfigureAwait(false);
        if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty("records", out var records))
            return string.Empty;
        // Ids compare case-insensitively. The first matching row with a non-empty outputPath wins,
        // and no match gives an empty string.
        return Items(records).Where(r => string.Equals(Text(r, "downloadId"), downloadId, StringComparison.OrdinalIgnoreCase))
            .Select(r => Text(r, "outputPath")).FirstOrDefault(p => p.Length > 0) ?? string.Empty;
    }

    private ArrImportFile ReadImport(JsonElement f, int? arrId)
    {
        JsonElement sub(string n) => f.TryGetProperty(n, out var o) && o.ValueKind == JsonValueKind.Object ? o : default;
        int idOf(JsonElement o) => Int(o, "id") is int i && i > 0 ? i : 0;
        int count(string n) => f.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.Array ? a.GetArrayLength() : 0;
        var rejections = new List<string>();
        if (f.TryGetProperty("rejections", out var reasons) && reasons.ValueKind == JsonValueKind.Array)
            rejections.AddRange(reasons.EnumerateArray().Select(r => Text(r, "reason")).Where(r => r.Length > 0));
        string title;
        bool ready;
        if (this.Movies)
        {
            title = Text(sub("movie"), "title");
            // A film is ready when the server matched it or the caller named one. ImportAsync
            // falls back to the same arrId.
            ready = idOf(sub("movie")) > 0 || arrId is int a && a > 0;
        }
        else if (this.Music)
        {
            title = (Text(sub("artist"), "artistName") + " – " + Text(sub("album"), "title")).Trim(' ', '–');
            // An album is ready only with artist, album and at least one track matched.
            ready = idOf(sub("artist")) > 0 && idOf(sub("album")) > 0 && count("tracks") > 0;
        }
        else
        {
            // For two matched episodes this gives "Some Show · 2 Folge(n)".
            title = (Text(sub("series"), "title")) + (count("episodes") > 0 ? " · " + count("episodes") + " Folge(n)" : string.Empty);
            ready = idOf(sub("series")) > 0 && count("episodes") > 0;
        }
        var q = f.TryGetProperty("quality", out var qe) && qe.ValueKind == JsonValueKind.Object && qe.TryGetProperty("quality", out var qq) ? qq : default;
        // The name falls back to relativePath. The raw element is kept so that ImportAsync can
        // send its fields back.
        return new ArrImportFile(Text(f, "path"), Text(f, "name").Length > 0 ? Text(f, "name") : Text(f, "relativePath"),
            Number(f, "size") ?? 0, title, Text(q, "name"), rejections, ready, f);
    }

    /// <summary>
    /// Imports the chosen files by a ManualImport command. Ids, quality, languages and release group
    /// go back as the server gave them in <see cref="ArrImportFile.Raw"/>.
    /// </summary>
    public Task ImportAsync(IEnumerable<ArrImportFile> files, string? downloadId, int? arrId, CancellationToken token)
    {
        int? idOf(JsonElement o, string n) => o.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Object ? Int(e, "id") : null;
        JsonArray ids(JsonElement o, string n)
        {
            var list = new JsonArray();
            if (o.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var x in a.EnumerateArray())
                    list.Add(Int(x, "id"));
            return list;
        }
        var items = new JsonArray();
        foreach (var file in files)
        {
            JsonElement raw = file.Raw;
            // quality, languages and releaseGroup are copied verbatim, and a field missing from
            // Raw goes out as JSON null. The caller's downloadId wins over the one the file
            // carries.
            var o = new JsonObject
            {
                ["path"] = file.Path,
                ["quality"] = ArrApi.Keep(raw, "quality"),
                ["languages"] = ArrApi.Keep(raw, "languages"),
                ["releaseGroup"] = ArrApi.Keep(raw, "releaseGroup"),
                ["downloadId"] = downloadId ?? (Text(raw, "downloadId") is { Length: > 0 } d ? d : null)
            };
            // movieId takes the server's match first and arrId otherwise, the same rule ReadImport
            // uses for readiness.
            if (this.Movies)
                o["movieId"] = idOf(raw, "movie") ?? arrId;
            else if (this.Music)
            {
                o["artistId"] = idOf(raw, "artist");
                o["albumId"] = idOf(raw, "album");
                o["albumReleaseId"] = ArrApi.Keep(raw, "albumReleaseId");
                o["trackIds"] = ids(raw, "tracks");
            }
            else
            {
                o["seriesId"] = idOf(raw, "series");
                o["seasonNumber"] = ArrApi.Keep(raw, "seasonNumber");
                o["episodeIds"] = ids(raw, "episodes");
            }
            items.Add(o);
        }
        var command = new JsonObject { ["name"] = "ManualImport", ["files"] = items, ["importMode"] = "auto" };
        return this.CallAsync(HttpMethod.Post, "command", command.ToJsonString(), token, 8);
    }

    /// <summary>
    /// Removes an entry from the queue and the download client and blocklists the release,
    /// without fetching a replacement.
    /// </summary>
    public Task RemoveAsync(int queueId, CancellationToken token)
        => this.CallAsync(HttpMethod.Delete, "queue/" + queueId + "?removeFromClient=true&blocklist=true&skipRedownload=true", null, token, 8);

    /// <summary>Removes an entry from the queue and the download client without blocklisting the release.</summary>
    public Task CancelAsync(int queueId, CancellationToken token)
        => this.CallAsync(HttpMethod.Delete, "queue/" + queueId + "?removeFromClient=true&blocklist=false&skipRedownload=true", null, token, 8);

    /// <summary>The server's episode id and (if present) the id of its file.</summary>
    public async Task<(int Episode, int? File)?> EpisodeAsync(int seriesId, int season, int number, CancellationToken token)
    {
        var records = await this.CallAsync(HttpMethod.Get, "episode?seriesId=" + seriesId, null, token, 8).ConfigureAwait(false);
        // Episodes without a season or episode number never match.
        var e = Items(records).FirstOrDefault(x => Int(x, "seasonNumber") == season && Int(x, "episodeNumber") == number);
        // A file id of 0 or less is reported as no file.
        return e.ValueKind is not JsonValueKind.Object || Int(e, "id") is not int id ? null
            : (id, Int(e, "episodeFileId") is > 0 and var f ? f : null);
    }

    /// <summary>The file of a film; nothing for a film without a file.</summary>
    public async Task<int?> MovieFileAsync(int movieId, CancellationToken token)
    {
        var movie = await this.CallAsync(HttpMethod.Get, "movie/" + movieId, null, token, 8).ConfigureAwait(false);
        return movie.ValueKind is JsonValueKind.Object && movie.TryGetProperty("movieFile", out var f)
            && f.ValueKind == JsonValueKind.Object ? Int(f, "id") : null;
    }

    /// <summary>
    /// The releases of a film, album or episode, as the server's interactive search finds them:
    /// every candidate with the server's evaluation.
    /// </summary>
    public Task<List<ArrRelease>> ReleasesAsync(int movieId, int? episodeId, CancellationToken token)
    {
        // For Lidarr, movieId carries the album id. For Sonarr it is unused and episodeId is sent
        // instead.
        var query = this.Movies ? "release?movieId=" + movieId
            : this.Music ? "release?albumId=" + movieId : "release?episodeId=" + episodeId;
        return this.ReleasesAtAsync(query, token);
    }

    /// <summary>
    /// The track file ids of an album.
    /// </summary>
    public async Task<List<int>> AlbumFilesAsync(int albumId, CancellationToken token)
    {
        var records = await this.CallAsync(HttpMethod.Get, "trackfile?albumId=" + albumId, null, token, 8)
            .ConfigureAwait(false);
        return Items(records).Select(f => Int(f, "id") ?? 0).Where(f => f > 0).Distinct().ToList();
    }

    /// <summary>How many indexers of the server interactive searches use at all.</summary>
    public async Task<int> SearchIndexerCountAsync(CancellationToken token)
    {
        var indexers = await this.CallAsync(HttpMethod.Get, "indexer", null, token, 8).ConfigureAwait(false);
        // An indexer counts unless enableInteractiveSearch is the literal false. A missing field
        // counts as enabled.
        return Items(indexers).Count(i => !i.TryGetProperty("enableInteractiveSearch", out var e) || e.ValueKind != JsonValueKind.False);
    }

    /// <summary>
    /// The interactive search for an entire season: the indexers are asked with the season number,
    /// and every candidate comes back with the server's evaluation against the profile.
    /// </summary>
    public Task<List<ArrRelease>> SeasonReleasesAsync(int seriesId, int season, CancellationToken token)
        => this.ReleasesAtAsync("release?seriesId=" + seriesId + "&seasonNumber=" + season, token);

    /// <summary>The episode file ids of one season.</summary>
    public async Task<List<int>> SeasonFilesAsync(int seriesId, int season, CancellationToken token)
    {
        var records = await this.CallAsync(HttpMethod.Get, "episode?seriesId=" + seriesId, null, token, 8).ConfigureAwait(false);
        return Items(records).Where(e => Int(e, "seasonNumber") == season)
            .Select(e => Int(e, "episodeFileId") ?? 0).Where(f => f > 0).Distinct().ToList();
    }

    /// <summary>
    /// Starts Sonarr's <c>SeasonSearch</c> command for one season.
    /// </summary>
    public Task SearchSeasonAsync(int seriesId, int season, CancellationToken token)
        => this.CallAsync(HttpMethod.Post, "command", "{\"name\":\"SeasonSearch\",\"seriesId\":" + seriesId + ",\"seasonNumber\":" + season + "}", token, 8);

    private async Task<List<ArrRelease>> ReleasesAtAsync(string query, CancellationToken token)
    {
        // The limit is 120 seconds because the server asks its indexers during this call. The
        // gateway message in CallAsync covers proxies that give up sooner.
        var records = await this.CallAsync(HttpMethod.Get, query, null, token, 120).ConfigureAwait(false);
        return Items(records).Select(r =>
        {
            var quality = r.TryGetProperty("quality", out var q) && q.ValueKind == JsonValueKind.Object
                && q.TryGetProperty("quality", out var qq) ? Text(qq, "name") : string.Empty;
            // Items yields nothing when languages is not an array.
            var languages = r.TryGetProperty("languages", out var l) ? Items(l).Select(x => Text(x, "name"))
                .Where(x => x.Length > 0).ToList() : new List<string>();
            // Rejections come either as strings or as objects with a reason. At most four are kept
            // per release.
            var rejections = r.TryGetProperty("rejections", out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? string.Empty : Text(x, "reason"))
                    .Where(x => x.Length > 0).Take(4).ToList() : new List<string>();
            // Releases without a guid are dropped, since they cannot be grabbed, and at most 150
            // are returned.
            return new ArrRelease(
                Guid: Text(r, "guid"),
                IndexerId: Int(r, "indexerId") ?? 0,
                Title: Text(r, "title"),
                Indexer: Text(r, "indexer"),
                Size: Number(r, "size") ?? 0,
                Quality: quality,
                Languages: languages,
                Rejected: Flag(r, "rejected"),
                Rejections: rejections,
                Age: Int(r, "age") ?? 0,
                Seeders: Int(r, "seeders"),
                Protocol: Text(r, "protocol"),
                Score: Int(r, "customFormatScore") ?? 0);
        }).Where(r => r.Guid.Length > 0).Take(150).ToList();
    }

    /// <summary>Sends a release from an interactive search to the client - the server registers the download itself.</summary>
    public Task GrabAsync(string guid, int indexerId, CancellationToken token)
        => this.CallAsync(HttpMethod.Post, "release", System.Text.Json.JsonSerializer.Serialize(new { guid, indexerId }), token, 60);

    /// <summary>Deletes a file on disk through the server.</summary>
    public Task DeleteFileAsync(int fileId, CancellationToken token)
        => this.CallAsync(HttpMethod.Delete, (this.Movies ? "moviefile/" : this.Music ? "trackfile/" : "episodefile/") + fileId, null, token, 30);

    /// <summary>
    /// Starts the automatic search for one film, album or episode: <c>MoviesSearch</c>,
    /// <c>AlbumSearch</c> or <c>EpisodeSearch</c>.
    /// </summary>
    public Task SearchOneAsync(int movieId, int? episodeId, CancellationToken token)
    {
        // For Lidarr, movieId carries the album id. For Sonarr, episodeId is used instead.
        var command = this.Movies ? "{\"name\":\"MoviesSearch\",\"movieIds\":[" + movieId + "]}"
            : this.Music ? "{\"name\":\"AlbumSearch\",\"albumIds\":[" + movieId + "]}"
            : "{\"name\":\"EpisodeSearch\",\"episodeIds\":[" + episodeId + "]}";
        return this.CallAsync(HttpMethod.Post, "command", command, token, 8);
    }

    // ---- HTTP ----------------------------------------------------------

    /// <summary>
    /// The objects of a JSON array; anything else yields nothing.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement root)
        => root.ValueKind == JsonValueKind.Array
            ? root.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object)
            : Array.Empty<JsonElement>();

    /// <summary>
    /// Only the JSON literal true counts. A missing field, "true" as a string, or 1 all give false.
    /// </summary>
    private static bool Flag(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static string Text(JsonElement e, string name)
    {
        // This check also covers a default JsonElement (Undefined), for which TryGetProperty would
        // throw. Text can therefore be called on the empty results of Items, FirstOrDefault and an
        // empty body.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v))
            return string.Empty;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? string.Empty,
            JsonValueKind.Number => v.GetRawText(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Text hands back both JSON strings and the raw text of JSON numbers, so "42" and 42 both
    /// parse. Anything else, true included, gives null.
    /// </summary>
    private static double? Number(JsonElement e, string name)
        => double.TryParse(Text(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Fractions are cut toward zero: 3.7 becomes 3, and -3.7 becomes -3. Numbers sent as strings
    /// count too, because Text returns their text.
    /// </summary>
    private static int? Int(JsonElement e, string name)
        => Number(e, name) is double d ? (int)d : null;

    /// <summary>
    /// A time without a zone is taken as UTC, and one with an offset is moved to UTC, so every
    /// result has Kind Utc. A time with +02:00 comes back two hours earlier. This is what lets
    /// ReleaseAsync compare against DateTime.UtcNow.
    /// </summary>
    private static DateTime? Date(JsonElement e, string name)
        => DateTime.TryParse(Text(e, name), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>
    /// Why the daemon answered no: {"errorMessage":…} or {"message":…}, possibly as the first
    /// element of an array. Empty where the answer names no reason.
    /// </summary>
    private static string Refusal(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A refusal sent as an array is read from its first element. An empty array gives
            // default, for which Text returns empty.
            var body = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().FirstOrDefault() : doc.RootElement;
            var why = Text(body, "errorMessage");
            why = why.Length > 0 ? why : Text(body, "message");
            // The leading space lets the reason follow the sentence it is appended to. An answer
            // without a reason appends nothing.
            return why.Length > 0 ? " " + why : string.Empty;
        }
        catch (JsonException)
        {
            // A body that is not JSON, such as an HTML error page or an empty string, names no
            // reason.
            return string.Empty;
        }
    }

    // A value passed back to the server exactly as it arrived.
    internal static JsonNode? Keep(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? JsonNode.Parse(v.GetRawText()) : null;

    private async Task<JsonElement> CallAsync(HttpMethod method, string path, string? body, CancellationToken token, int seconds = 8)
    {
        // The linked source cancels on either the caller's token or the deadline below. The catch
        // for OperationCanceledException tells the two apart by asking the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each call carries its own limit in seconds, from 8 for plain reads up to 120 for an
        // interactive search. The shared client has no timeout of its own.
        cts.CancelAfter(TimeSpan.FromSeconds(seconds));

        using var req = new HttpRequestMessage(method, this._server.Url
            + (this.Music ? "/api/v1/" : "/api/v3/") + path);
        // The key goes only into this header, never into the URL or any message built here.
        req.Headers.Add("X-Api-Key", this._server.ApiKey);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null)
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        try
        {
            using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var code = (int)res.StatusCode;
            // The handler does not follow redirects, so a 3xx arrives here as the final answer. It
            // is reported rather than read as a success.
            if (code is >= 300 and < 400)
                // a redirect is not followed - see Http
                throw new ArrException(this.App + " leitet auf eine andere Adresse um. Prüfe http/https und den Pfad in der Adresse.");
            if (code == 401)
                throw new ArrException(this.App + " lehnt den API-Schlüssel ab.");
            if (code == 403)
                throw new ArrException(this.App + " verweigert den Zugriff (Fehler 403).");
            // TitleAsync recognises a missing title by the "(Fehler 404)" in this message, so that
            // text has to stay as it is.
            if (code == 404)
                throw new ArrException("Unter dieser Adresse antwortet kein " + this.App + " (Fehler 404).");

            // A gateway error usually means a proxy cut off a long indexer search. Anything else
            // that is not a success carries its code and the server's reason.
            var text = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (code is 502 or 504)
                throw new ArrException(this.App + " hat nicht rechtzeitig geantwortet (Fehler " + code
                    + "). Meist bricht ein Proxy vor " + this.App + " die lange Indexer-Suche ab, oder ein Indexer bzw. Prowlarr hängt. Später noch einmal versuchen oder beim Proxy die Wartezeit erhöhen (z. B. proxy_read_timeout 180s).");
            if (code == 503)
                throw new ArrException(this.App + " ist gerade nicht bereit (Fehler 503), zum Beispiel weil es neu startet. Gleich noch einmal versuchen.");
            // Every remaining code outside 200–299 ends here. Refusal appends the server's own
            // reason, giving "… antwortet mit Fehler 400. <reason>".
            if (code is < 200 or >= 300)
                throw new ArrException(this.App + " antwortet mit Fehler " + code + "." + Refusal(text));
            // An empty body comes back as a default JsonElement, whose ValueKind is Undefined.
            // Items yields nothing for it and Text returns an empty string, so callers see
            // "nothing" rather than an exception.
            if (text.Length is 0)
                return default;

            using var doc = JsonDocument.Parse(text);
            // The document is disposed when this block ends. Clone copies the root out of it.
            // Without the copy, every element handed to a caller would point into released memory.
            return doc.RootElement.Clone();
        }
        catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
        {
            throw new ArrException("Das HTTPS-Zertifikat von " + this.App + " wird nicht akzeptiert.");
        }
        catch (HttpRequestException)
        {
            // Every other transport failure becomes one sentence that contains neither URL nor
            // key.
            throw new ArrException(this.App + " ist unter dieser Adresse nicht erreichbar.");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // This is reached only when the linked source fired, that is, when the per-call
            // deadline ran out. A cancellation by the caller's own token is not caught here and
            // leaves as OperationCanceledException.
            throw new ArrException(this.App + " antwortet nicht (Zeitüberschreitung).");
        }
        catch (JsonException)
        {
            throw new ArrException("Unter dieser Adresse antwortet kein " + this.App + ".");
        }
    }
}
