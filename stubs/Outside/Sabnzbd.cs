// Stands in for SABnzbd, on 127.0.0.1: GET /api?mode=…&output=json&apikey=… with the modes the plugin's SabApi
// uses (queue, history, switch) and those that fill and change the queue (addurl, pause, resume, delete).
// A wrong key answers {"status": false, "error": "API Key Incorrect"} as SABnzbd does. Key sabnzbd-key (or STANDIN_KEY).
public sealed class Sabnzbd : IStandIn
{
    private sealed record Slot(string Id, string Name, string Category);

    private readonly List<Slot> _queue = [];
    private bool _paused;

    public string Name => "sabnzbd";

    private string Key => Environment.GetEnvironmentVariable("STANDIN_KEY") ?? Name + "-key";

    public void Map(WebApplication app)
    {
        app.MapGet("/api", (HttpRequest r) =>
        {
            var q = r.Query;
            if (q["apikey"] != Key) return Results.Json(new { status = false, error = "API Key Incorrect" });
            lock (_queue)
            {
                switch (q["mode"].ToString())
                {
                    case "addurl":
                        var slot = new Slot("SABnzbd_nzo_" + Guid.NewGuid().ToString("N")[..8], q["nzbname"].Count > 0 ? q["nzbname"].ToString() : q["name"].ToString(), q["cat"].Count > 0 ? q["cat"].ToString() : "*");
                        _queue.Add(slot);
                        return Results.Json(new { status = true, nzo_ids = new[] { slot.Id } });
                    case "switch":
                        var moved = _queue.FirstOrDefault(s => s.Id == q["value"]);
                        if (moved is null) return Results.Json(new { status = false, error = "not found" });
                        _queue.Remove(moved);
                        var at = Math.Clamp(int.Parse(q["value2"]!), 0, _queue.Count);
                        _queue.Insert(at, moved);
                        return Results.Json(new { result = new { position = at, priority = 1 } });
                    case "pause": _paused = true; return Results.Json(new { status = true });
                    case "resume": _paused = false; return Results.Json(new { status = true });
                    case "queue" when q["name"] == "delete":
                        var gone = _queue.RemoveAll(s => s.Id == q["value"]);
                        return Results.Json(new { status = gone > 0 });
                    case "queue":
                        return Results.Json(new { queue = new
                        {
                            version = "4.3.2", status = _paused ? "Paused" : _queue.Count > 0 ? "Downloading" : "Idle", paused = _paused,
                            kbpersec = _paused || _queue.Count == 0 ? "0.00" : "10240.00", timeleft = "0:10:00", sizeleft = $"{_queue.Count * 2} GB",
                            diskspace1 = "500.00", noofslots = _queue.Count,
                            slots = _queue.Select((s, i) => new { index = i, nzo_id = s.Id, filename = s.Name, status = _paused ? "Paused" : i == 0 ? "Downloading" : "Queued",
                                percentage = i == 0 ? "50" : "0", size = "4.0 GB", sizeleft = i == 0 ? "2.0 GB" : "4.0 GB", timeleft = "0:10:00", cat = s.Category }),
                        } });
                    case "history":
                        // Nothing finishes here, so the history stays empty.
                        return Results.Json(new { history = new { slots = Array.Empty<object>() } });
                    case "version":
                        return Results.Json(new { version = "4.3.2" });
                    default:
                        return Results.Json(new { status = false, error = "not implemented" });
                }
            }
        });
    }
}
