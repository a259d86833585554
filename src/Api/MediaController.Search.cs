/*
 * Backend endpoints that act on titles in the configured media services, list the options for
 * adding a title, change a download's profile and run service health tests. SearchAct and
 * SetProfile take a string stamp through Claim and release it through Free in finally, so the same
 * title is not handled twice at once. RunTest does the same with its own Testing set, guarded by a
 * lock. After a change, SearchAct and SetProfile invalidate the MediaDownloads cache and write an
 * activity log entry.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class MediaController
{
    [HttpPost("search/act")]
    public async Task<ActionResult<object>> SearchAct(
        [FromBody] SearchActBody body, CancellationToken token)
    {
        // The backend only acts once this whole subsystem is switched on—a direct POST around the UI does not override an off switch.
        var settings = MediaStore.Read(_paths);
        // A disabled subsystem leaves app null, so it gets the same BadRequest as an unknown type
        // or action.
        var app = settings.Enabled ? AppOf(body.Type) : null;
        if (app is null || body.Action is not ("add" or "search" or "monitor" or "unmonitor")) return BadRequest();
        // Both a client and a server record are needed; otherwise the reply is ok=false with HTTP
        // 200 rather than an error status.
        if (Instance(app, body.Instance, settings) is not (ArrApi client, ArrServer server))
            return new { ok = false, message = $"{Cap(app)} ist nicht eingerichtet oder im Center ausgeschaltet." };

        var isArtist = body.Type == "artist";
        var titleName = (body.Title ?? "").Trim();
        // The logged title is clamped: empty becomes "?", and a 250-character title is logged as
        // its first 200 characters.
        var titleFor = titleName.Length is 0 or > 200 ? (titleName.Length == 0 ? "?" : titleName[..200]) : titleName;
        // Prefers the service's own positive Id, then Tmdb, Tvdb and Mbid; a title with none of
        // these ends the stamp empty and shares it with every such title.
        var stamp = $"search:{app}:{server.Id}:{(body.Id is > 0 ? body.Id.ToString() : body.Tmdb ?? body.Tvdb ?? body.Mbid)}"; // one at a time per title
        // A false return means the same stamp is still held by a running request.
        if (!Claim(stamp)) return new { ok = false, message = "Das läuft schon." };
        // Only ArrException becomes an ok=false reply with a failed log entry; other exceptions
        // propagate, but finally still frees the stamp.
        try
        {
            string message;
            if (body.Action == "add")
            {
                // A title that is already there is only added again once the admin confirms it.
                var kind = body.Type switch { "movie" => "Movie", "series" => "Series", "artist" => "Artist", _ => "Album" };
                var library = MediaLibrary.Find(_library, _paths, kind, body.Tmdb, body.Tvdb, body.Mbid);
                // Force skips this check; Mirrored without a LocalId means only another instance
                // holds the title, which picks the first message.
                if (!body.Force && (library.LocalId != null || library.Mirrored))
                    return new
                    {
                        ok = false,
                        needConfirm = true,
                        message = library.LocalId == null
                            ? "Diesen Titel hat schon eine andere Jellyfin-Instanz. Trotzdem hier aufnehmen?"
                            : $"Dieser Titel ist schon in Jellyfin. Trotzdem in {Cap(app)} aufnehmen?"
                    };
                if (app == "lidarr")
                {
                    // Lidarr adds by MusicBrainz id alone, so a missing Mbid stops here before any
                    // call.
                    if (string.IsNullOrEmpty(body.Mbid)) return new { ok = false, message = "Ohne MusicBrainz-Nummer kann Lidarr das nicht aufnehmen." };
                    await client.AddMusicAsync(body.Mbid!, isArtist, token, body.Search);
                }
                else
                    await client.AddNewAsync(body.Tmdb, body.Tvdb, body.ProfileId, body.Root, body.Search, token);
                message = $"In {Cap(app)} aufgenommen" + (body.Search ? ", Suche läuft" : ", ohne Suche");
            }
            else
            {
                // Search and monitor act on an entry already in the service, so a null or
                // non-positive Id is rejected.
                if (body.Id is not > 0) return new { ok = false, message = $"Dieser Titel ist noch nicht in {Cap(app)}." };
                if (body.Action == "search") { await client.SearchAsync(body.Id!.Value, isArtist, token); message = $"{Cap(app)} sucht automatisch"; }
                else { var on = body.Action == "monitor"; await client.SetMonitoredAsync(body.Id!.Value, isArtist, on, token); message = on ? "Wird überwacht" : "Wird nicht mehr überwacht"; }
            }
            MediaDownloads.Invalidate(); // the board wants what has just landed, not what it cached a moment ago
            MediaActivityLog.Add(_paths, Admin(), "search", titleFor, true, message);
            return new { ok = true, message = $"{message}." };
        }
        catch (ArrException ex) { MediaActivityLog.Add(_paths, Admin(), "search", titleFor, false, ex.Message); return new { ok = false, message = ex.Message }; }
        finally { Free(stamp); }
    }

    [HttpGet("search/options")]
    public async Task<ActionResult<object>> SearchOptions(
        [FromQuery] string app, [FromQuery] string instance, CancellationToken token)
    {
        // The profile and folder lists must be fetched fresh on each request.
        Response.Headers.CacheControl = "no-store";
        // Lidarr is refused here with the same message as an unknown service.
        if (app is not ("radarr" or "sonarr")
            || Instance(app, instance, MediaStore.Read(_paths)) is not (ArrApi client, ArrServer _))
            return new { ok = false, message = "Diesen Dienst gibt es im Center nicht." };
        try
        {
            // Both requests start before either is awaited, so they run concurrently.
            var profilesTask = client.ProfilesAsync(token);
            var rootsTask = client.RootFoldersAsync(token);
            var profiles = (await profilesTask).Select(p => new { id = p.Key, name = p.Value }).ToList();
            var roots = await rootsTask;
            return new
            {
                ok = true,
                profiles,
                roots = roots.Select(r => new { path = r.Item1, freeGb = r.Item2 / 1073741824d }).ToList()
            };
        }
        catch (ArrException ex) { return new { ok = false, message = ex.Message }; }
    }

    [HttpPost("downloads/profile")]
    public async Task<ActionResult<object>> SetProfile([FromBody] ProfileBody body, CancellationToken token)
    {
        // One profile change per download key at a time, using the same Claim mechanism as
        // SearchAct.
        var stamp = $"title:{body.Key}";
        if (!Claim(stamp)) return new { ok = false, message = "Das läuft schon." };
        try
        {
            // The log title falls back to the key, then to an empty string, when the download is
            // not cached.
            var titleFor = MediaDownloads.Find(body.Key)?.Title ?? body.Key ?? "";
            var (ok, message) = await MediaDownloads.SetProfileAsync(_paths, body.Key, body.ProfileId, token, true);
            MediaDownloads.Invalidate();
            MediaActivityLog.Add(_paths, Admin(), "profile", titleFor, ok, message);
            return new { ok, message };
        }
        finally { Free(stamp); }
    }

    [HttpPost("tools/test/{service}/{id}")]
    public async Task<ActionResult<object>> RunTest([FromRoute] string service, [FromRoute] string id, CancellationToken token)
    {
        // Only service names in Kinds are tested; anything else is a 404.
        if (!Kinds.Contains(service)) return NotFound();
        var key = $"{service}:{id}";
        // Testing is shared across requests, so it is only read and written under its lock.
        lock (Testing) { if (!Testing.Add(key)) return new { ok = false, message = "Der Test läuft schon." }; }
        try
        {
            var (ok, version, message, lines) = await ServiceHealthAsync(id, service, token);
            // A null ok means no such service entry; finally still removes the key.
            if (ok is null) return NotFound();
            var now = DateTime.UtcNow;
            // The result is stored under the same "service:id" key, so a later run replaces it.
            MediaStore.Update(_paths, s =>
            {
                s.Tests[key] = new MediaTest(ok == true, version, message, now);
                return 0;
            });
            // lastOk carries the test time only when the test passed.
            return new { ok = ok.Value, message, version, details = lines, lastOk = ok.Value ? now : (DateTime?)null };
        }
        finally { lock (Testing) Testing.Remove(key); }
    }
}
