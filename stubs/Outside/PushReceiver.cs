// Stands in for the push targets (Discord webhook, ntfy topic, Gotify /message, any webhook), on 127.0.0.1.
// Every POST is kept as it came (path, the headers the targets read, body); Gotify's /message wants X-Gotify-Key
// as the real server does. GET /received lists what was sent, DELETE /received forgets it.
using System.Text.Json.Nodes;

public sealed class PushReceiver : IStandIn
{
    private readonly object _gate = new();
    private readonly List<JsonObject> _received = [];

    public string Name => "push";

    public void Map(WebApplication app)
    {
        app.MapGet("/received", () =>
        {
            lock (_gate) return Results.Content(new JsonArray(_received.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString(), "application/json");
        });
        app.MapDelete("/received", () => { lock (_gate) _received.Clear(); return Results.NoContent(); });
        app.MapPost("/{**path}", async (HttpRequest r) =>
        {
            var path = r.Path.Value ?? "/";
            if (path.EndsWith("/message", StringComparison.Ordinal) && string.IsNullOrEmpty(r.Headers["X-Gotify-Key"]))
                return Results.Json(new { error = "Unauthorized", errorCode = 401 }, statusCode: 401);
            var body = await new StreamReader(r.Body).ReadToEndAsync();
            var headers = new JsonObject();
            foreach (var h in new[] { "Content-Type", "Title", "Tags", "Priority", "Authorization", "X-Gotify-Key" })
                if (r.Headers.TryGetValue(h, out var v)) headers[h] = v.ToString();
            lock (_gate) _received.Add(new JsonObject { ["path"] = path, ["headers"] = headers, ["body"] = body });
            return Results.Ok(new { id = _received.Count });
        });
    }
}
