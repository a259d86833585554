using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>A movie in Radarr.</summary>
/// <param name="Id">Radarr's id, used for searching.</param>
/// <param name="Title">Title as Radarr knows it.</param>
/// <param name="Year">Release year.</param>
/// <param name="Monitored">Whether Radarr is watching for this movie.</param>
/// <param name="HasFile">Whether Radarr already has the movie.</param>
/// <param name="Available">Whether the movie is in the cinema or out on disc — the gate for the Arr view.</param>
public sealed record ArrTitle(int Id, string Title, int? Year, bool Monitored, bool HasFile, bool Available, DateTime? ArrAt, string? Availability, int Quality, string? Tmdb, string? Tvdb, IReadOnlyList<ArrSeason> Seasons);

/// <summary>One series' grasp on a single season.</summary>
/// <param name="Number">The season number.</param>
/// <param name="Monitored">Whether Sonarr is watching for it.</param>
/// <param name="Files">How many episodes it already has.</param>
/// <param name="Episodes">How many episodes there are.</param>
public sealed record ArrSeason(int Number, bool Monitored, int Files, int Episodes);

/// <summary>One entry in Sonarr's or Radarr's history of a title.</summary>
/// <param name="Kind">grabbed, imported, deleted …</param>
/// <param name="Title">Which release it was about.</param>
/// <param name="Message">What was said about it.</param>
/// <param name="Reason">Why it failed, when it did.</param>
public sealed record ArrEvent(DateTime At, string Kind, string Title, string Message, string Reason);

/// <summary>What Radarr or Sonarr says about a title's release.</summary>
/// <param name="Status">The bare status word.</param>
/// <param name="InCinemas">Cinema date, for a movie.</param>
/// <param name="Digital">Digital release date.</param>
/// <param name="Physical">Physical release date.</param>
/// <param name="Out">Whether the movie is genuinely out.</param>
/// <param name="Service">Radarr or Sonarr.</param>
public sealed record ReleaseFacts(string Status, DateTime? InCinemas, DateTime? Digital, DateTime? Physical, bool Out, string Service);

/// <summary>One item waiting in Sonarr's, Radarr's or Lidarr's download queue.</summary>
/// <param name="QueueId">The queue entry, for removing it.</param>
/// <param name="ArrId">Movie, album or series id, whichever the ARR is.</param>
/// <param name="ArtistId">Lidarr's artist id.</param>
/// <param name="SeasonNumber">Season, for a series.</param>
/// <param name="Episode">Episode number, for a series.</param>
/// <param name="Title">The download's release name.</param>
/// <param name="Status">downloading …</param>
/// <param name="TrackedState">How the tracked download stands.</param>
/// <param name="LongState">importPending, failedPending, importBlocked …</param>
/// <param name="Messages">What the ARR has to say about it.</param>
/// <param name="Size">Bytes total.</param>
/// <param name="SizeLeft">Bytes still to go.</param>
/// <param name="ReadyAt">When it should be done, when it is downloading.</param>
/// <param name="DownloadId">The download-client job.</param>
/// <param name="WhoTitle">The movie's, album's or series' title.</param>
/// <param name="WhoYear">Its year, when there is one.</param>
public sealed record ArrQueueRow(int QueueId, int? ArrId, int? ArtistId, int? SeasonNumber, int? Episode, string Title, string Status, string TrackedState, string LongState, IReadOnlyList<string> Messages, double Size, double SizeLeft, DateTime? ReadyAt, string DownloadId, string WhoTitle, int? WhoYear);

/// <summary>A health warning Sonarr, Radarr or Lidarr reports about itself.</summary>
/// <param name="Type">Its level, lower-case.</param>
/// <param name="Source">Which check raised it.</param>
/// <param name="Message">What went wrong.</param>
public sealed record ArrHealth(string Type, string Source, string Message);

/// <param name="Kind">grabbed, imported, deleted …</param>
/// <param name="Title">What it was about.</param>
/// <param name="Release">Which release it was about.</param>
/// <param name="Detail">Why it failed, when it did.</param>
public sealed record ArrActivity(DateTime At, string Kind, string Title, string Release, string Detail);

/// <param name="Size">File size in bytes.</param>
/// <param name="Questions">Why Sonarr will not import it unattended, one per answer it refuses to make.</param>
/// <param name="Ready">It is already clear what the file belongs to.</param>
/// <param name="Raw">The whole row, passed back to ManualImport for the pair it already resolved.</param>
public sealed record ArrImportFile(string Path, string Name, double Size, string Pair, string Quality, IReadOnlyList<string> Questions, bool Ready, JsonElement Raw);

/// <param name="Indexer">The indexer's id, for the grab call.</param>
/// <param name="Who">Who offers it.</param>
/// <param name="Size">Its size in bytes.</param>
/// <param name="Quality">As Radarr files it.</param>
/// <param name="Reject">Whether Radarr rejects it.</param>
/// <param name="Why">What Radarr rejects it for; empty when nothing does.</param>
/// <param name="Seeders">Seeders for a torrent.</param>
public sealed record ArrRelease(string Guid, int Indexer, string Title, string Who, double Size, string Quality, IReadOnlyList<string> Tongue, bool Reject, IReadOnlyList<string> Why, int Age, int? Seeders, string Protocol, int Score);

