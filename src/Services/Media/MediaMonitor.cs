using System.Globalization;
using System.Text.Json;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

// "Welche Releases fehlen?" – jeder Titel, der in Radarr, Sonarr oder Lidarr
// überwacht wird, bekommt einen Eintrag, der vom Release-Monitor regelmäßig
// geprüft wird.
//
// Der Eintrag merkt sich die Entwicklung (Zeitstrahl): Suche gestartet →
// nichts geladen → läuft im Download → in Jellyfin verfügbar.
//
// Verhalten nach der ersten Suche ohne passenden Release (alles einstellbar):
//   zunächst             Status "Release nicht gefunden"
//   nach StatusDays      "Wird überwacht"
//   nach LongDays        "Langfristig nicht verfügbar" – seltener suchen

public static class MediaMonitor
{
    // Zustände eines Eintrags.
    public const string Searching = "searching";
    public const string NotFound = "notfound";
    public const string Watching = "watching";
    public const string FoundState = "found";
    public const string Downloading = "downloading";
    public const string Downloaded = "downloaded";
    public const string Available = "available";
    public const string LongTerm = "longterm";
    public const string Upcoming = "upcoming";
    public const string Ended = "ended";

    public static readonly IReadOnlyDictionary<string,string> Labels =
        new Dictionary<string,string>
        {
            [Searching]      = "Suche gestartet",
            [NotFound]       = "Release nicht gefunden",
            [Watching]       = "Wird überwacht",
            [FoundState]     = "Release gefunden",
            [Downloading]    = "Download gestartet",
            [Downloaded]     = "Download abgeschlossen",
            [Available]      = "In Jellyfin verfügbar",
            [LongTerm]       = "Langfristig nicht verfügbar",
            [Upcoming]       = "Noch nicht erschienen",
            [Ended]          = "Überwachung beendet",
        };

    /// <summary>
    /// Guards every read and write of the monitor file, so one read-change-save in Update never
    /// interleaves with another.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Only one check runs at a time. A check holds its own copy of the entry across several awaits
    /// and then writes it back whole, so two parallel checks would overwrite each other.
    /// </summary>
    private static readonly SemaphoreSlim Running = new(1, 1);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private static string FileOf(IApplicationPaths paths)
        => Path.Combine(MediaStore.Dir(paths), "media-monitor.json");

    public static List<MonitorEntry> Read(IApplicationPaths paths)
    {
        lock (Gate) return ReadUnlocked(paths);
    }

    // atomisch: lesen → ändern → sichern unter einem Schloss
    public static T Update<T>(IApplicationPaths paths, Func<List<MonitorEntry>, T> change)
    {
        lock (Gate)
        {
            var list = ReadUnlocked(paths);
            // The list is saved even when the callback changes nothing.
            var result = change(list);
            var file = FileOf(paths);
            Directory.CreateDirectory(MediaStore.Dir(paths));
            // Writing to a side file and moving it over the old one means a crash mid-write leaves
            // the previous file intact instead of half-written JSON.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json));
            // Runs on the side file before the move, so the file under its final name has already
            // been through it.
            MultiSecrets.Restrict(tmp);
            File.Move(tmp, file, overwrite: true);
            return result;
        }
    }

