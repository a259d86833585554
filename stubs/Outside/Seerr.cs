// Stands in for the request server (Seerr / Overseerr / Jellyseerr API under /api/v1), on 127.0.0.1.
// The API key is seerr-key, or the STANDIN_KEY environment variable; X-Api-User acts as that account.
// POST /catalog [{mediaType: movie|tv, id, title|name, releaseDate|firstAirDate, seasons:[{seasonNumber, episodeCount,
// airDate}], collection:{id, name}, credits, genres, …}] fills what TMDb would know; POST /users [{id, displayName,
// jellyfinUserId, jellyfinUsername, permissions}] and POST /services {kind: radarr|sonarr, id, name, is4k, isDefault,
// activeProfileId, profiles:[{id, name}]} what Seerr is set up with; POST /available {mediaType, id, is4k} marks a
// title as arrived. Requests, their states, watchlists and scans then change only through the API calls.
using System.Text.Json.Nodes;

public sealed class Seerr : IStandIn
{
    private readonly object _gate = new();
    private readonly List<JsonObject> _catalog = [], _users = [], _requests = [], _watch = [];
    private readonly Dictionary<string, List<JsonObject>> _services = new() { ["radarr"] = [], ["sonarr"] = [] };
    private readonly Dictionary<string, (int Status, int Status4k)> _media = [];
    private int _next = 1, _scans;

    public string Name => "seerr";

    private static string Key => Environment.GetEnvironmentVariable("STANDIN_KEY") ?? "seerr-key";

    private static string Str(JsonNode? n, string name) => n?[name] is JsonValue v ? v.ToString() : string.Empty;

    private static int Int(JsonNode? n, string name) => int.TryParse(Str(n, name), out var i) ? i : 0;

    private static IResult Json(JsonNode? n, int status = 200) => Results.Content(n?.ToJsonString() ?? "null", "application/json", null, status);