/// <param name="Season">Which season it is in.</param>
/// <param name="Number">Which episode it is.</param>
/// <param name="Has">A file exists on disk.</param>
/// <param name="Who">Its title.</param>
public sealed record ArrEpisode(int Season, int Number, bool Has, string Who);

/// <summary>Talks to a Radarr, Sonarr or Lidarr through its API.</summary>
public sealed class ArrApi(string kind, ArrServer server)
{
    /// <summary>
    /// One client for all instances. Redirects are not followed so that CallAsync can report a 3xx
    /// as a wrong address, and the client timeout is infinite because each call sets its own
    /// deadline through a linked token.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private readonly ArrServer _server = server;
    private readonly string _kind = kind;

    private bool Movies => _kind == "radarr";
    private bool Music => _kind == "lidarr";
    private string App => Movies ? "Radarr" : Music ? "Lidarr" : "Sonarr";

    /// <summary>The version, when this answers as the ARR it should be.</summary>
    public async Task<string> CheckAsync(CancellationToken token)
    {
        var status = await CallAsync(HttpMethod.Get, "system/status", null, token);
        var name = Text(status, "appName");
        // A body that parses but has no appName is treated the same as no ARR at all, so a
        // different web app on the port is reported rather than its version returned.
        if (status.ValueKind is not JsonValueKind.Object || name.Length == 0) throw new ArrException("Unter dieser Adresse antwortet kein " + App + ".");
        // A Sonarr configured as Radarr answers with a different appName; that name is quoted in
        // the message so the wrong kind is visible.
        if (!name.Equals(App, StringComparison.OrdinalIgnoreCase)) throw new ArrException("Unter dieser Adresse antwortet " + name + ", nicht " + App + ".");
        return Text(status, "version");
    }

    /// <summary>Everything waiting in the download queue.</summary>
    public async Task<List<ArrQueueRow>> QueueAsync(CancellationToken token)
    {
        // Only the first page of 200 is read, so a longer queue is cut off silently.
        var path = Movies
            ? "queue?page=1&pageSize=200&includeUnknownMovieItems=true&includeMovie=true"
            : Music ? "queue?page=1&pageSize=200&includeUnknownArtistItems=true&includeArtist=true&includeAlbum=true"
            : "queue?page=1&pageSize=200&includeUnknownSeriesItems=true&includeSeries=true&includeEpisode=true";
        var page = await CallAsync(HttpMethod.Get, path, null, token);
        // A missing records array means the address answers with something other than an ARR
        // queue.
        if (page.ValueKind is not JsonValueKind.Object || !page.TryGetProperty("records", out var records) || records.ValueKind is not JsonValueKind.Array) throw new ArrException("Unter dieser Adresse antwortet kein " + App + ".");
        return records.EnumerateArray().Where(r => r.ValueKind is JsonValueKind.Object).Select(ReadRow).ToList();
    }
    /// <summary>One row of the queue.</summary>
    ArrQueueRow ReadRow(JsonElement r)
    {
        // Which owner object to read depends on the kind; when absent, a default element keeps the
        // title empty and the year null below.
        var who = r.TryGetProperty(Movies ? "movie" : Music ? "album" : "series", out var w) && w.ValueKind is JsonValueKind.Object ? w : default;
        var episode = r.TryGetProperty("episode", out var ep) && ep.ValueKind is JsonValueKind.Object ? ep : default;
        var messages = new List<string>();
        if (r.TryGetProperty("statusMessages", out var list) && list.ValueKind is JsonValueKind.Array)
            foreach (var message in list.EnumerateArray().Where(x => x.ValueKind is JsonValueKind.Object))
                if (message.TryGetProperty("messages", out var strings) && strings.ValueKind is JsonValueKind.Array)
                    messages.AddRange(strings.EnumerateArray().Where(x => x.ValueKind is JsonValueKind.String).Select(x => x.GetString() ?? string.Empty));
        var error = Text(r, "errorMessage");
        if (error.Length > 0) messages.Add(error);
        return new(Int(r, "id") ?? 0, Int(r, Movies ? "movieId" : Music ? "albumId" : "seriesId"), Music ? Int(r, "artistId") : null,
            Int(r, "seasonNumber") ?? (episode.ValueKind is JsonValueKind.Object ? Int(episode, "seasonNumber") : null), episode.ValueKind is JsonValueKind.Object ? Int(episode, "episodeNumber") : null,
            Text(r, "title"), Text(r, "status"), Text(r, "trackedDownloadStatus"), Text(r, "trackedDownloadState"), messages.Where(m => m.Length > 0).Distinct().ToList(),
            Number(r, "size") ?? 0, Number(r, "sizeleft") ?? 0, Date(r, "estimatedCompletionTime"), Text(r, "downloadId"),
            who.ValueKind is JsonValueKind.Object ? Text(who, "title") : string.Empty, who.ValueKind is JsonValueKind.Object ? Int(who, "year") : null);
    }