    private static List<MonitorEntry> ReadUnlocked(IApplicationPaths paths)
    {
        var file = FileOf(paths);
        // Only malformed JSON is caught, and it reads as an empty list. I/O errors reach the
        // caller.
        try
        {
            var list = File.Exists(file)
                ? JsonSerializer.Deserialize<List<MonitorEntry>>(File.ReadAllText(file), Json) ?? []
                : [];
            // Entries saved without a step list get an empty one, so Move can count and append.
            foreach (var e in list.Where(e => e.Steps == null)) e.Steps = [];  // ältere Einträge
            return list;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Two entries are the same title when app, instance, id and season match, and a null season
    /// matches only null. The type counts only for Lidarr.
    /// </summary>
    public static bool Same(MonitorEntry a, MonitorEntry b) =>
        a.App == b.App && a.Instance == b.Instance && a.ArrId == b.ArrId &&
        a.Season == b.Season && (a.App != "lidarr" || a.Type == b.Type);

    // aktiv = wird noch überwacht
    public static bool Active(MonitorEntry e) => e.State is not (Available or Ended);

    // ------------------------------------------------------------------
    // Zeitstrahl
    // ------------------------------------------------------------------

    private const int KeepSteps = 40;

    public static void Move(MonitorEntry e, string state, string note, DateTime now)
    {
        e.Note = note;
        // Staying in the same state adds no step and only replaces the last step's note. With no
        // steps yet, a step is always added, even if State already holds the target.
        if (e.State == state && e.Steps.Count > 0)
        {
            e.Steps[^1].Note = note;   // gleiche Phase: nur Erklärung aktualisieren
            return;
        }
        e.State = state;
        e.Steps.Add(new MonitorStep { At = now, State = state, Note = note });
        // Keeps the newest 40 steps, so at 41 the oldest one is dropped.
        if (e.Steps.Count > KeepSteps) e.Steps.RemoveRange(0, e.Steps.Count - KeepSteps);
    }

    // Status nach der ersten Suche ohne passenden Release.
    public static string WithoutRelease(DateTime since, MonitorDeadlines d, DateTime now)
    {
        // LongDays is tested first, so if it is not above StatusDays, Watching is skipped. With
        // StatusDays 3 and LongDays 30, an age of 2 days gives NotFound, 5 days gives Watching and
        // 30 days gives LongTerm.
        var age = now - since;
        if (age >= TimeSpan.FromDays(d.LongDays))   return LongTerm;
        if (age >= TimeSpan.FromDays(d.StatusDays)) return Watching;
        return NotFound;
    }

    // Hinweis an den Admin, sobald die Wartezeit überschritten ist.
    public static bool Warn(DateTime since, MonitorDeadlines d, DateTime now) =>
        now - since >= TimeSpan.FromDays(d.WarnDays);

    // Wann der nächste Suchversuch fällig ist.
    public static DateTime NextSearchAfter(string state, MonitorDeadlines d, DateTime now) =>
        state == LongTerm ? now.AddDays(d.LongRetryDays) : now.AddHours(d.RetryHours);

    // ------------------------------------------------------------------
    // Logik
    // ------------------------------------------------------------------

    // Zustand aus dem Stand der App ableiten; liefert, ob jetzt gesucht werden soll.
    public static bool Apply(MonitorEntry e, MonitorFacts f, MonitorDeadlines d, DateTime now, string app)
    {
        // Every call stamps CheckedAt, even when nothing is searched.
        e.CheckedAt = now;

        // The order sets priority. A vanished title ends first, and a complete file wins over a
        // queue entry. A future release date counts only when there is neither a file nor a
        // download.
        if (!f.Exists)
        {
            Move(e, Ended, $"Der Titel ist nicht mehr in {app}.", now);
            e.NextSearch = null;
            return false;
        }
        // Being in the library alone changes nothing; it needs a complete file as well.
        if (f.InJellyfin && f.Complete)
        {
            Move(e, Available, "In Jellyfin angekommen.", now);
            e.NextSearch = null;
            return false;
        }
        if (f.Complete)
        {
            Move(e, Downloaded, $"{app} hat die Datei. Jellyfin hat sie noch nicht eingetragen.", now);
            e.NextSearch = null;
            return false;
        }
        if (f.Downloading)
        {
            Move(e, Downloading, $"Läuft in der Warteschlange von {app}.", now);
            e.NextSearch = null;
            return false;
        }

        // Erscheint der Titel erst, wird erst danach gesucht.
        if (f.ReleaseDate is { } release && release > now)
        {
            // Until release, the no-release clock and both notices are reset, so waiting for the
            // release never counts as time without a release.
            e.ReleaseDate = release;
            e.Since = null;
            e.Warned = false;
            e.LongNotified = false;
            // The date is shown in server local time in German format.
            Move(e, Upcoming, $"Erscheint am {release.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"))}. Bis dahin wird nicht gesucht.", now);
            // For a release at 00:00 UTC, searching is due from 06:00 UTC.
            e.NextSearch = release.AddHours(6);   // kurz nach dem Erscheinen wird gesucht
            return false;
        }

        // War der Titel schon im Download oder noch nicht erschienen, wird sofort erneut gesucht.
        if (e.State is Downloading or Downloaded or Upcoming)
            e.NextSearch = now;

        // Noch offen – suchen, wenn die Zeit da ist.
        return e.NextSearch is not { } due || due <= now;
    }

