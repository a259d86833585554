// Stands in for Prowlarr (the indexer manager), on 127.0.0.1: the /api/v1 routes the plugin's ProwlarrApi
// reads (system/status, indexer, indexerstatus, applications), answering from what was added through
// POST /api/v1/indexer and POST /api/v1/applications. An indexer added with "failing": true shows in
// indexerstatus. Key prowlarr-key (or STANDIN_KEY).
using System.Text.Json.Nodes;

public sealed class Prowlarr : IStandIn
{
    private readonly List<JsonObject> _indexers = [], _apps = [];
    private int _next = 1;

    public string Name => "prowlarr";

    private string Key => Environment.GetEnvironmentVariable("STANDIN_KEY") ?? Name + "-key";

    public void Map(WebApplication app)
    {
        app.Map("/api/v1/{**path}", async (HttpRequest r, string path) =>
        {
            if (r.Headers["X-Api-Key"] != Key) return Results.Unauthorized();
            var list = path switch { "indexer" => _indexers, "applications" => _apps, _ => null };
            var body = r.Method == "POST" ? await JsonNode.ParseAsync(r.Body) : null;
            lock (_indexers)
            {
                if (body is JsonObject added && list is not null)
                {
                    added["id"] = _next++;
                    list.Add(added);
                    return Results.Content(added.ToJsonString(), "application/json");
                }
                return path switch
                {
                    "system/status" => Results.Json(new { appName = "Prowlarr", version = "1.20.0.4590" }),
                    "indexerstatus" => Results.Content(new JsonArray(_indexers.Where(i => i["failing"]?.GetValue<bool>() == true)
                        .Select(i => (JsonNode)new JsonObject { ["indexerId"] = i["id"]!.GetValue<int>(), ["disabledTill"] = DateTime.UtcNow.AddHours(1).ToString("o") }).ToArray()).ToJsonString(), "application/json"),
                    _ when list is not null => Results.Content(new JsonArray(list.Select(x => x.DeepClone()).ToArray()).ToJsonString(), "application/json"),
                    _ => Results.NotFound(),
                };
            }
        });
    }
}
