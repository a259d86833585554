// The protocol Radarr, Sonarr and Lidarr share (see Radarr.cs, Sonarr.cs, Lidarr.cs): the routes under
// /api/v3 (/api/v1 for Lidarr) that the plugin's ArrApi calls, answering from the state the calls leave.
// The API key is NAME-key (e.g. radarr-key), or the STANDIN_KEY environment variable.
// POST /catalog [{…}] fills what the app's metadata source would know (the lookups answer from it);
// titles, indexers, the queue, history and files then change only through the API calls.
using System.Text.Json.Nodes;

public abstract class Servarr
{
    private readonly object _gate = new();
    private int _next = 1;
    protected readonly List<JsonObject> Catalog = [], Titles = [], Queue = [], History = [], Indexers = [], Commands = [];

    public abstract string Name { get; }
    protected abstract string App { get; }
    protected virtual string Api => "/api/v3";
    /// <summary>The resource of a title ("movie", "series", "album") and the queue's id field.</summary>
    protected abstract string Resource { get; }
    protected abstract string IdField { get; }
    protected abstract string FileResource { get; }
    protected string Key => Environment.GetEnvironmentVariable("STANDIN_KEY") ?? Name + "-key";

    protected int Next() => _next++;

    protected static string Str(JsonNode? n, string name) => n?[name] is JsonValue v ? v.ToString() : string.Empty;

    protected static int Int(JsonNode? n, string name) => int.TryParse(Str(n, name), out var i) ? i : 0;

    /// <summary>Whether the title has all its files; Sonarr counts episodes, Lidarr tracks.</summary>
    protected virtual void Refresh(JsonObject title) { }

    /// <summary>The catalogue entries a lookup term finds.</summary>
    protected virtual IEnumerable<JsonObject> Find(string resource, string term)
    {
        var colon = term.IndexOf(':');
        var (kind, value) = colon > 0 ? (term[..colon], term[(colon + 1)..]) : (string.Empty, term);
        return Catalog.Where(c => kind switch
        {
            "tmdb" => Str(c, "tmdbId") == value,
            "tvdb" => Str(c, "tvdbId") == value,
            "lidarr" => Str(c, "foreignAlbumId") == value || Str(c, "foreignArtistId") == value,
            _ => (Str(c, "title") + Str(c, "artistName")).Contains(term, StringComparison.OrdinalIgnoreCase),
        });
    }

    /// <summary>App-specific routes; null when the path is not one of them.</summary>
    protected virtual IResult? Extra(HttpRequest r, string method, string path, JsonNode? body) => null;

    protected JsonObject? Title(int id) => Titles.FirstOrDefault(t => Int(t, "id") == id);

    protected static JsonObject Copy(JsonObject o) => (JsonObject)o.DeepClone();

    protected static IResult Json(JsonNode? n) => Results.Content(n?.ToJsonString() ?? "null", "application/json");

    public void Map(WebApplication app)
    {
        app.MapPost("/catalog", async (HttpRequest r) =>
        {
            var node = await JsonNode.ParseAsync(r.Body);
            lock (_gate) foreach (var o in node is JsonArray a ? a.OfType<JsonObject>() : [(JsonObject)node!]) Catalog.Add(Copy(o));
            return Results.Ok();
        });
        app.Map(Api + "/{**path}", async (HttpRequest r, string path) =>
        {
            if (r.Headers["X-Api-Key"] != Key) return Results.Unauthorized();
            var body = r.ContentLength > 0 || r.Headers.ContentType.Count > 0 ? await JsonNode.ParseAsync(r.Body) : null;
            lock (_gate) return Handle(r, r.Method, path.TrimEnd('/'), body);
        });
    }