    // Nach einer ausgelösten Suche: wie geht es weiter? Liefert den Hinweis
    // an den Admin – oder null, wenn keiner fällig ist.
    public static string? AfterSearch(
        MonitorEntry e, int? found, MonitorDeadlines d, DateTime now, string app)
    {
        e.Searches++;
        e.FirstSearch ??= now;
        e.LastSearch = now;
        e.Found = found;
        // Since is set by the first search and kept by later empty ones, so days count from the
        // first unsuccessful search.
        e.Since ??= now;

        // A null count, from Lidarr or a whole series, is not greater than zero and takes the
        // no-release path. A hit restarts the clock and clears both notices.
        if (found > 0)
        {
            // Release gefunden – jetzt läuft der Download. Kommt die Datei,
            // geht der Monitor selbst weiter.
            e.Since = now;
            e.Warned = false;
            e.LongNotified = false;
            Move(e, FoundState, $"{found}{(found == 1 ? " brauchbarer Release" : " brauchbare Releases")} – {app} lädt den besten.", now);
            e.NextSearch = now.AddHours(d.RetryHours);
            return null;
        }

        // Nichts gefunden – bekannten Status und nächsten Versuch setzen.
        var state = WithoutRelease(e.Since.Value, d, now);
        // Whole days, rounded down. 2.9 days shows as 2, and under one day the note has no day
        // count.
        var days  = (int)Math.Floor((now - e.Since.Value).TotalDays);
        var note =
            found is null
                ? $"Suche an {app} übergeben" + (days > 0 ? $", seit {days} Tag{(days == 1 ? "" : "en")} nichts geladen." : ".")
                : "Kein brauchbarer Release" + (days > 0 ? $" seit {days} Tag{(days == 1 ? "." : "en.")}" : ".");
        Move(e, state, note, now);
        e.NextSearch = NextSearchAfter(state, d, now);

        // The long-term notice is sent once and also marks the warning as sent, so no plain
        // warning follows it. Each call returns at most one notice, and long-term wins.
        if (state == LongTerm && !e.LongNotified)
        {
            e.LongNotified = true;
            e.Warned = true;
            return "long";
        }
        if (!e.Warned && Warn(e.Since.Value, d, now))
        {
            e.Warned = true;
            return "warn";
        }
        return null;
    }

    // Wann meldet sich der Monitor als Nächstes? Für die Anzeige.
    public static MonitorNext? Next(MonitorEntry e, MonitorDeadlines d)
    {
        // Shows the release date itself, not the search six hours later.
        if (e.State == Upcoming && e.ReleaseDate is { } release)
            return new MonitorNext(release, "Erscheint, dann beginnt die Suche");

        // Outside the three searching states, only LongTerm has a date to show. Searching without
        // a Since shows nothing.
        if (e.Since is not { } since || e.State is not (NotFound or Watching or Searching))
        {
            // nur die seltene Suche hat noch einen festen Termin
            return e.State is LongTerm && e.NextSearch is { } l
                ? new MonitorNext(l, "Nächste seltene Suche")
                : null;
        }

        // Before Watching, the next milestone is the switch to Watching at StatusDays.
        if (e.State is NotFound or Searching)
            return new MonitorNext(since.AddDays(d.StatusDays), Labels[Watching]);
        // The warning is shown only if it falls before the long-term switch.
        if (!e.Warned && d.WarnDays < d.LongDays)
            return new MonitorNext(since.AddDays(d.WarnDays), "Warnung an Admins");
        return new MonitorNext(since.AddDays(d.LongDays), Labels[LongTerm]);
    }

    // ------------------------------------------------------------------
    // Abfrage und Suche
    // ------------------------------------------------------------------

    private static ArrApi? Api(IApplicationPaths paths, MonitorEntry e)
    {
        // An instance switched off under "app:instance" counts as not set up, the same as a
        // missing or not-ready server.
        if (MediaStore.Read(paths).Off.Contains($"{e.App}:{e.Instance}")) return null;
        var server = ArrStore.Read(paths).Of(e.App).FirstOrDefault(s => s.Id == e.Instance && s.Ready);
        return server != null ? new ArrApi(e.App, server) : null;
    }

    /// <summary>
    /// Guards the empty name; "radarr" becomes "Radarr".
    /// </summary>
    private static string Cap(string app) => app.Length == 0 ? app : char.ToUpperInvariant(app[0]) + app[1..];

