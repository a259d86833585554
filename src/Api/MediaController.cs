using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Media Management: the download services that sit behind Seerr, and the Prowlarr indexer
/// manager. The tabs read and change them, and the dashboard indicator and the client tooltips
/// read it back — so the owner sees once, honestly.
/// </summary>
[ApiController]
[Route("BetterJellyfin/Media")]
[Authorize(Policy = "RequiresElevation")]
public partial class MediaController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILibraryManager _library;
    private readonly ILogger<MediaController> _logger;
    private List<MonitorEntry> _monitor;

    /// <summary>Initialises a new instance of the <see cref="MediaController"/> class.</summary>
    public MediaController(
        IApplicationPaths paths,
        IUserManager users,
        ILibraryManager library,
        ILogger<MediaController> logger)
    {
        _paths = paths;
        _users = users;
        _library = library;
        _logger = logger;
    }

    private string Admin()
    {
        // Falls back to "?" when the claim is missing, is not a GUID, or the user no longer
        // exists.
        return Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id)
            && _users.GetUserById(id) is var user && user is not null
            ? user.Username : "?";
    }

    /// <summary>The kill switch — the one place a plugin reads Media Management's standing.</summary>
    [HttpGet("State")]
    public ActionResult<object> State()
    {
        // The switch must be read fresh on every request, never from a cache.
        Response.Headers.CacheControl = "no-store";
        return Ok(new { enabled = MediaStore.Read(_paths).Enabled });
    }

    /// <summary>
    /// Reading the operator's own settings. One fetch, not seven.
    /// <para>
    /// The switch alone is <see cref="State"/> — and that is what an uninstalled plugin reads,
    /// so it is kept separate, deliberately: the extra numbers do not travel to clients that
    /// cannot use them.
    /// </para>
    /// </summary>
    [HttpGet("Settings")]
    public ActionResult<object> Settings()
    {
        Response.Headers.CacheControl = "no-store";
        var s = MediaStore.Read(_paths);
        var m = s.Monitor;
        return Ok(new
        {
            enabled = s.Enabled,
            pollOpenSeconds = s.PollOpenSeconds,
            pollIdleMinutes = s.PollIdleMinutes,
            monitor = new
            {
                retryHours = m.RetryHours, statusDays = m.StatusDays, warnDays = m.WarnDays,
                longDays = m.LongDays, longRetryDays = m.LongRetryDays,
            },
        });
    }

    /// <summary>
    /// Applies whatever the tab sent and leaves the rest alone. Omitting <c>enabled</c> changes
    /// nothing — so this is safe to call from anywhere that only means to set the numbers.
    /// </summary>
    [HttpPost("Settings")]
    public ActionResult<object> SaveSettings([FromBody] MediaSettingsBody body)
    {
        // Fields missing from the body fall back to the stored values, so Check validates the
        // exact combination that will be written.
        var current = MediaStore.Read(_paths);
        var open = body.PollOpenSeconds ?? current.PollOpenSeconds;
        var idle = body.PollIdleMinutes ?? current.PollIdleMinutes;
        var monitor = body.Monitor ?? current.Monitor;

        var bad = MediaStore.Check(open, idle, monitor);
        // A rejected save still answers 200 with ok = false and a message, and nothing is written.
        if (bad is not null) return Ok(new { ok = false, message = bad });

        // Taken from the read outside Update and used only to word the log entry.
        var before = current.Enabled;
        var fresh = MediaStore.Update(_paths, s =>
        {
            // A null Enabled leaves the switch as stored.
            if (body.Enabled is { } on) s.Enabled = on;
            s.PollOpenSeconds = open;
            s.PollIdleMinutes = idle;
            s.Monitor = monitor;
            // Update hands back the lambda's result, so the reply carries the switch as saved.
            return s.Enabled;
        });

        // Only a real change is logged — the tab sends this on every save.
        var what = body.Enabled is { } now && now != before
            ? (now ? "Center eingeschaltet" : "Center ausgeschaltet")
            : "Einstellungen gespeichert";
        MediaActivityLog.Add(_paths, Admin(), "settings", "Media Management", true, what);

        return Ok(new { ok = true, enabled = fresh });
    }

    /// <summary>
    /// The one inventory the dashboard and the indexer tab both read.
    /// </summary>
    [HttpGet("Services")]
    public ActionResult<object> Services()
    {
        // The dashboard polls this — /ConnectedServices already cannot be cached for a second,
        // and the indicator that reflects it live cannot be either.
        Response.Headers.CacheControl = "no-store";

        var media = MediaStore.Read(_paths);
        var seerr = SeerrStore.Read(_paths);
        var arr = ArrStore.Read(_paths);
        var sab = SabStore.Read(_paths);
        var list = new List<object>();

        // Seerr appears when either the URL or the key is set, always under the fixed id "main".
        if (seerr.Url.Length > 0 || seerr.ApiKey.Length > 0)
            Add("seerr", "main", string.Empty, seerr.Url, seerr.ApiKey.Length > 0, false);

        foreach (var kind in new[] { "radarr", "sonarr", "lidarr" })
            foreach (var s in arr.Of(kind))
                Add(kind, s.Id, s.Name, s.Url, s.ApiKey.Length > 0, false);

        foreach (var s in sab.All().Where(x => x.Url.Length > 0))
            Add("sabnzbd", s.Id, s.Name, s.Url, s.ApiKey.Length > 0, false);

        // Prowlarr rows are listed even when switched off. Every other kind is dropped from the
        // list once its key is in Off, so those rows always report enabled = true.
        foreach (var p in media.Prowlarr)
            Add("prowlarr", p.Id, p.Name, p.Url, p.ApiKey.Length > 0, true);

        return Ok(new { services = list });

        void Add(string kind, string id, string name, string url, bool keyed, bool includeDisabled)
        {
            // "kind:id" is the same key format Toggle writes into Off and FindQueueRowAsync
            // checks.
            var key = kind + ":" + id;
            if (!includeDisabled && media.Off.Contains(key)) return;
            list.Add(new
            {
                key,
                kind,
                label = MediaConfig.Label(kind),
                name,
                // The card's own marker beats the tab's number: the list is the
                // single place every service is told apart, and the dashboard has no other idea.
                color = MediaConfig.Recolour(key, MediaConfig.For(kind).Color),
                configured = url.Length > 0 && keyed,
                enabled = !media.Off.Contains(key),
                kill = !Center.Apps.Contains(kind),
            });
        }
    }

    /// <summary>Turns one service off or on, under any configuration — no password needed.</summary>
    [HttpPost("Services/{service}/{id}/Toggle")]
    public ActionResult<object> Toggle(
        [FromRoute] string service, [FromRoute] string id, [FromBody] MediaToggleBody body)
    {
        // Not one of ours: switching an unknown key on would persist it and do nothing.
        if (!Kinds.Contains(service) || id.Length == 0 || id.Length > 64) return NotFound();

        // Must match the "kind:id" keys the Services list builds, or the toggle never hides
        // anything.
        var key = service + ":" + id;
        MediaStore.Update(_paths, s =>
        {
            if (body.On) s.Off.Remove(key);
            else s.Off.Add(key);
            // The value is ignored. Update just needs a result.
            return 0;
        });

        MediaActivityLog.Add(_paths, Admin(), "service", key, true, body.On ? "Im Center eingeschaltet" : "Im Center ausgeschaltet");

        return Ok(new { ok = true });
    }

    /// <summary>Adds a Prowlarr instance or replaces one. With an id it is an edit, without one a new row.</summary>
    [HttpPost("Prowlarr")]
    public ActionResult<object> SaveProwlarr([FromBody] ProwlarrBody body)
    {
        var url = ArrController.CleanUrl(body.Url, "prowlarr");
        // CleanUrl gives back an empty result for addresses it rejects, and that is reported as a
        // message rather than an error.
        if (string.IsNullOrEmpty(url))
            return Ok(new { ok = false, message = "Die Adresse muss mit http:// oder https:// beginnen." });

        var name = (body.Name ?? string.Empty).Trim();
        // The trimmed name is cut to 40 characters.
        if (name.Length > 40) name = name.Substring(0, 40);

        var typed = (body.ApiKey ?? string.Empty).Trim();
        // A blank key becomes null, meaning no new key was typed. The log only mentions a new key
        // on an edit that carried one.
        var key = typed.Length > 0 ? MultiSecrets.Protect(_paths, typed) : null;
        var id = MediaStore.Update(_paths, s => s.SaveProwlarr(body.Id, name, url, key));
        // SaveProwlarr returns null only when an edit names an id that no longer exists.
        if (id is null) return NotFound(); // an id that is not there — never a silent add under a stale edit form

        MediaActivityLog.Add(_paths, Admin(), "prowlarr", name.Length > 0 ? name : url, true,
            string.IsNullOrEmpty(body.Id) ? "Prowlarr eingetragen" : "Prowlarr geändert" + (key is not null ? ", neuer Schlüssel" : string.Empty));

        return Ok(new { ok = true, id });
    }

    /// <summary>Removes a Prowlarr instance. Its sync apps go with it at the next poll.</summary>
    [HttpDelete("Prowlarr/{id}")]
    public ActionResult<object> DeleteProwlarr([FromRoute] string id)
    {
        // RemoveProwlarr returns the removed name, or null for an unknown id.
        var name = MediaStore.Update(_paths, s => s.RemoveProwlarr(id));
        if (name is null) return NotFound();
        MediaActivityLog.Add(_paths, Admin(), "prowlarr", name, true, "Prowlarr entfernt");
        return Ok(new { ok = true });
    }

    /// <summary>
    /// Busy is static and shared by all requests, so adding and removing happen under its own lock.
    /// A false result means the key is already held.
    /// </summary>
    private static bool Claim(string key) { lock (Busy) return Busy.Add(key); }

    private static void Free(string key) { lock (Busy) Busy.Remove(key); }

    /// <summary>
    /// Finds the queue row a download id belongs to, on whichever ready and enabled app holds it.
    /// Only ids that are claimed by the download tracking are looked up.
    /// </summary>
    private async Task<(ArrApi Api, int Id, string App)?> FindQueueRowAsync(string downloadId, MediaSettings media, CancellationToken token)
    {
        // Ids not claimed by the download tracking return null before any service is contacted.
        if (!MediaDownloads.Claimed.Contains(downloadId)) return null;

        var arr = ArrStore.Read(_paths);
        // The first matching row wins, searched in this order: sonarr, radarr, lidarr.
        foreach (var kind in new[] { "sonarr", "radarr", "lidarr" })
        {
            // Instances that are not ready or are switched off in the center are never queried.
            foreach (var server in arr.Of(kind).Where(s => s.Ready && !media.Off.Contains(kind + ":" + s.Id)))
            {
                var api = new ArrApi(kind, server);
                try
                {
                    // Download ids are compared ignoring case.
                    var row = (await api.QueueAsync(token).ConfigureAwait(false))
                        .FirstOrDefault(r => string.Equals(r.DownloadId, downloadId, StringComparison.OrdinalIgnoreCase));
                    if (row is not null) return (api, row.Id, Cap(kind));
                }
                catch (ArrException)
                {
                    // An instance that does not answer is skipped; the next one may hold the row.
                }
            }
        }

        return null;
    }

    private static string Cap(string kind)
    {
        // Example: "sonarr" becomes "Sonarr". An empty kind stays empty.
        return kind.Length == 0 ? kind : char.ToUpperInvariant(kind[0]) + kind.Substring(1);
    }

    private BaseItem? LibraryItem(string id)
    {
        // An id that is not a GUID gives null without a library lookup.
        return Guid.TryParse(id, out var guid) ? _library.GetItemById(guid) : null;
    }

    private List<object> ServiceList(MediaSettings media)
    {
        var list = new List<object>();

        var seerr = SeerrStore.Read(_paths);
        // Here only a URL counts, unlike Services, where a key alone is enough to list Seerr.
        if (seerr?.Url is { Length: > 0 })
            AddService(list, media, "seerr", "main", "Seerr");

        var arr = ArrStore.Read(_paths);
        foreach (var kind in new[] { "radarr", "sonarr", "lidarr" })
            foreach (var s in arr.Of(kind).Where(x => x.Url.Length > 0))
                AddService(list, media, kind, s.Id, s.Name);

        foreach (var s in SabStore.Read(_paths).All().Where(x => x.Url.Length > 0))
            AddService(list, media, "sabnzbd", s.Id, s.Name.Length > 0 ? s.Name : "SABnzbd");

        foreach (var p in media.Prowlarr)
            AddService(list, media, "prowlarr", p.Id, p.Name.Length > 0 ? p.Name : "Prowlarr");

        return list;
    }

    private static string? AppOf(string type)
    {
        // Both artist and album map to lidarr. Any other type has no app.
        return type switch
        {
            "movie" => "radarr",
            "series" => "sonarr",
            "artist" or "album" => "lidarr",
            _ => null,
        };
    }
}
