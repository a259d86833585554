// Stands in for Sonarr (series), on 127.0.0.1; the shared protocol and state are in Servarr.cs.
// Key sonarr-key. Catalogue entries: {tvdbId, tmdbId?, title, year, status, firstAired?, episodes: [{seasonNumber, episodeNumber, title}]}.
using System.Text.Json.Nodes;

public sealed class Sonarr : Servarr, IStandIn
{
    public override string Name => "sonarr";
    protected override string App => "Sonarr";
    protected override string Resource => "series";
    protected override string IdField => "seriesId";
    protected override string FileResource => "episodeFile";

    private static IEnumerable<JsonObject> Episodes(JsonObject series) => series["episodes"]?.AsArray().OfType<JsonObject>() ?? [];

    protected override bool Extra(string resource) => resource == "episode";

    protected override IResult? Extra(HttpRequest r, string method, string path, JsonNode? body)
        => method == "GET" && path == "episode" && Title(int.TryParse(r.Query["seriesId"], out var id) ? id : 0) is { } s
            ? Json(new JsonArray(Episodes(s).Select(e => (JsonNode)Copy(e)).ToArray())) : null;

    protected override void Add(string resource, JsonObject title)
    {
        foreach (var e in Episodes(title)) { e["id"] = Next(); e["hasFile"] = false; e["episodeFileId"] = 0; }
        base.Add(resource, title);
        foreach (var e in Episodes(title)) e["seriesId"] = Int(title, "id");
    }

    /// <summary>Season counters from the episodes, as the app keeps them.</summary>
    protected override void Refresh(JsonObject title)
    {
        var monitored = title["monitored"]?.GetValue<bool>() ?? true;
        title["seasons"] = new JsonArray(Episodes(title).GroupBy(e => Int(e, "seasonNumber")).OrderBy(g => g.Key).Select(g => (JsonNode)new JsonObject
        {
            ["seasonNumber"] = g.Key,
            ["monitored"] = monitored,
            ["statistics"] = new JsonObject { ["episodeCount"] = g.Count(), ["episodeFileCount"] = g.Count(e => e["hasFile"]!.GetValue<bool>()) },
        }).ToArray());
    }

    protected override bool Complete(JsonObject title) => Episodes(title).Any() && Episodes(title).All(e => e["hasFile"]!.GetValue<bool>());

    protected override IEnumerable<JsonObject> Releases(IQueryCollection q)
    {
        if (int.TryParse(q["episodeId"], out var episode))
            return Titles.FirstOrDefault(t => Episodes(t).Any(e => Int(e, "id") == episode)) is { } s ? ReleasesOf(s) : [];
        return Title(int.TryParse(q["seriesId"], out var id) ? id : 0) is { } series
            ? ReleasesOf(series, int.TryParse(q["seasonNumber"], out var n) ? n : null) : [];
    }

    protected override void Run(JsonObject command)
    {
        // An episode search searches the series the episode belongs to.
        if (Str(command, "name") == "EpisodeSearch")
            command["seriesId"] = Titles.FirstOrDefault(t => Episodes(t).Any(e => command["episodeIds"]!.AsArray().Any(x => (int)x! == Int(e, "id")))) is { } s ? Int(s, "id") : 0;
        base.Run(command);
    }

    protected override void Import(JsonObject title, JsonObject row)
    {
        foreach (var e in Episodes(title).Where(e => row["seasonNumber"] is null || Int(e, "seasonNumber") == Int(row, "seasonNumber")))
        {
            e["hasFile"] = true;
            e["episodeFileId"] = Next();
        }
    }

    protected override bool DropFile(JsonObject title, int fileId)
    {
        var episode = Episodes(title).FirstOrDefault(e => Int(e, "episodeFileId") == fileId);
        if (episode is null) return false;
        episode["hasFile"] = false;
        episode["episodeFileId"] = 0;
        return true;
    }
}