    private static async Task<MonitorFacts> FactsAsync(
        ArrApi api, MonitorEntry e, MediaBrowser.Controller.Library.ILibraryManager library,
        IApplicationPaths paths, CancellationToken token)
    {
        var title = await api.TitleAsync(e.ArrId, false, token).ConfigureAwait(false);
            // A title the app no longer returns counts as gone, which ends the entry.
            if (title == null) return new MonitorFacts(false, false, false, false, null);

        // Ids already on the entry are kept; only missing ones are filled in.
        e.Tmdb ??= title.Tmdb;   // Kennungen nachtragen, falls der Eintrag zu dünn ist
        e.Tvdb ??= title.Tvdb;

        bool complete;
        if (e.App == "sonarr")
        {
            // With a season set, only that season counts. Otherwise all monitored seasons except
            // season 0 count.
            var parts = title.Seasons
                .Where(s => e.Season is { } n ? s.Number == n : s.Number > 0 && s.Monitored)
                .ToList();
            // No matching season, or a season with zero episodes, counts as incomplete.
            complete = parts.Count > 0 && parts.All(s => s.Episodes > 0 && s.Files >= s.Episodes);
        }
        else complete = title.HasFile;

        var queue = await api.QueueAsync(token).ConfigureAwait(false);
        // A season entry matches only queue items of its season. A whole-series entry matches any.
        var running = queue.Any(q => q.TitleId == e.ArrId &&
            (e.Season == null || q.Season == e.Season));

        // Any type other than movie or series is looked up as an album.
        var own = e.Type switch { "movie" => "Movie", "series" => "Series", _ => "Album" };
        var inLibrary = library != null && MediaLibrary.Find(library, paths, own, e.Tmdb, e.Tvdb, e.Mbid).LocalId != null;

        // Zukünftige Veröffentlichung: der Titel liegt noch nicht vor – dann
        // wird nicht gesucht. Für Serien wird kein Erscheinensdatum übernommen.
        DateTime? release = e.App == "sonarr" ? null : title.ReleaseDate;

        return new MonitorFacts(true, complete, running, inLibrary, release);
    }

    private static async Task<int?> SearchAsync(ArrApi api, MonitorEntry e, CancellationToken token)
    {
        // Radarr- oder Staffelsuche: erst die brauchbaren Releases zählen.
        if (e.App == "radarr" || (e.App == "sonarr" && e.Season != null))
        {
            var releases = e.App == "radarr"
                ? await api.ReleasesAsync(e.ArrId, null, token).ConfigureAwait(false)
                : await api.SeasonReleasesAsync(e.ArrId, e.Season!.Value, token).ConfigureAwait(false);
            // Only releases not rejected after Unblock count. The search starts only if one is
            // left, and 0 is returned otherwise.
            int good = releases.Select(MediaReleases.Unblock).Count(r => !r.Rejected);
            if (good > 0)
            {
                if (e.App == "radarr") await api.SearchAsync(e.ArrId, false, token).ConfigureAwait(false);
                else await api.SearchSeasonAsync(e.ArrId, e.Season!.Value, token).ConfigureAwait(false);
            }
            return good;
        }

        // The search starts without a count, and null tells AfterSearch that none is known.
        await api.SearchAsync(e.ArrId, false, token).ConfigureAwait(false);
        return null;   // Lidarr/Sonarr-Gesamt: keine einfache Zählung
    }