    /// <summary>The movie this is, or null.</summary>
    public async Task<ArrTitle?> FindAsync(string? tmdb, string? tvdb, string name, int? year, CancellationToken token)
    {
        if (Movies)
        {
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits count;
            // otherwise there is nothing to look up.
            if (!int.TryParse(tmdb, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return null;
            return Items(await CallAsync(HttpMethod.Get, "movie?tmdbId=" + id, null, token)).Select(ReadMovie).FirstOrDefault();
        }
        // A tvdb id that matches nothing falls through to scanning the whole series list below.
        if (int.TryParse(tvdb, NumberStyles.None, CultureInfo.InvariantCulture, out var series))
        {
            var good = Items(await CallAsync(HttpMethod.Get, "series?tvdbId=" + series, null, token)).Select(ReadSeries).FirstOrDefault();
            if (good is not null) return good;
        }
        var all = Items(await CallAsync(HttpMethod.Get, "series", null, token)).Select(ReadSeries).ToList();
        // The name match is a last resort only when there is no tvdb id and the series carries no
        // tmdb id itself, so a title match cannot override a known id; a null year matches any
        // year.
        return all.FirstOrDefault(s => tmdb is not null && s.Tmdb == tmdb)
            ?? all.FirstOrDefault(s => tvdb is null && s.Tmdb is null && string.Equals(s.Title, name, StringComparison.OrdinalIgnoreCase) && (year is null || s.Year == year));
    }

    /// <summary>When Radarr or Sonarr says this thing is in the cinema, then on disc.</summary>
    /// <remarks>
    /// What counts is whether it is out. For a series that is its first air date having passed
    /// while its status is not "upcoming".
    /// </remarks>
    public async Task<ReleaseFacts?> ReleaseAsync(string? tmdb, string? tvdb, string title, CancellationToken token)
    {
        if (Movies)
        {
            if (!int.TryParse(tmdb, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return null;
            // The library says whether it is there — and that is the answer that cannot mislead.
            // When the movie is in Radarr's library, Radarr's word is what counts.
            var known = Items(await CallAsync(HttpMethod.Get, "movie?tmdbId=" + id, null, token)).FirstOrDefault();
            var inLibrary = known.ValueKind is JsonValueKind.Object;
            // A movie outside the library is looked up instead, which carries dates but no
            // isAvailable, so "out" then rests on the status word alone.
            if (!inLibrary)
                known = await CallAsync(HttpMethod.Get, "movie/lookup/tmdb?tmdbId=" + id, null, token);
            if (known.ValueKind is not JsonValueKind.Object) return null;
            var status = Text(known, "status");
            return new(status, Date(known, "inCinemas"), Date(known, "digitalRelease"), Date(known, "physicalRelease"),
                inLibrary ? Flag(known, "isAvailable") : string.Equals(status, "released", StringComparison.OrdinalIgnoreCase), "Radarr");
        }
        // With a usable tvdb id the search term becomes "tvdb:123", which asks for an exact id
        // match instead of a title search.
        var term = int.TryParse(tvdb, NumberStyles.None, CultureInfo.InvariantCulture, out var series) ? "tvdb:" + series : title;
        var hit = Items(await CallAsync(HttpMethod.Get, "series/lookup?term=" + Uri.EscapeDataString(term), null, token)).FirstOrDefault();
        if (hit.ValueKind is not JsonValueKind.Object) return null;
        var s = Text(hit, "status");
        var first = Date(hit, "firstAired");
        // Out needs both: a first air date at or before now, and a status other than upcoming. A
        // series with no air date is never out.
        return new ReleaseFacts(s, first, null, null, first is { } gone && gone <= DateTime.UtcNow && !string.Equals(s, "upcoming", StringComparison.OrdinalIgnoreCase), "Sonarr");
    }

    /// <summary>An artist or an album in Lidarr, keyed by its MusicBrainz id.</summary>
    public async Task<ArrTitle?> FindMusicAsync(string mbid, bool artist, CancellationToken token)
        => Items(await CallAsync(HttpMethod.Get, (artist ? "artist?mbId=" : "album?foreignAlbumId=") + Uri.EscapeDataString(mbid), null, token)).Select(x => ReadMusic(x, artist)).FirstOrDefault();

    /// <summary>What the Arr view needs from an artist or an album.</summary>
    static ArrTitle ReadMusic(JsonElement x, bool artist)
    {
        var stats = x.TryGetProperty("statistics", out var s) && s.ValueKind is JsonValueKind.Object ? s : default;
        var files = stats.ValueKind is JsonValueKind.Object ? Int(stats, "trackFileCount") ?? 0 : 0;
        var tracks = stats.ValueKind is JsonValueKind.Object ? Int(stats, "trackCount") ?? 0 : 0;
        var monitored = Flag(x, "monitored");
        // Music has no year or availability gate, so Available is always true; "has it" needs at
        // least one track and every track present, so 0 of 0 is false.
        return new(Int(x, "id") ?? 0, Text(x, artist ? "artistName" : "title"), null, monitored,
            tracks > 0 && files >= tracks, true, Date(x, "releaseDate"), null, Int(x, "qualityProfileId") ?? 0, null, null,
            [new ArrSeason(0, monitored, files, tracks)]);
    }

    /// <summary>Puts an artist in Lidarr and searches for it, the way Radarr does for a movie.</summary>
    public async Task AddMusicAsync(string mbid, bool artist, CancellationToken token)
    {
        var folders = Items(await CallAsync(HttpMethod.Get, "rootfolder", null, token)).ToList();
        if (folders.Count == 0) throw new ArrException("In Lidarr ist kein Stammordner eingerichtet.");
        // The first root folder is used; its default profiles win, then the first profile Lidarr
        // lists, then 0.
        var root = folders[0];
        var quality = Int(root, "defaultQualityProfileId") ?? Items(await CallAsync(HttpMethod.Get, "qualityprofile", null, token)).Select(p => Int(p, "id")).FirstOrDefault() ?? 0;
        var metadata = Int(root, "defaultMetadataProfileId") ?? Items(await CallAsync(HttpMethod.Get, "metadataprofile", null, token)).Select(p => Int(p, "id")).FirstOrDefault() ?? 0;
        // The lookup result is Lidarr's own answer, echoed back — so no field of it gets guessed.
        var found = Items(await CallAsync(HttpMethod.Get, (artist ? "artist" : "album") + "/lookup?term=" + Uri.EscapeDataString("lidarr:" + mbid), null, token)).FirstOrDefault();
        if (found.ValueKind is not JsonValueKind.Object) throw new ArrException("Lidarr findet diesen Titel nicht.");
        // The lookup body is sent back whole with only the fields below overwritten.
        var body = JsonNode.Parse(found.GetRawText())!.AsObject();
        if (artist)
        {
            // An artist is added monitoring all albums and searched at once.
            Stamp(body, "all", true);
            await CallAsync(HttpMethod.Post, "artist", body.ToJsonString(), token);
        }
        else
        {
            if (body["artist"] is not JsonObject owner) throw new ArrException("Lidarr nennt zu diesem Album keinen Künstler.");
            // For an album the artist is added with no albums monitored and no search, so only
            // this album gets monitored and searched.
            Stamp(owner, "none", false);
            body["monitored"] = true;
            body["addOptions"] = new JsonObject { ["searchForNewAlbum"] = true };
            await CallAsync(HttpMethod.Post, "album", body.ToJsonString(), token);
        }

        void Stamp(JsonObject who, string monitor, bool search)
        {
            who["qualityProfileId"] = quality;
            who["metadataProfileId"] = metadata;
            who["rootFolderPath"] = Text(root, "path");
            who["monitored"] = true;
            who["addOptions"] = new JsonObject { ["monitor"] = monitor, ["searchForMissingAlbums"] = search };
        }
    }
    /// <summary>A movie as Radarr describes it.</summary>
    static ArrTitle ReadMovie(JsonElement m)
    {
        var cinema = Date(m, "inCinemas");
        // The earlier of the digital and physical dates; Min ignores the nulls, and with both
        // missing it gives null.
        var home = new[] { Date(m, "digitalRelease"), Date(m, "physicalRelease") }.Where(d => d is not null).Min();
        // For announced or in-cinema availability the cinema date counts first; otherwise the home
        // release does, falling back to cinema. Example: cinema 1 March, digital 10 May, minimum
        // "released" gives 10 May.
        var available = Text(m, "minimumAvailability")?.ToLowerInvariant() is "announced" or "incinemas" ? (cinema ?? home) : home ?? cinema;
        return new ArrTitle(Int(m, "id") ?? 0, Text(m, "title"), Int(m, "year"), Flag(m, "monitored"), Flag(m, "hasFile"), Flag(m, "isAvailable"), available, Text(m, "minimumAvailability"), Int(m, "qualityProfileId") ?? 0, Int(m, "tmdbId") is { } tmdb ? tmdb.ToString(CultureInfo.InvariantCulture) : null, null, Array.Empty<ArrSeason>());
    }

    /// <summary>A series and its seasons.</summary>
    static ArrTitle ReadSeries(JsonElement s)
    {
        var seasons = new List<ArrSeason>();
        if (s.TryGetProperty("seasons", out var list) && list.ValueKind is JsonValueKind.Array)
            foreach (var x in list.EnumerateArray().Where(v => v.ValueKind is JsonValueKind.Object))
            {
                var stats = x.TryGetProperty("statistics", out var t) && t.ValueKind is JsonValueKind.Object ? t : default;
                seasons.Add(new(Int(x, "seasonNumber") ?? 0, Flag(x, "monitored"), stats.ValueKind is JsonValueKind.Object ? Int(stats, "episodeFileCount") ?? 0 : 0, stats.ValueKind is JsonValueKind.Object ? Int(stats, "episodeCount") ?? 0 : 0));
            }
        // A series counts as having a file when any season has one; ids of 0 or less are read as
        // absent.
        return new ArrTitle(Int(s, "id") ?? 0, Text(s, "title"), Int(s, "year"), Flag(s, "monitored"), seasons.Any(x => x.Files > 0), true, null, null, Int(s, "qualityProfileId") ?? 0, Int(s, "tmdbId") is > 0 ? Int(s, "tmdbId")!.Value.ToString(CultureInfo.InvariantCulture) : null, Int(s, "tvdbId") is > 0 ? Int(s, "tvdbId")!.Value.ToString(CultureInfo.InvariantCulture) : null, seasons);
    }

    /// <summary>Moves a title to another quality profile.</summary>
    public async Task SetProfileAsync(int titleId, int profileId, CancellationToken token)
    {
        if (Music) throw new ArrException("In Lidarr lässt sich das Profil hier nicht wechseln.");
        var path = (Movies ? "movie/" : "series/") + titleId.ToString(CultureInfo.InvariantCulture);
        var found = await CallAsync(HttpMethod.Get, path, null, token);
        if (found.ValueKind is not JsonValueKind.Object) throw new ArrException(App + " kennt diesen Titel nicht mehr.");
        // The full current record is sent back with only the profile changed, since the PUT
        // replaces the title.
        var body = JsonNode.Parse(found.GetRawText())!.AsObject();
        body["qualityProfileId"] = profileId;
        await CallAsync(HttpMethod.Put, path, body.ToJsonString(), token, 30);
    }

    /// <summary>Their quality profiles, by id to name.</summary>
    public async Task<Dictionary<int, string>> ProfilesAsync(CancellationToken token) => Items(await CallAsync(HttpMethod.Get, "qualityprofile", null, token)).GroupBy(p => Int(p, "id") ?? 0).ToDictionary(g => g.Key, g => Text(g.First(), "name"));

    /// <summary>What has happened to one title, newest first.</summary>
    public async Task<List<ArrEvent>> EventsAsync(int titleId, CancellationToken token)
    {
        var path = (Movies ? "history/movie?movieId=" : "history/series?seriesId=") + titleId;
        return Items(await CallAsync(HttpMethod.Get, path, null, token)).Select(e =>
        {
            var data = e.TryGetProperty("data", out var d) && d.ValueKind is JsonValueKind.Object ? d : default;
            // Events without a parseable date get DateTime.MinValue and so sort last.
            return new ArrEvent(Date(e, "date") ?? DateTime.MinValue, Text(e, "eventType"), Text(e, "sourceTitle"),
                data.ValueKind is JsonValueKind.Object ? Text(data, "message") : string.Empty, data.ValueKind is JsonValueKind.Object ? Text(data, "reason") : string.Empty);
        }).OrderByDescending(e => e.At).ToList();
    }
    /// <summary>
    /// Warnings without a message are dropped.
    /// </summary>
    public async Task<List<ArrHealth>> HealthAsync(CancellationToken token) => Items(await CallAsync(HttpMethod.Get, "health", null, token)).Select(h => new ArrHealth(Text(h, "type").ToLowerInvariant(), Text(h, "source"), Text(h, "message"))).Where(h => h.Message.Length > 0).ToList();

    /// <summary>The last things Sonarr or Radarr did, newest first.</summary>
    public async Task<List<ArrActivity>> HistoryAsync(int count, CancellationToken token)
    {
        var path = "history?page=1&pageSize=" + count + "&sortKey=date&sortDirection=descending"
            + (Movies ? "&includeMovie=true" : Music ? "&includeArtist=true&includeAlbum=true" : "&includeSeries=true&includeEpisode=true");
        var page = await CallAsync(HttpMethod.Get, path, null, token);
        // Some answers are paged with records, others a bare array; both are read.
        var records = page.ValueKind is JsonValueKind.Object && page.TryGetProperty("records", out var r) ? r : page;
        return Items(records).Select(e =>
        {
            // With one side missing, the trim strips the dangling dash so only the other name
            // remains.
            var name = Movies ? Deep(e, "movie", "title") : Music ? (Deep(e, "artist", "artistName") + " – " + Deep(e, "album", "title")).Trim(' ', '–') : Deep(e, "series", "title");
            var episode = Deep2(e, "episode");
            if (!Movies && !Music && episode.ValueKind is JsonValueKind.Object && Int(episode, "seasonNumber") is { } season && Int(episode, "episodeNumber") is { } number)
                name += " S" + season.ToString("00", CultureInfo.InvariantCulture) + "E" + number.ToString("00", CultureInfo.InvariantCulture);
            var data = Deep2(e, "data");
            // The message is preferred; the reason fills in only when there is no message.
            var detail = data.ValueKind is JsonValueKind.Object ? (Text(data, "message").Length > 0 ? Text(data, "message") : Text(data, "reason")) : string.Empty;
            return new ArrActivity(Date(e, "date") ?? DateTime.MinValue, Text(e, "eventType"), name, Text(e, "sourceTitle"), detail);
        }).ToList();

        static string Deep(JsonElement e, string owner, string field)
            => Deep2(e, owner).ValueKind is JsonValueKind.Object ? Text(Deep2(e, owner), field) : string.Empty;
        static JsonElement Deep2(JsonElement e, string owner) => e.TryGetProperty(owner, out var v) && v.ValueKind is JsonValueKind.Object ? v : default;
    }

    /// <summary>Every episode of a series, with whether it has a file.</summary>
    public async Task<List<ArrEpisode>> EpisodesAsync(int seriesId, CancellationToken token) => Items(await CallAsync(HttpMethod.Get, "episode?seriesId=" + seriesId, null, token)).Select(e => new ArrEpisode(Int(e, "seasonNumber") ?? 0, Int(e, "episodeNumber") ?? 0, Flag(e, "hasFile"), Text(e, "title"))).ToList();

    /// <summary>Searches indexers for one movie, series, artist or album.</summary>
    public Task SearchAsync(int titleId, bool artist, CancellationToken token)
        => CallAsync(HttpMethod.Post, "command", Movies ? "{\"name\":\"MoviesSearch\",\"movieIds\":[" + titleId + "]}" : Music ? (artist ? "{\"name\":\"ArtistSearch\",\"artistId\":" + titleId + "}" : "{\"name\":\"AlbumSearch\",\"albumIds\":[" + titleId + "]}") : "{\"name\":\"SeriesSearch\",\"seriesId\":" + titleId + "}", token);

    /// <summary>The files of a download that can be imported by hand, with what stands in the way of each.</summary>
    /// <remarks>By downloadId when there is one, by folder when there is not. When the download id finds
    /// nothing, the folder comes from the queue.</remarks>
    public async Task<List<ArrImportFile>> ImportListAsync(string downloadId, string folder, int? arrId, CancellationToken token)
    {
        // Radarr needs the movie named; Sonarr does not.
        var movie = Movies && arrId is > 0 ? "&movieId=" + arrId : string.Empty;
        // Without a download id the folder is searched; with one the id wins and the folder is
        // ignored on this first try.
        var path = "manualimport?filterExistingFiles=false&" + (string.IsNullOrWhiteSpace(downloadId) ? "folder=" + Uri.EscapeDataString(folder.Trim()) : "downloadId=" + Uri.EscapeDataString(downloadId)) + movie;
        var list = Items(await CallAsync(HttpMethod.Get, path, null, token, 60)).Select(f => ReadImport(f, arrId)).ToList();
        // Results by id are returned as they are, even empty, when there is no id.
        if (list.Count > 0 || string.IsNullOrWhiteSpace(downloadId)) return list;
        // Nothing found by the download id — ask the queue where the client put it and name the folder.
        var output = await OutputPathAsync(downloadId, token);
        if (output.Length == 0) throw new ArrException(App + " nennt für diesen Download keinen Ordner. Der Download-Client meldet vermutlich keinen Zielpfad.");
        list = Items(await CallAsync(HttpMethod.Get, "manualimport?filterExistingFiles=false&folder=" + Uri.EscapeDataString(output) + movie, null, token, 60)).Select(f => ReadImport(f, arrId)).ToList();
        if (list.Count == 0) throw new ArrException(App + " findet im Ordner „" + output + "“ keine Videodatei. Prüfe, ob der Download dort liegt, " + App + " ihn lesen darf und der Pfad aus Sicht von " + App + " stimmt.");
        return list;
    }

    /// <summary>Where the client put a download — from the queue.</summary>
    async Task<string> OutputPathAsync(string downloadId, CancellationToken token)
    {
        var include = Movies ? "includeUnknownMovieItems" : Music ? "includeUnknownArtistItems" : "includeUnknownSeriesItems";
        // A larger page than QueueAsync so the download is more likely found among many entries.
        var page = await CallAsync(HttpMethod.Get, "queue?page=1&pageSize=1000&" + include + "=true", null, token, 30);
        if (page.ValueKind is not JsonValueKind.Object || !page.TryGetProperty("records", out var records)) return string.Empty;
        // The first matching row with a non-empty output path, compared ignoring case.
        return Items(records).Where(r => string.Equals(Text(r, "downloadId"), downloadId, StringComparison.OrdinalIgnoreCase))
            .Select(r => Text(r, "outputPath")).Where(p => p.Length > 0).FirstOrDefault() ?? string.Empty;
    }

    ArrImportFile ReadImport(JsonElement f, int? arrId)
    {
        JsonElement Sub(string name) => f.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.Object ? v : default;
        int Count(string name) => f.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.Array ? v.GetArrayLength() : 0;
        var reasons = new List<string>();
        if (f.TryGetProperty("rejections", out var rejections) && rejections.ValueKind is JsonValueKind.Array)
            reasons.AddRange(rejections.EnumerateArray().Select(r => Text(r, "reason")).Where(r => r.Length > 0));
        string pair;
        bool decided;
        if (Movies)
        {
            pair = Text(Sub("movie"), "title");
            // Radarr can import once a movie is known, either matched in the row or given by the
            // caller.
            decided = Int(Sub("movie"), "id") is > 0 || arrId is > 0;
        }
        else if (Music)
        {
            pair = (Text(Sub("artist"), "artistName") + " – " + Text(Sub("album"), "title")).Trim(' ', '–');
            // Music is ready only with artist, album and at least one track resolved.
            decided = Int(Sub("artist"), "id") is > 0 && Int(Sub("album"), "id") is > 0 && Count("tracks") > 0;
        }
        else
        {
            pair = Text(Sub("series"), "title") + (Count("episodes") > 0 ? " · " + Count("episodes") + " Folge(n)" : string.Empty);
            // A series file is ready only with the series and at least one episode resolved.
            decided = Int(Sub("series"), "id") is > 0 && Count("episodes") > 0;
        }
        var quality = f.TryGetProperty("quality", out var q) && q.ValueKind is JsonValueKind.Object && q.TryGetProperty("quality", out var qq) ? Text(qq, "name") : string.Empty;
        return new ArrImportFile(Text(f, "path"), Text(f, "name").Length > 0 ? Text(f, "name") : Text(f, "relativePath"), Number(f, "size") ?? 0, pair, quality, reasons, decided, f);
    }

    /// <summary>Pulls a downloaded release into the library, through the ARR's importer.</summary>
    public Task ImportAsync(IEnumerable<ArrImportFile> files, string? downloadId, int? arrId, CancellationToken token)
    {
        var array = new JsonArray();
        foreach (var file in files)
        {
            var f = file.Raw;
            // The caller's download id wins over the one the row carries; quality, languages and
            // release group are copied from the row unchanged.
            var fields = new JsonObject { ["path"] = file.Path, ["quality"] = Take(f, "quality"), ["languages"] = Take(f, "languages"), ["releaseGroup"] = Take(f, "releaseGroup"), ["downloadId"] = downloadId ?? (Text(f, "downloadId").Length > 0 ? Text(f, "downloadId") : null) };
            // The matched movie wins; the caller's id fills in only when the row names none.
            if (Movies) fields["movieId"] = IdOf(f, "movie") ?? arrId;
            else if (Music) { fields["artistId"] = IdOf(f, "artist"); fields["albumId"] = IdOf(f, "album"); fields["albumReleaseId"] = Take(f, "albumReleaseId"); fields["trackIds"] = Ids(f, "tracks"); }
            else { fields["seriesId"] = IdOf(f, "series"); fields["seasonNumber"] = Take(f, "seasonNumber"); fields["episodeIds"] = Ids(f, "episodes"); }
            array.Add(fields);
        }
        var body = new JsonObject { ["name"] = "ManualImport", ["files"] = array, ["importMode"] = "auto" };
        return CallAsync(HttpMethod.Post, "command", body.ToJsonString(), token);

        int? IdOf(JsonElement c, string name) => c.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.Object ? Int(v, "id") : null;
        // Entries without an id become JSON nulls in the array rather than being skipped.
        JsonArray Ids(JsonElement j, string name) { var a = new JsonArray(); if (j.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.Array) foreach (var x in v.EnumerateArray()) a.Add(Int(x, "id")); return a; }
    }

    /// <summary>Pulls one back out.</summary>
    public Task RemoveAsync(int queueId, CancellationToken token) => CallAsync(HttpMethod.Delete, "queue/" + queueId + "?removeFromClient=true&blocklist=true&skipRedownload=true", null, token);

    /// <summary>The episode's id, and its file's id when it is already on disk.</summary>
    public async Task<(int Index, int? File)?> EpisodeAsync(int seriesId, int season, int number, CancellationToken token)
    {
        var e = Items(await CallAsync(HttpMethod.Get, "episode?seriesId=" + seriesId, null, token)).FirstOrDefault(x => Int(x, "seasonNumber") == season && Int(x, "episodeNumber") == number);
        if (e.ValueKind is not JsonValueKind.Object || Int(e, "id") is not { } id) return null;
        // A file id of 0 means no file on disk and becomes null.
        return (id, Int(e, "episodeFileId") is { } file && file > 0 ? file : null);
    }

    /// <summary>The id of the file Radarr already has, or null.</summary>
    public async Task<int?> MovieFileAsync(int movieId, CancellationToken token)
    {
        var movie = await CallAsync(HttpMethod.Get, "movie/" + movieId, null, token);
        return movie.ValueKind is JsonValueKind.Object && movie.TryGetProperty("movieFile", out var f) && f.ValueKind is JsonValueKind.Object ? Int(f, "id") : null;
    }

    /// <summary>Releases the indexers offer for this title, at most 150.</summary>
    public async Task<List<ArrRelease>> ReleasesAsync(int movieId, int? episodeId, CancellationToken token)
    {
        // For a series the episode id is required; a null one goes into the query as an empty
        // value.
        var path = Movies ? "release?movieId=" + movieId : "release?episodeId=" + episodeId;
        return Items(await CallAsync(HttpMethod.Get, path, null, token, 120)).Select(r =>
        {
            var quality = r.TryGetProperty("quality", out var q) && q.ValueKind is JsonValueKind.Object && q.TryGetProperty("quality", out var qq) ? Text(qq, "name") : string.Empty;
            var tongue = r.TryGetProperty("languages", out var l) ? Items(l).Select(x => Text(x, "name")).Where(x => x.Length > 0).ToList() : new List<string>();
            // Rejections may be plain strings or objects with a reason; at most four are kept.
            var reasons = r.TryGetProperty("rejections", out var rj) && rj.ValueKind is JsonValueKind.Array ? rj.EnumerateArray().Select(x => x.ValueKind is JsonValueKind.String ? x.GetString() ?? string.Empty : Text(x, "reason")).Where(x => x.Length > 0).Take(4).ToList() : new List<string>();
            return new ArrRelease(Text(r, "guid"), Int(r, "indexerId") ?? 0, Text(r, "title"), Text(r, "indexer"), Number(r, "size") ?? 0, quality, tongue, Flag(r, "rejected"), reasons, Int(r, "age") ?? 0, Int(r, "seeders"), Text(r, "protocol"), Int(r, "customFormatScore") ?? 0);
        }).Where(r => r.Guid.Length > 0).Take(150).ToList();
    }

    /// <summary>Hands one release to the download client — the same thing clicking it in Radarr does.</summary>
    public Task GrabAsync(string guid, int indexerId, CancellationToken token)
        => CallAsync(HttpMethod.Post, "release", JsonSerializer.Serialize(new { guid, indexerId }), token, 60);

    /// <summary>Deletes a file Radarr or Sonarr has, leaving the rest of the title alone.</summary>
    public Task DeleteFileAsync(int fileId, CancellationToken token)
        => CallAsync(HttpMethod.Delete, (Movies ? "moviefile/" : "episodefile/") + fileId, null, token, 30);

    /// <summary>Searches again for one movie or one episode.</summary>
    public Task SearchOneAsync(int movieId, int? episodeId, CancellationToken token)
        => CallAsync(HttpMethod.Post, "command", Movies ? "{\"name\":\"MoviesSearch\",\"movieIds\":[" + movieId + "]}" : "{\"name\":\"EpisodeSearch\",\"episodeIds\":[" + episodeId + "]}", token);

    /// <summary>
    /// Anything that is not an array yields nothing, and non-object entries are dropped, so callers
    /// can enumerate a default or error body without checks.
    /// </summary>
    static IEnumerable<JsonElement> Items(JsonElement root) => root.ValueKind is JsonValueKind.Array ? root.EnumerateArray().Where(x => x.ValueKind is JsonValueKind.Object) : Array.Empty<JsonElement>();
    /// <summary>
    /// Only a literal JSON true counts; the string "true", a missing field or null all read as
    /// false.
    /// </summary>
    static bool Flag(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True;
    /// <summary>
    /// Numbers come back as their raw JSON text, so an id sent as 42 reads as "42"; anything else,
    /// and a receiver that is not an object, gives the empty string, never null.
    /// </summary>
    static string Text(JsonElement e, string name) => e.ValueKind is JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v.ValueKind is JsonValueKind.String ? v.GetString() ?? string.Empty : v.ValueKind is JsonValueKind.Number ? v.GetRawText() : string.Empty : string.Empty;
    /// <summary>
    /// Built on Text, so a numeric string such as "1.5e3" also parses, to 1500; missing or
    /// non-numeric fields give null.
    /// </summary>
    static double? Number(JsonElement e, string name) => double.TryParse(Text(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Truncates toward zero and is unchecked: 3.9 becomes 3, and a value past int's range comes
    /// back as an unspecified int rather than null.
    /// </summary>
    static int? Int(JsonElement e, string name) => Number(e, name) is { } n ? (int)n : null;
    /// <summary>
    /// Dates without an offset are taken as UTC, and every result is converted to UTC, so
    /// comparisons against DateTime.UtcNow hold.
    /// </summary>
    static DateTime? Date(JsonElement e, string name) => DateTime.TryParse(Text(e, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var v) ? v : null;

    /// <summary>The reason Sonarr or Radarr printed in its error body, or nothing.</summary>
    static string Refusal(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            // Some error bodies are arrays of validation failures; only the first entry is read.
            // An empty array gives a default element and Text then returns empty.
            var root = document.RootElement.ValueKind is JsonValueKind.Array ? document.RootElement.EnumerateArray().FirstOrDefault() : document.RootElement;
            var message = Text(root, "errorMessage");
            // The result starts with a space so it can be appended straight after the sentence in
            // CallAsync, or is empty when there is nothing to add.
            return (message.Length > 0 ? message : Text(root, "message")) is { Length: > 0 } said ? " " + said : string.Empty;
        }
        catch (JsonException) { return string.Empty; }
    }

    /// Sends one request and hands back the parsed body.
    private async Task<JsonElement> CallAsync(HttpMethod method, string path, string? body, CancellationToken token, int seconds = 8)
    {
        // The deadline is per call, 8 seconds unless the caller asks for more; the linked source
        // also keeps the caller's own cancellation.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(TimeSpan.FromSeconds(seconds));
        // Lidarr speaks API v1, the others v3; the server URL is used as given, so a trailing
        // slash there yields a double slash.
        using var req = new HttpRequestMessage(method, _server.Url + (Music ? "/api/v1/" : "/api/v3/") + path);
        req.Headers.Add("X-Api-Key", _server.ApiKey);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        try
        {
            // A timeout surfaces as OperationCanceledException; the filter below turns it into a
            // timeout message only when the caller did not cancel, so a real cancellation still
            // propagates unchanged.
            using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var code = (int)res.StatusCode;
            // Checked before reading the body, so redirects and auth failures never reach the
            // generic error branch with its parsed refusal text.
            if (code is >= 300 and < 400) throw new ArrException(App + " leitet auf eine andere Adresse um. Prüfe http/https und den Pfad in der Adresse.");
            if (code == 401) throw new ArrException(App + " lehnt den API-Schlüssel ab.");
            if (code == 403) throw new ArrException(App + " verweigert den Zugriff (Fehler 403).");
            if (code == 404) throw new ArrException("Unter dieser Adresse antwortet kein " + App + " (Fehler 404).");
            var text = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (code is < 200 or >= 300) throw new ArrException(App + " antwortet mit Fehler " + code + "." + Refusal(text));
            // An empty success body, as a DELETE or PUT may return, gives a default element whose
            // ValueKind is Undefined; every reader here treats that as "nothing".
            if (text.Length == 0) return default;
            // Clone is needed because the element would otherwise point into the document disposed
            // at the end of this block.
            try { using var document = JsonDocument.Parse(text); return document.RootElement.Clone(); }
            catch (JsonException) { throw new ArrException("Unter dieser Adresse antwortet kein " + App + "."); }
        }
        catch (HttpRequestException e) when (e.InnerException is System.Security.Authentication.AuthenticationException) { throw new ArrException("Das HTTPS-Zertifikat von " + App + " wird nicht akzeptiert."); }
        catch (HttpRequestException) { throw new ArrException(App + " ist unter dieser Adresse nicht erreichbar."); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new ArrException(App + " antwortet nicht (Zeitüberschreitung)."); }
    }
    /// A copy of one property as a node, or null when there is none.
    internal static JsonNode? Take(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? JsonNode.Parse(v.GetRawText()) : null;
}