    private static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.Select(i => i?.DeepClone()).ToArray());

    private static IEnumerable<JsonObject> List(JsonNode? n) => n is JsonArray a ? a.OfType<JsonObject>() : n is JsonObject o ? [o] : [];

    private JsonObject? Title(string kind, int id) => _catalog.FirstOrDefault(c => Str(c, "mediaType") == kind && Int(c, "id") == id);

    private (int Status, int Status4k) Media(string kind, int id) => _media.GetValueOrDefault(kind + ":" + id, (1, 1));

    /// <summary>A request as Seerr shows it, with its media and the account that asked.</summary>
    private JsonObject RequestView(JsonObject q)
    {
        var o = (JsonObject)q.DeepClone();
        var kind = Str(q, "type");
        var (status, status4k) = Media(kind, Int(q, "tmdbId"));
        o["media"] = new JsonObject { ["tmdbId"] = Int(q, "tmdbId"), ["mediaType"] = kind, ["status"] = status, ["status4k"] = status4k,
            ["tvdbId"] = Title(kind, Int(q, "tmdbId"))?["externalIds"]?["tvdbId"]?.DeepClone() };
        o["requestedBy"] = _users.FirstOrDefault(u => Int(u, "id") == Int(q, "userId"))?.DeepClone();
        return o;
    }

    /// <summary>A catalogue entry with Seerr's own media state and requests added.</summary>
    private JsonObject TitleView(JsonObject t)
    {
        var o = (JsonObject)t.DeepClone();
        var kind = Str(t, "mediaType");
        var (status, status4k) = Media(kind, Int(t, "id"));
        var requests = _requests.Where(q => Str(q, "type") == kind && Int(q, "tmdbId") == Int(t, "id")).ToList();
        if (requests.Count > 0 || status > 1 || status4k > 1)
        {
            o["mediaInfo"] = new JsonObject { ["status"] = status, ["status4k"] = status4k, ["requests"] = Arr(requests),
                ["seasons"] = Arr(List(t["seasons"]).Select(s => new JsonObject { ["seasonNumber"] = Int(s, "seasonNumber"), ["status"] = status, ["status4k"] = status4k })) };
        }

        return o;
    }

    private JsonObject Page(IEnumerable<JsonNode?> items) => new() { ["page"] = 1, ["totalPages"] = 1, ["results"] = Arr(items) };

    public void Map(WebApplication app)
    {
        app.MapPost("/catalog", (JsonNode body) => { lock (_gate) _catalog.AddRange(List(body).Select(o => (JsonObject)o.DeepClone())); return Results.Ok(); });
        app.MapPost("/users", (JsonNode body) => { lock (_gate) _users.AddRange(List(body).Select(o => (JsonObject)o.DeepClone())); return Results.Ok(); });
        app.MapPost("/services", (JsonNode body) => { lock (_gate) _services[Str(body, "kind")].Add((JsonObject)body.DeepClone()); return Results.Ok(); });
        app.MapPost("/available", (JsonNode body) =>
        {
            lock (_gate)
            {
                var key = Str(body, "mediaType") + ":" + Int(body, "id");
                var m = _media.GetValueOrDefault(key, (1, 1));
                _media[key] = body["is4k"]?.GetValue<bool>() == true ? (m.Item1, 5) : (5, m.Item2);
                foreach (var q in _requests.Where(q => Str(q, "type") + ":" + Int(q, "tmdbId") == key && Int(q, "status") == 2)) q["status"] = 5;
            }
            return Results.Ok();
        });
        app.MapGet("/scans", () => Results.Ok(new { scans = _scans }));
        app.Map("/api/v1/{**path}", (HttpRequest r, string path) => Handle(r, path));
    }

    private async Task<IResult> Handle(HttpRequest r, string path)
    {
        if (r.Headers["X-Api-Key"] != Key)
        {
            return Json(new JsonObject { ["message"] = "Unauthorized" }, 401);
        }

        var text = await new StreamReader(r.Body).ReadToEndAsync();
        var body = text.Length > 0 ? JsonNode.Parse(text) : null;
        var actor = int.TryParse(r.Headers["X-Api-User"], out var a) ? a : 1;
        var q = r.Query;
        var seg = path.Split('/');
        var id = seg.Length > 1 && int.TryParse(seg[1], out var n) ? n : 0;
        lock (_gate)
        {
            switch (r.Method, seg[0], seg.Length)
            {
                case ("GET", "status", 1):
                    // The version is always 2.0.0 here, while the real server reports the version
                    // it runs along with commit and update fields.
                    return Json(new JsonObject { ["version"] = "2.0.0" });
                case ("GET", "auth", _):
                    return Json(_users.FirstOrDefault(u => Int(u, "id") == actor)?.DeepClone() ?? new JsonObject { ["id"] = actor, ["displayName"] = "Admin", ["permissions"] = 2 });
                case ("GET", "settings", 2) when seg[1] == "jobs":
                    // Only one job is listed here, and it is never running; Seerr lists all its
                    // scheduled jobs with their schedules and next run times.
                    return Json(new JsonArray(new JsonObject { ["id"] = "jellyfin-full-scan", ["running"] = false }));
                // Any four-part POST under settings counts as one scan, and the job named in the
                // path is neither checked nor run; the real server runs only the job it names.
                case ("POST", "settings", 4):
                    _scans++;
                    return Results.Ok();
                case ("GET", "settings", 2):
                case ("GET", "service", 2):
                    return Json(Arr(_services.GetValueOrDefault(seg[1]) ?? []));
                case ("GET", "service", 3):
                    var server = (_services.GetValueOrDefault(seg[1]) ?? []).FirstOrDefault(s => Int(s, "id") == int.Parse(seg[2]));
                    return server is null ? Results.NotFound() : Json(new JsonObject { ["server"] = server.DeepClone(), ["profiles"] = server["profiles"]?.DeepClone() ?? new JsonArray() });
                case ("GET", "user", 1):
                    // The whole list comes as one page with page and totalPages here; Seerr's user
                    // list answers with a pageInfo object and honours take and skip.
                    return Json(Page(_users));
                case ("GET", "user", 3) when seg[1] == "jellyfin":
                    var linked = _users.FirstOrDefault(u => Str(u, "jellyfinUserId").Replace("-", "") == seg[2]);
                    return linked is null ? Results.NotFound() : Json(linked.DeepClone());
                case ("GET", "user", 3) when seg[2] == "watchlist":
                    return Json(Page(_watch.Where(w => Int(w, "userId") == id)));
                case ("POST", "watchlist", 1):
                    if (_watch.Any(w => Int(w, "userId") == actor && Int(w, "tmdbId") == Int(body, "tmdbId") && Str(w, "mediaType") == Str(body, "mediaType")))
                    {
                        return Results.Conflict();
                    }
                    _watch.Add(new JsonObject { ["userId"] = actor, ["tmdbId"] = Int(body, "tmdbId"), ["mediaType"] = Str(body, "mediaType"), ["title"] = Str(body, "title") });
                    return Results.StatusCode(201);
                case ("DELETE", "watchlist", 2):
                    _watch.RemoveAll(w => Int(w, "userId") == actor && Int(w, "tmdbId") == id && Str(w, "mediaType") == q["mediaType"]);
                    return Results.NoContent();
                case ("GET", "movie" or "tv", 2):
                    return Title(seg[0], id) is { } t ? Json(TitleView(t)) : Json(new JsonObject { ["message"] = "Not found" }, 404);
                case ("GET", "collection", 2):
                    var parts = _catalog.Where(c => Str(c, "mediaType") == "movie" && Int(c["collection"], "id") == id).ToList();
                    return parts.Count == 0 ? Results.NotFound() : Json(new JsonObject { ["id"] = id, ["name"] = Str(parts[0]["collection"], "name"),
                        ["overview"] = Str(parts[0]["collection"], "overview"), ["parts"] = Arr(parts.Select(TitleView)) });
                case ("GET", "search", 1):
                    return Json(Page(_catalog.Where(c => (Str(c, "title") + Str(c, "name")).Contains(q["query"].ToString(), StringComparison.OrdinalIgnoreCase)).Select(TitleView)));
                case ("GET", "discover", 2):
                    // The second path part is ignored, and titles are chosen by a mediaType query
                    // value; Seerr picks movies or tv from the path and asks TMDb.
                    return Json(Page(_catalog.Where(c => Str(c, "mediaType") == q["mediaType"]).Select(TitleView)));
                case ("GET", "request", 1):
                    // Requests come back newest first as one page, and filter, sort, take and skip
                    // are ignored; the result lacks the pageInfo object that Seerr's request list
                    // returns.
                    return Json(Page(Enumerable.Reverse(_requests).Select(RequestView)));
                case ("GET", "request", 2):
                    return _requests.FirstOrDefault(x => Int(x, "id") == id) is { } one ? Json(RequestView(one)) : Json(new JsonObject { ["message"] = "Request not found." }, 404);
                case ("POST", "request", 1):
                    var kind = Str(body, "mediaType");
                    var is4k = body?["is4k"]?.GetValue<bool>() == true;
                    if (Title(kind, Int(body, "mediaId")) is null)
                    {
                        return Json(new JsonObject { ["message"] = "Title not found." }, 404);
                    }
                    if (_requests.Any(x => Str(x, "type") == kind && Int(x, "tmdbId") == Int(body, "mediaId") && (Str(x, "is4k") == "true") == is4k && Int(x, "status") is 1 or 2))
                    {
                        return Json(new JsonObject { ["message"] = "Request for this media already exists." }, 409);
                    }
                    // The acting account's rights decide: admin, manage or auto-approve approve at once.
                    var perms = _users.FirstOrDefault(u => Int(u, "id") == actor) is { } who ? Int(who, "permissions") : actor == 1 ? 2 : 0;
                    var approved = (perms & (2 | 16 | 128 | (kind == "tv" ? 512 : 256))) != 0;
                    // As Seerr: a pending request makes its title pending (2), an approved one processing (3).
                    var was = Media(kind, Int(body, "mediaId"));
                    var state = approved ? 3 : 2;
                    _media[kind + ":" + Int(body, "mediaId")] = is4k ? (was.Status, state) : (state, was.Status4k);
                    var made = new JsonObject
                    {
                        ["id"] = _next++, ["status"] = approved ? 2 : 1, ["type"] = kind, ["tmdbId"] = Int(body, "mediaId"), ["is4k"] = is4k,
                        ["serverId"] = body?["serverId"]?.DeepClone(), ["profileId"] = body?["profileId"]?.DeepClone(),
                        ["userId"] = body?["userId"] is { } u ? u.GetValue<int>() : actor, ["createdAt"] = DateTime.UtcNow.ToString("o"),
                        ["seasons"] = Arr((body?["seasons"] as JsonArray ?? new JsonArray(List(Title(kind, Int(body, "mediaId"))?["seasons"]).Select(s => (JsonNode?)Int(s, "seasonNumber")).ToArray()))
                            .Select(s => (JsonNode?)new JsonObject { ["seasonNumber"] = s!.GetValue<int>() })),
                    };
                    _requests.Add(made);
                    // An approved request is only recorded here; Seerr would also send it on to
                    // its Radarr or Sonarr server.
                    return Json(RequestView(made), 201);
                case ("PUT", "request", 2):
                    var change = _requests.FirstOrDefault(x => Int(x, "id") == id);
                    if (change is null)
                    {
                        return Results.NotFound();
                    }
                    // Only the server and profile change here; Seerr's update also takes seasons,
                    // root folder, language profile and user from the body.
                    change["serverId"] = body?["serverId"]?.DeepClone();
                    change["profileId"] = body?["profileId"]?.DeepClone();
                    return Json(RequestView(change));
                case ("POST", "request", 3):
                    var act = _requests.FirstOrDefault(x => Int(x, "id") == id);
                    if (act is null)
                    {
                        return Results.NotFound();
                    }
                    // Retry here only moves a failed request back to approved and sends nothing
                    // on, and any action word other than approve or decline is treated as a retry.
                    var (from, to) = seg[2] switch { "approve" => (1, 2), "decline" => (1, 3), _ => (4, 2) };
                    if (Int(act, "status") != from)
                    {
                        return Json(new JsonObject { ["message"] = "Request is not in a state for " + seg[2] + "." }, 409);
                    }
                    act["status"] = to;
                    if (to == 2)
                    {
                        var key = Str(act, "type") + ":" + Int(act, "tmdbId");
                        var m = _media.GetValueOrDefault(key, (1, 1));
                        _media[key] = Str(act, "is4k") == "true" ? (m.Item1, 3) : (3, m.Item2);
                    }
                    return Json(RequestView(act));
                case ("DELETE", "request", 2):
                    return _requests.RemoveAll(x => Int(x, "id") == id) > 0 ? Results.NoContent() : Results.NotFound();
            }
        }

        return Results.NotFound();
    }
}
