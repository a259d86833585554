/*
 * Builds service-overview rows, removes release-monitor entries and reads the activity log, and
 * defines the body classes the web client posts to other actions. Both row builders key
 * per-service state as "kind:id", looking it up in MediaSettings.Seen for the last test results
 * and in MediaSettings.Off for disabled services. MonitorDelete removes the entry inside the
 * MediaMonitor.Update callback and writes an activity-log line only when an entry was actually
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaBrowser.Model.Querying;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

// Die Bodies kommen vom Web-Client: ein fehlendes Feld ist null, kein Pflichtfeld.
#nullable disable

public partial class MediaController : ControllerBase
{
    private static readonly string[] Kinds = { "seerr", "radarr", "sonarr", "lidarr", "sabnzbd", "prowlarr" };
    /// <summary>
    /// Static, so a single set is shared by every controller instance and request in the process.
    /// </summary>
    private static readonly HashSet<string> Testing = new();
    private static readonly HashSet<string> Busy = new();

    // Eine Zeile der Dienste-Übersicht anhängen.
    private static void Row(string kind, string id, string name, string url, bool hasKey, bool own, MediaSettings media, List<object> list)
    {
        // The service key joins kind and id, e.g. "radarr" and "main" give "radarr:main"; with no
        // Seen entry, seen stays null, so lastOk and lastTry are null and version and error become
        // empty strings.
        var service = kind + ":" + id;
        media.Seen.TryGetValue(service, out var seen);
        list.Add(new
        {
            service = kind,
            id,
            name,
            url,
            hasKey,
            on = !media.Off.Contains(service),
            own,
            lastOk = seen?.LastOk,
            lastTry = seen?.LastTry,
            version = seen?.Version ?? string.Empty,
            error = seen?.Error ?? string.Empty
        });
    }
    /// <summary>
    /// Compact row: an empty name falls back to Cap(kind).
    /// </summary>
    private static void AddService(List<object> list, MediaSettings media, string kind, string id, string name)
    {
        var service = kind + ":" + id;
        media.Seen.TryGetValue(service, out var seen);
        list.Add(new
        {
            service = kind,
            id,
            name = name.Length > 0 ? name : Cap(kind),
            on = !media.Off.Contains(service),
            ok = seen?.LastOk != null && (seen.LastTry == null || seen.LastOk >= seen.LastTry),
            tested = seen?.LastTry,
            error = seen?.Error ?? string.Empty
        });
    }
    /// <summary>SAB-Ziel aus dem Body (Instance optional, Leerstring = Standard).</summary>
    public class SabActBody { public string Instance { get; set; } public string Id { get; set; } public string Action { get; set; } }
    [HttpDelete("Monitor/{id}")]
    public ActionResult<object> MonitorDelete([FromRoute] string id)
    {
        // The callback returns the removed entry's title, or null when no entry has this id; the
        // title returned by Update decides the response below.
        var title = MediaMonitor.Update(_paths, items =>
        {
            var index = items.FindIndex(e => e.Id == id);
            if (index < 0)
            {
                return null;
            }
            var removed = items[index];
            items.RemoveAt(index);
            return removed.Title;
        });
        // Null means nothing was removed, so no activity entry is written and the client gets ok =
        // false.
        if (title == null)
        {
            return new { ok = false, message = "Diesen Eintrag gibt es nicht mehr." };
        }
        MediaActivityLog.Add(_paths, Admin(), "monitor", title, true, "Aus dem Release-Monitor entfernt");
        return new { ok = true, message = "Aus dem Release-Monitor entfernt." };
    }

    /// <summary>Titel-Aktion aus dem Body.</summary>
    public class TitleActBody { public string Key { get; set; } public string Action { get; set; } }
    /// <summary>Profil-Zuweisung aus dem Body.</summary>
    public class ProfileBody { public string Key { get; set; } public int ProfileId { get; set; } }
    /// <summary>manuelle Release-Auswahl aus dem Body: Staffel/Ganzstaffel,
    /// Release-Guid samt Indexer und ob die alte Datei bleibt.</summary>
    public class ReleaseBody
    {
        public string Key { get; set; }
        /// <summary>
        /// Nullable, so an omitted season stays null instead of binding to 0.
        /// </summary>
        public int? Season { get; set; }
        public bool WholeSeason { get; set; }
        public string Guid { get; set; }
        public int? IndexerId { get; set; }
        public string Title { get; set; }
        public bool KeepOld { get; set; }
    }
    /// <summary>ungebundene Suche aus dem Body: Typ, Instanz, optionale
    /// externe IDs, Qualitaetsprofil und Ziel-Root.</summary>
    public class SearchActBody
    {
        public string Action { get; set; }
        public string Type { get; set; }
        public string Instance { get; set; }
        /// <summary>
        /// Nullable like Season, so a missing id can be told apart from 0.
        /// </summary>
        public int? Id { get; set; }
        public string Title { get; set; }
        public string Tmdb { get; set; }
        public string Tvdb { get; set; }
        public string Mbid { get; set; }
        public int? ProfileId { get; set; }
        public string Root { get; set; }
        public bool Search { get; set; }
        public bool Force { get; set; }
    }

    /// <summary>Release-Auswahl an einer *arr-Instanz aus dem Body.</summary>
    public class ArrReleaseBody
    {
        public string App { get; set; }
        public string Instance { get; set; }
        /// <summary>
        /// Not nullable, so a body without an id binds to 0.
        /// </summary>
        public int Id { get; set; }
        public int? Season { get; set; }
        public string Name { get; set; }
        public string Guid { get; set; }
        public int? IndexerId { get; set; }
        public string Title { get; set; }
    }

    /// <summary>Release-Monitor-Vorhaben aus dem Body.</summary>
    public class MonitorAddBody
    {
        public string App { get; set; }
        public string Instance { get; set; }
        public int Id { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public int? Year { get; set; }
        public int? Season { get; set; }
        public string Tmdb { get; set; }
        public string Tvdb { get; set; }
        public string Mbid { get; set; }
        public string Poster { get; set; }
    }
    /// <summary>Release-Monitor-Änderung aus dem Body.</summary>
    public class MonitorStateBody { public string Action { get; set; } }
    /// <summary>
    /// Returns the newest log entries the client can display, mapped to short lower-case field
    /// names.
    /// </summary>
    [HttpGet("Activity")]
    public ActionResult<object> Activity([FromQuery] int limit = 100)
    {
        // no-store keeps browsers and proxies from serving a stale copy of the log.
        Response.Headers.CacheControl = "no-store";
        // Bounds the request: limit 0 or negative gives 1, 1000 gives 500, and the default 100
        // passes unchanged; Take then keeps that many entries in the order Read returns them.
        int max = Math.Clamp(limit, 1, 500);
        return new
        {
            items = MediaActivityLog.Read(_paths).Take(max)
                .Select(a => new { at = a.At, user = a.User, action = a.Action, target = a.Target, ok = a.Ok, result = a.Result })
                .ToList()
        };
    }
}
