/*
 * Serves the admin view of the release monitor: it lists the monitored titles with their timeline
 * and counts, adds new titles, and ends or resumes monitoring of an entry. Radarr, Sonarr and
 * Lidarr instances are read from ArrStore on each call and count as usable only when Ready and not
 * listed in the settings' Off set under the key "app:id". Reads of the monitor entries go through
 * MonitorList, which keeps the first read in _monitor. Writes go through MediaMonitor.Update with
 * a callback that edits the list and returns a result, where null signals that nothing was done.
 * After a title is added, its first check is started in the background through
 * MediaMonitor.CheckAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Querying;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Release-Monitor: Verwaltung im Admin-Bereich.</summary>
public partial class MediaController
{
    /// <summary>Eingerichtete und eingeschaltete Instanz einer App; ohne Angabe die erste.</summary>
    private (ArrApi Api, ArrServer Server)? Instance(string app, string? instance, MediaSettings media)
    {
        // A server is usable only if it is Ready and its "app:id" key is not in media.Off, so a
        // switched-off instance is treated like a missing one.
        var servers = ArrStore.Read(_paths).Of(app)
            .Where(s => s.Ready && !media.Off.Contains(app + ":" + s.Id)).ToList();
        // Without an instance id the first usable server in stored order is taken. An unknown or
        // switched-off id gives null and does not fall back to another server.
        var server = string.IsNullOrEmpty(instance)
            ? servers.FirstOrDefault()
            : servers.FirstOrDefault(s => s.Id == instance);
        return server is null ? null : (new ArrApi(app, server), server);
    }

    /// <summary>Alle nutzbaren Instanzen einer App mit ihrem Namen.</summary>
    private List<object> Instances(string app, MediaSettings media)
        => ArrStore.Read(_paths).Of(app)
            .Where(s => s.Ready && !media.Off.Contains(app + ":" + s.Id))
            .Select(s => (object)new { id = s.Id, name = s.Name.Length > 0 ? s.Name : Cap(app) })
            .ToList();

    /// <summary>Release-Ziel für Radarr oder Sonarr; Sonarr braucht eine Staffel.</summary>
    private ReleaseTarget? ArrTarget(string app, string? instance, int id, int? season)
    {
        // Gives null for any app other than radarr or sonarr, for an id of zero or below, for
        // sonarr without a season, or when no usable instance exists. The tuple pattern matches
        // only a non-null result and binds its ArrApi to api.
        if (app is not ("radarr" or "sonarr") || id <= 0 || (app == "sonarr" && season is null)
            || Instance(app, instance, MediaStore.Read(_paths)) is not (var api, _))
        {
            return null;
        }
        // The season is passed only for sonarr, so a radarr target never carries one even if a
        // season was given.
        return new ReleaseTarget(api, id, null, app == "sonarr" ? season : null, new List<int>());
    }

#region Release-Monitor

    /// <summary>
    /// The list is read once per controller instance and reused by every later call on it.
    /// </summary>
    private List<MonitorEntry> MonitorList() => _monitor ??= MediaMonitor.Read(_paths);

    /// <summary>Prüft einen Eintrag (mit force auch, wenn nichts fällig ist) und sucht bei Bedarf.</summary>
    private static Task<MonitorEntry?> MonitorRun(IApplicationPaths paths, ILibraryManager library, IUserManager users,
        ILogger logger, CancellationToken token, string id, bool force = false)
        => MediaMonitor.CheckAsync(paths, library, users, logger, id, force, token);

    /// <summary>Id des laufenden Monitor-Eintrags zu einem Titel, falls es einen gibt.</summary>
    private string? MonitorOf(string app, string instance, int? arrId)
        => arrId is null
            ? null
            : MonitorList().FirstOrDefault(e => e.App == app && e.Instance == instance
                && e.ArrId == arrId && MediaMonitor.Active(e))?.Id;

    /// <summary>
    /// The counts may overlap: a warned entry is also counted as active. found covers the states
    /// found, downloading and downloaded together.
    /// </summary>
    private object MonitorCounts()
    {
        var list = MonitorList();
        return new
        {
            active = list.Count(MediaMonitor.Active),
            longTerm = list.Count(e => e.State == "longterm"),
            warned = list.Count(e => MediaMonitor.Active(e) && e.Warned),
            found = list.Count(e => e.State is "found" or "downloading" or "downloaded"),
        };
    }

    private object MonitorView(MonitorEntry e, MonitorDeadlines d, Dictionary<string, string> instances)
    {
        // The wish shown is the user of the first download board item with the same app, instance
        // and arr id that has a user set.
        var board = MediaDownloads.Board.FirstOrDefault(i => i.Kind == e.App && i.InstanceId == e.Instance
            && i.ArrId == e.ArrId && i.User != null);
        // The next planned step is computed only for active entries; for all others next stays
        // null.
        var next = MediaMonitor.Active(e) ? MediaMonitor.Next(e, d) : null;
        // Every type other than movie or series, album included, is looked up in the library as
        // "Album".
        var kind = e.Type switch
        {
            "movie" => "Movie",
            "series" => "Series",
            _ => "Album",
        };
        // instanceName falls back to the capitalised app name when the entry's instance is no
        // longer stored. label falls back to the raw state when no label is known for it.
        return new
        {
            id = e.Id,
            app = e.App,
            instance = e.Instance,
            instanceName = instances.GetValueOrDefault(e.App + ":" + e.Instance) ?? Cap(e.App),
            arrId = e.ArrId,
            type = e.Type,
            title = e.Title,
            year = e.Year,
            season = e.Season,
            poster = e.Poster,
            state = e.State,
            label = MediaMonitor.Labels.GetValueOrDefault(e.State) ?? e.State,
            note = e.Note,
            created = e.Created,
            createdBy = e.CreatedBy,
            firstSearch = e.FirstSearch,
            lastSearch = e.LastSearch,
            nextSearch = MediaMonitor.Active(e) ? e.NextSearch : null,
            searches = e.Searches,
            found = e.Found,
            since = e.Since,
            releaseDate = e.ReleaseDate,
            warned = e.Warned,
            checkedAt = e.CheckedAt,
            next = next is null ? null : new { at = next.At, label = next.Label },
            wish = board?.User,
            itemId = MediaLibrary.Find(_library, _paths, kind, e.Tmdb, e.Tvdb, e.Mbid).LocalId,
            steps = e.Steps.Select(s => new
            {
                at = s.At,
                state = s.State,
                label = MediaMonitor.Labels.GetValueOrDefault(s.State) ?? s.State,
                note = s.Note,
            }).ToList(),
        };
    }

    /// <summary>Anzeigenamen aller Instanzen, Schlüssel „app:id“.</summary>
    private Dictionary<string, string> InstanceNames()
    {
        var arr = ArrStore.Read(_paths);
        var names = new Dictionary<string, string>();
        // Unlike Instances, this includes servers that are not ready or are switched off, so
        // entries of a disabled instance still show that instance's name.
        foreach (var app in new[] { "radarr", "sonarr", "lidarr" })
        {
            foreach (var server in arr.Of(app))
            {
                // A server with an empty name is shown under the capitalised app name.
                names[app + ":" + server.Id] = server.Name.Length > 0 ? server.Name : Cap(app);
            }
        }
        return names;
    }

    /// <summary>Release-Monitor mit Zeitstrahl und der nächsten Prüfung.</summary>
    [HttpGet("Monitor")]
    public ActionResult<object> Monitor()
    {
        // Turns off caching, so the monitor list is fetched anew on every request.
        Response.Headers.CacheControl = "no-store";
        var media = MediaStore.Read(_paths);
        if (!media.Enabled)
        {
            // When the feature is disabled, only this flag is returned and no entries are read.
            return new { enabled = false };
        }
        var d = media.Monitor;
        var names = InstanceNames();
        // These ranks set the display order of the states.
        var order = new Dictionary<string, int>
        {
            ["longterm"] = 0,
            ["watching"] = 1,
            ["notfound"] = 2,
            ["searching"] = 3,
            ["found"] = 4,
            ["downloading"] = 5,
            ["downloaded"] = 6,
            ["upcoming"] = 7,
            ["available"] = 8,
            ["ended"] = 9,
        };
        // Unknown states get rank 9, the same as ended. Within a rank, newer entries come first,
        // then titles are ordered case-insensitively. For example, a longterm entry created
        // yesterday is listed before a watching entry created today.
        var entries = MonitorList().OrderBy(e => order.GetValueOrDefault(e.State, 9))
            .ThenByDescending(e => e.Created).ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(e => MonitorView(e, d, names)).ToList();
        return new
        {
            enabled = true,
            entries,
            counts = MonitorCounts(),
            deadlines = new
            {
                retryHours = d.RetryHours,
                statusDays = d.StatusDays,
                warnDays = d.WarnDays,
                longDays = d.LongDays,
                longRetryDays = d.LongRetryDays,
            },
        };
    }

    /// <summary>Kürzt Freitext auf eine feste Länge.</summary>
    private static string? Clip(string? s, int max)
        => string.IsNullOrWhiteSpace(s) ? null : (s.Trim().Length <= max ? s.Trim() : s.Trim()[..max]);

    [HttpPost("Monitor")]
    public ActionResult<object> MonitorAdd([FromBody] MonitorAddBody body)
    {
        var media = MediaStore.Read(_paths);
        var type = body.Type;
        // App and type must match as a pair, so sonarr with "movie" is rejected.
        var knownType = (body.App == "radarr" && type == "movie") ||
                        (body.App == "sonarr" && type == "series") ||
                        (body.App == "lidarr" && type == "album");
        // A null season passes this check; a given season must lie between 0 and 500.
        if (!media.Enabled || !knownType || body.Id <= 0
            || body.Season is < 0 or > 500)
        {
            return BadRequest();
        }
        // The entry stores the resolved server id. An empty instance in the body therefore becomes
        // the id of the first usable server, and duplicate detection compares against that id.
        if (Instance(body.App, body.Instance, media) is not var (_, server))
        {
            return new { ok = false, message = Cap(body.App) + " ist nicht eingerichtet oder im Center ausgeschaltet." };
        }
        // Clip trims the text and cuts it to the maximum length; empty or whitespace-only text
        // becomes null. For example, "  abcd " with a maximum of 2 gives "ab".
        var poster = Clip(body.Poster, 500);
        var entry = new MonitorEntry
        {
            App = body.App,
            Instance = server.Id,
            ArrId = body.Id,
            Type = type,
            Title = Clip(body.Title, 200) ?? "?",
            Year = body.Year,
            Season = body.App == "sonarr" ? body.Season : null,
            Tmdb = Clip(body.Tmdb, 20),
            Tvdb = Clip(body.Tvdb, 20),
            Mbid = Clip(body.Mbid, 64),
            Poster = poster is not null && (poster.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || poster.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) ? poster : null,
            Created = DateTime.UtcNow,
            CreatedBy = Admin(),
        };
        // The starting state and its timeline step are set before saving, with the creation time
        // as the step time.
        MediaMonitor.Move(entry, "searching", "Im Release-Monitor aufgenommen.", entry.Created);
        // The duplicate check and the insert run in the same Update callback, so both see the same
        // list.
        var added = MediaMonitor.Update(_paths, list =>
        {
            // An entry for the same title (app, instance, id, season) is not added, and null makes
            // the caller report a duplicate.
            if (list.Any(e => MediaMonitor.Same(e, entry)))
            {
                return null;
            }
            list.Add(entry);
            return entry.Id;
        });
        if (added is null)
        {
            return new { ok = false, message = "Dieser Titel steht schon im Release-Monitor." };
        }
        // The log name gets " – Staffel n" appended when a season is set, in the same way as in
        // MonitorState.
        MediaActivityLog.Add(_paths, Admin(), "monitor",
            entry.Title + (entry.Season is int s ? " – Staffel " + s : string.Empty), true, "Im Release-Monitor aufgenommen");
        // Runs detached with the default token, so the first check is not cancelled when the
        // request ends. Any exception is swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                await MonitorRun(_paths, _library, _users, _logger, default, entry.Id).ConfigureAwait(false);
            }
            catch
            {
                // Ein fehlgeschlagener erster Schritt ist nicht schlimm: der dauernde Check holt ihn nach.
            }
        });
        // The response is sent before the first search has finished.
        return new { ok = true, id = added, message = "Im Release-Monitor aufgenommen, die erste Suche läuft." };
    }

    /// <summary>Beenden oder fortsetzen (Admin). Die Uhr läuft für diese Zeit nicht weiter.</summary>
    [HttpPost("Monitor/{id}/State")]
    public ActionResult<object> MonitorState([FromRoute] string id, [FromBody] MonitorStateBody body)
    {
        // Only the actions "end" and "resume" are accepted.
        if (body.Action is not ("end" or "resume"))
        {
            return BadRequest();
        }
        var now = DateTime.UtcNow;
        // In this callback, null means the entry was not found, an empty string means nothing was
        // changed, and any other value is the display name used for the log. The caller treats
        // only null as a missing entry.
        var name = MediaMonitor.Update(_paths, list =>
        {
            var e = list.FirstOrDefault(x => x.Id == id);
            if (e is null)
            {
                return null;
            }
            if (body.Action == "end")
            {
                // Entries in the available or ended state cannot be put on hold.
                if (e.State is "available" or "ended")
                {
                    return string.Empty;
                }
                // Ending an entry that is already on hold keeps the first hold time, so the paused
                // time is not cut short.
                if (e.Hold == null)
                {
                    e.Hold = now;
                    e.NextSearch = null; // Solange nichts prüfen.
                    e.CheckedAt = now;
                }
            }
            else if (e.Hold != null)
            {
                // On resume, NextSearch and Since are moved forward by the time spent on hold. For
                // example, held at 10:00 and resumed at 13:00, a NextSearch of 11:00 becomes
                // 14:00.
                var shift = now - e.Hold.Value;
                e.Hold = null;
                if (e.NextSearch is DateTime n)
                {
                    e.NextSearch = n + shift;
                }
                e.Since += shift;
                e.CheckedAt = now;
            }
            else
            {
                // Resuming an entry that is not on hold changes nothing.
                return string.Empty;
            }
            return e.Title + (e.Season is int s ? " – Staffel " + s : string.Empty);
        });
        if (name == null)
        {
            return new { ok = false, message = "Diesen Eintrag gibt es nicht mehr." };
        }
        // The same text is used for the activity log entry and, with a trailing full stop, for the
        // response message.
        var what = body.Action == "end" ? "Überwachung beendet" : "Überwachung fortgesetzt";
        MediaActivityLog.Add(_paths, Admin(), "monitor", name, true, what);
        return new { ok = true, message = what + "." };
    }
}
#endregion