    private IResult Handle(HttpRequest r, string method, string path, JsonNode? body)
    {
        var q = r.Query;
        var parts = path.Split('/');
        if (Extra(r, method, path, body) is { } extra) return extra;
        switch (method, parts[0])
        {
            case ("GET", "system") when path == "system/status":
                // The version is fixed here, and only appName and version are given; the app
                // reports its running version and many more fields.
                return Json(new JsonObject { ["appName"] = App, ["version"] = "5.0.0.1" });
            case ("GET", "rootfolder"):
                // One root folder, named after the resource, is always offered with a fixed free
                // space; the app lists the folders it is set up with.
                return Json(new JsonArray(new JsonObject { ["id"] = 1, ["path"] = "/data/" + Resource, ["freeSpace"] = 53_687_091_200L }));
            case ("GET", "qualityprofile"):
                // Two fixed profiles are given with only id and name; the app's profiles also
                // carry their quality items, cutoff and other settings.
                return Json(new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "HD-1080p" }, new JsonObject { ["id"] = 2, ["name"] = "Ultra-HD" }));
            case ("GET", "indexer"):
                return Json(new JsonArray(Indexers.Select(i => (JsonNode)Copy(i)).ToArray()));
            case ("POST", "indexer"):
                var indexer = Copy((JsonObject)body!);
                indexer["id"] = Next();
                Indexers.Add(indexer);
                return Json(indexer);
            case ("GET", "health"):
                // As the app does: without an indexer it warns that searches find nothing.
                return Json(Indexers.Count > 0 ? new JsonArray() : new JsonArray(new JsonObject
                    { ["type"] = "warning", ["source"] = "IndexerSearchCheck", ["message"] = "No indexers available with Interactive Search enabled" }));
            case ("GET", "queue"):
                return Json(new JsonObject { ["records"] = new JsonArray(Queue.Select(x => (JsonNode)QueueRow(x)).ToArray()) });
            case ("DELETE", "queue"):
                var row = Queue.FirstOrDefault(x => Int(x, "id") == int.Parse(parts[1]));
                if (row is null) return Results.NotFound();
                Queue.Remove(row);
                Event(Int(row, IdField), q["blocklist"] == "true" ? "downloadFailed" : "downloadIgnored", Str(row, "title"));
                return Results.Ok();
            case ("GET", "history") when parts.Length == 1:
                // All history comes back newest first in records, without the page, pageSize or
                // totalRecords of the app's paged history, and paging query values are ignored.
                return Json(new JsonObject { ["records"] = new JsonArray(History.AsEnumerable().Reverse().Select(h => (JsonNode)Copy(h)).ToArray()) });
            case ("GET", "history"):
                var of = int.TryParse(q[IdField].ToString(), out var hid) ? hid : 0;
                return Json(new JsonArray(History.Where(h => Int(h, IdField) == of).Select(h => (JsonNode)Copy(h)).ToArray()));
            case ("GET", "release"):
                return Json(new JsonArray(Releases(q).Select(x => (JsonNode)x).ToArray()));
            case ("POST", "release"):
                var guid = Str(body, "guid");
                var pick = Titles.Select(t => (t, rel: ReleasesOf(t).FirstOrDefault(x => Str(x, "guid") == guid))).FirstOrDefault(x => x.rel is not null);
                if (pick.rel is null) return Results.BadRequest(new { message = "Release not found" });
                Grab(pick.t, pick.rel);
                return Json(pick.rel);
            case ("POST", "command"):
                var command = Copy((JsonObject)body!);
                command["id"] = Next();
                command["status"] = "queued";
                Commands.Add(command);
                // The command runs to its end before the reply, yet its status is left as queued;
                // the app queues commands, runs them in the background and updates their status.
                Run(command);
                return Json(command);
            case ("GET", "manualimport"):
                return Json(new JsonArray(Queue.Where(x => Str(x, "downloadId") == q["downloadId"].ToString())
                    .Select(x => (JsonNode)ImportFile(x)).ToArray()));
        }
        if (parts[0].Equals(FileResource, StringComparison.OrdinalIgnoreCase) && method == "DELETE")
        {
            var fileId = int.Parse(parts[1]);
            foreach (var t in Titles) if (DropFile(t, fileId)) { Refresh(t); Event(Int(t, "id"), FileResource + "Deleted", Str(t, "title")); return Results.Ok(); }
            return Results.NotFound();
        }
        if (parts[0] == Resource || Extra(parts[0]))
            return Titled(r, method, parts, body);
        return Results.NotFound();
    }

    protected virtual bool Extra(string resource) => false;

    /// <summary>GET list/one, POST add, PUT change, PUT editor, lookups.</summary>
    private IResult Titled(HttpRequest r, string method, string[] parts, JsonNode? body)
    {
        var resource = parts[0];
        var mine = Titles.Where(t => Str(t, "resource") == resource);
        if (parts.Length > 1 && parts[1] == "lookup")
        {
            var term = parts.Length > 2 ? parts[2] + ":" + r.Query[parts[2] + "Id"] : r.Query["term"].ToString();
            var found = Find(resource, term).Select(c => mine.FirstOrDefault(t => Same(t, c)) is { } held ? Copy(held) : Copy(c)).ToList();
            return parts.Length > 2 ? (found.Count > 0 ? Json(found[0]) : Results.NotFound()) : Json(new JsonArray(found.Select(x => (JsonNode)x).ToArray()));
        }
        if (parts.Length > 1 && (parts[1] == "editor" || parts[1] == "monitor") && method == "PUT")
        {
            // Only monitored is applied from the body here; the app's editor also changes fields
            // such as quality profile, root folder and tags for the ids it is given.
            var ids = body!.AsObject().First(p => p.Value is JsonArray).Value!.AsArray().Select(x => (int)x!).ToHashSet();
            foreach (var t in mine.Where(t => ids.Contains(Int(t, "id")))) t["monitored"] = (bool)body["monitored"]!;
            return Results.Accepted();
        }
        if (parts.Length > 1)
        {
            var title = mine.FirstOrDefault(t => Int(t, "id") == int.Parse(parts[1]));
            if (title is null) return Results.NotFound(new { message = "NotFound" });
            if (method == "PUT")
            {
                foreach (var (k, v) in body!.AsObject().ToList()) if (k != "id") title[k] = v?.DeepClone();
                Refresh(title);
            }
            return Json(Copy(title));
        }
        if (method == "POST")
        {
            var added = Copy((JsonObject)body!);
            if (mine.Any(t => Same(t, added))) return Results.BadRequest(new[] { new { errorMessage = "This " + resource + " has already been added" } });
            Add(resource, added);
            return Json(Copy(added));
        }
        var list = mine.Where(t => r.Query.All(p => Str(t, p.Key == "mbId" ? "foreignArtistId" : p.Key) == p.Value.ToString()));
        return Json(new JsonArray(list.Select(t => (JsonNode)Copy(t)).ToArray()));
    }

    /// <summary>Stores a new title as the app would: an id, its resource, and no file yet.</summary>
    protected virtual void Add(string resource, JsonObject title)
    {
        title["id"] = Next();
        title["resource"] = resource;
        title["added"] = DateTime.UtcNow.ToString("o");
        Titles.Add(title);
        Refresh(title);
        Event(Int(title, "id"), resource + "Added", Str(title, "title"));
        var options = title["addOptions"];
        // An artist's searchForMissingAlbums searches its albums (Lidarr.cs), not the artist.
        if (options?["searchForMovie"]?.GetValue<bool>() == true || options?["searchForMissingEpisodes"]?.GetValue<bool>() == true
            || options?["searchForNewAlbum"]?.GetValue<bool>() == true)
            Search(title);
    }

    /// <summary>Two entries are one title when a foreign id matches.</summary>
    protected virtual bool Same(JsonObject a, JsonObject b)
        => new[] { "tmdbId", "tvdbId", "foreignAlbumId", "foreignArtistId" }.Any(k => Str(a, k).Length > 0 && Str(a, k) == Str(b, k));

    /// <summary>One release per indexer; a title that has its file is no upgrade.</summary>
    protected IEnumerable<JsonObject> ReleasesOf(JsonObject title, int? season = null)
        => Indexers.Select(i => new JsonObject
        {
            ["guid"] = $"{Name}-{Int(i, "id")}-{Int(title, "id")}" + (season is { } s ? "-s" + s : string.Empty),
            ["indexerId"] = Int(i, "id"),
            ["indexer"] = Str(i, "name"),
            ["title"] = Str(title, "title").Replace(' ', '.') + (season is { } n ? $".S{n:00}" : "." + Str(title, "year")) + ".1080p.WEB-DL-" + Str(i, "name"),
            ["size"] = 4_294_967_296L,
            ["quality"] = new JsonObject { ["quality"] = new JsonObject { ["name"] = "WEBDL-1080p" } },
            ["languages"] = new JsonArray(new JsonObject { ["name"] = "English" }),
            ["rejected"] = Complete(title),
            ["rejections"] = Complete(title) ? new JsonArray("Existing file meets cutoff") : new JsonArray(),
            ["age"] = 1,
            ["protocol"] = "usenet",
            ["customFormatScore"] = 0,
        });

    protected virtual bool Complete(JsonObject title) => title["hasFile"]?.GetValue<bool>() == true;

    protected virtual IEnumerable<JsonObject> Releases(IQueryCollection q)
        => Title(int.TryParse(q[IdField].ToString(), out var id) ? id : 0) is { } t ? ReleasesOf(t) : [];

    /// <summary>A grabbed release goes to the download client: a queue row with a download id.</summary>
    protected void Grab(JsonObject title, JsonObject release, int? season = null)
    {
        // The download never advances here: its size left stays at half, and it is never imported
        // on its own, only by a ManualImport command or removed by a queue delete.
        var row = new JsonObject
        {
            ["id"] = Next(),
            [IdField] = Int(title, "id"),
            ["title"] = Str(release, "title"),
            ["status"] = "downloading",
            ["trackedDownloadStatus"] = "ok",
            ["trackedDownloadState"] = "downloading",
            ["size"] = 4_294_967_296L,
            ["sizeleft"] = 2_147_483_648L,
            ["estimatedCompletionTime"] = DateTime.UtcNow.AddMinutes(30).ToString("o"),
            ["downloadId"] = "SABnzbd_nzo_" + Guid.NewGuid().ToString("N")[..8],
            ["outputPath"] = "/downloads/" + Str(release, "title"),
        };
        if (season is not null) row["seasonNumber"] = season;
        Queue.Add(row);
        Event(Int(title, "id"), "grabbed", Str(release, "title"));
    }

    /// <summary>An automatic search grabs the first acceptable release, if an indexer offers one.</summary>
    protected void Search(JsonObject title, int? season = null)
    {
        if (ReleasesOf(title, season).FirstOrDefault(x => x["rejected"]!.GetValue<bool>() == false) is { } release) Grab(title, release, season);
    }

    protected virtual void Run(JsonObject command)
    {
        IEnumerable<int> ids = (command["movieIds"] ?? command["albumIds"]) is JsonArray list
            ? list.Select(x => (int)x!) : [Int(command, "seriesId"), Int(command, "artistId")];
        switch (Str(command, "name"))
        {
            case "ManualImport":
                foreach (var f in command["files"]!.AsArray())
                    foreach (var row in Queue.Where(x => Str(x, "downloadId") == Str(f, "downloadId")).ToList())
                    {
                        Queue.Remove(row);
                        if (Title(Int(row, IdField)) is { } t) { Import(t, row); Refresh(t); Event(Int(t, "id"), "downloadFolderImported", Str(row, "title")); }
                    }
                break;
            default:
                foreach (var id in ids) if (Title(id) is { } t) Search(t, command["seasonNumber"] is null ? null : Int(command, "seasonNumber"));
                break;
        }
    }

    /// <summary>An imported download becomes the title's file.</summary>
    protected virtual void Import(JsonObject title, JsonObject row)
    {
        title["hasFile"] = true;
        title[FileResource] = new JsonObject { ["id"] = Next(), ["relativePath"] = Str(row, "title") + ".mkv" };
    }

    protected virtual bool DropFile(JsonObject title, int fileId)
    {
        if (Int(title[FileResource], "id") != fileId) return false;
        title.Remove(FileResource);
        title["hasFile"] = false;
        return true;
    }

    private JsonObject ImportFile(JsonObject row) => new()
    {
        ["path"] = Str(row, "outputPath") + "/" + Str(row, "title") + ".mkv",
        ["name"] = Str(row, "title") + ".mkv",
        ["size"] = 4_294_967_296L,
        [Resource] = Title(Int(row, IdField)) is { } t ? new JsonObject { ["id"] = Int(t, "id"), ["title"] = Str(t, "title") } : null,
        ["quality"] = new JsonObject { ["quality"] = new JsonObject { ["name"] = "WEBDL-1080p" } },
        ["languages"] = new JsonArray(new JsonObject { ["name"] = "English" }),
        ["downloadId"] = Str(row, "downloadId"),
        ["rejections"] = new JsonArray(),
    };

    protected virtual JsonObject QueueRow(JsonObject row)
    {
        var copy = Copy(row);
        if (Title(Int(row, IdField)) is { } t) copy[Resource] = new JsonObject { ["title"] = Str(t, "title"), ["year"] = Int(t, "year") };
        return copy;
    }

    protected void Event(int titleId, string type, string source) => History.Add(new JsonObject
    {
        ["date"] = DateTime.UtcNow.ToString("o"),
        ["eventType"] = type,
        ["sourceTitle"] = source,
        [IdField] = titleId,
        [Resource] = Title(titleId) is { } t ? new JsonObject { ["title"] = Str(t, "title") } : null,
        ["data"] = new JsonObject(),
    });
}