    public static async Task<MonitorEntry?> CheckAsync(
        IApplicationPaths paths, MediaBrowser.Controller.Library.ILibraryManager library,
        MediaBrowser.Controller.Library.IUserManager users, Microsoft.Extensions.Logging.ILogger logger,
        string id, bool force, CancellationToken token)
    {
        // Waiting can be cancelled. Release runs only once the semaphore was actually taken.
        await Running.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await CheckUnlockedAsync(paths, library, users, logger, id, force, token).ConfigureAwait(false);
        }
        finally
        {
            Running.Release();
        }
    }

    private static async Task<MonitorEntry?> CheckUnlockedAsync(
        IApplicationPaths paths, MediaBrowser.Controller.Library.ILibraryManager library,
        MediaBrowser.Controller.Library.IUserManager users, Microsoft.Extensions.Logging.ILogger logger,
        string id, bool force, CancellationToken token)
    {
        var entry = Read(paths).FirstOrDefault(x => x.Id == id);
        // An unknown id returns null. An inactive entry comes back unchanged and unsaved unless
        // forced.
        if (entry == null || (!force && !Active(entry))) return entry;

        var app = Cap(entry.App);
        var deadlines = MediaStore.Read(paths).Monitor;
        var now = DateTime.UtcNow;
        string? notice = null;

        // Without a usable app, state and next search stay as they are, so the next round tries
        // again.
        var api = Api(paths, entry);
        if (api == null)
        {
            entry.Note = $"{app} ist nicht eingerichtet oder im Center ausgeschaltet.";
            entry.CheckedAt = now;
        }
        else
        {
            try
            {
                var facts = await FactsAsync(api, entry, library, paths, token).ConfigureAwait(false);
                // An ended title that exists again becomes due at once.
                if (entry.State == Ended && facts.Exists)
                    entry.NextSearch = now;   // zum Neustart der Suche: die Sperre fällt
                // A forced check searches even when nothing is due, except for titles that are
                // done, downloading, unreleased or ended.
                bool due = Apply(entry, facts, deadlines, now, app) || (force
                    && entry.State is not (Available or Downloaded or Downloading or Upcoming or Ended));   // Sofort prüfen: ein fertiger oder erledigter Titel wird nicht gesucht
                if (due)
                {
                    // The Searching step is recorded only before the very first search.
                    if (entry.Searches == 0)
                        Move(entry, Searching, $"Suche über {app} gestartet.", now);
                    var found = await SearchAsync(api, entry, token).ConfigureAwait(false);
                    // Takes a fresh time, because the search awaited the app.
                    notice = AfterSearch(entry, found, deadlines, DateTime.UtcNow, app);
                }
            }
            catch (ArrException ex)
            {
                entry.Note = ex.Message;
                entry.CheckedAt = now;
                // After an app error, the state stays and the next search is due in an hour. Other
                // exceptions leave without saving.
                entry.NextSearch = now.AddHours(1);   // bei einem Aussetzer später erneut
            }
        }

        // Replaced by id, so other entries changed meanwhile keep their changes. An entry deleted
        // meanwhile is not added back.
        Update(paths, list =>
        {
            var i = list.FindIndex(x => x.Id == entry.Id);
            if (i >= 0) list[i] = entry;
            return 0;
        });

        // Hinweis an den Admin, wenn nichts mehr zu machen ist.
        // Die Tage zählen ab dem Beginn der erfolglosen Suche.
        if (notice != null && users != null && logger != null)
        {
            var dayCount = entry.Since is { } s
                ? (int)Math.Floor((DateTime.UtcNow - s).TotalDays)
                : 0;
            var info = notice == "long"
                ? $"Seit {dayCount} Tagen kein Release über {app}. Der Release-Monitor sucht ab jetzt seltener weiter (alle {deadlines.LongRetryDays} Tage)."
                : $"Seit {dayCount} Tagen kein Release über {app}. Der Release-Monitor sucht weiter.";
            MailCenter.NotifyAdmins(paths, users, entry.Title + (entry.Season != null ? $" – Staffel {entry.Season}" : ""),
                "adminReleaseMissing", new Dictionary<string, string> { ["change"] = info }, logger);
        }
        return entry;
    }

    // Eine Runde des Monitors: alle fälligen Einträge prüfen. Wird von der
    // geplanten Aufgabe aufgerufen.
    public static async Task<int> RunDueAsync(
        IApplicationPaths paths, MediaBrowser.Controller.Library.ILibraryManager library,
        MediaBrowser.Controller.Library.IUserManager users, Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken token)
    {
        var now = DateTime.UtcNow;
        // An active entry that is not held is checked when its search is due, when it was never checked, or when
        // its last check is over 30 minutes old. This way the state is refreshed between searches
        // as well.
        var due = Read(paths)
            .Where(e => Active(e) && e.Hold == null && (
                e.NextSearch is not { } n || n <= now ||
                e.CheckedAt == null || now - e.CheckedAt > TimeSpan.FromMinutes(30)))
            .Select(e => e.Id).ToList();
        // Ids are taken up front. Each check rereads its entry, so later changes are seen.
        foreach (var id in due)
        {
            token.ThrowIfCancellationRequested();
            // Network and file errors skip only this entry. Any other exception ends the round.
            try { await CheckAsync(paths, library, users, logger, id, false, token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                logger.LogWarning(ex, "[Better-Jellyfin] Release-Monitor: Prüfung fehlgeschlagen");
            }
        }
        // Counts the selected entries, including failed checks.
        return due.Count;
    }
}
