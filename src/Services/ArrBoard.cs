/*
 * Turns what is gathered about Seerr wishes, the Radarr, Sonarr and Lidarr instances, SABnzbd and
 * Jellyfin into board items. Each item carries a stage, a level, a German headline and detail, and
 * the actions on offer. GatherAsync first asks every ready instance of a kind for its queue and
 * profiles. It then looks up each wish across the reachable instances, at most four at a time,
 * building one BoardCase per wish and one per queue title that has no wish. Decide runs each case
 * through DecideCore, where checks in a fixed order pick the first fitting outcome; Make builds
 * the item and FactsOf adds the readable facts. Sorted orders the result by level, then by title.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Decides where a wish is on its way, and in whose hands it is, from the facts of the apps involved.
/// </summary>
public static class ArrBoard
{
    /// <summary>
    /// Stages from wish to library, in order: Seerr, the app, the download, the library import,
    /// finished. Items carry the number, so the order of these values is the order of the way.
    /// </summary>
    private const int Seerr = 0;
    private const int Arr = 1;
    private const int Download = 2;
    private const int Library = 3;
    private const int Finished = 4;

    /// <summary>
    /// Shape of the local Up in DecideCore, which binds the case, so the From helpers pass only the
    /// stage, level, texts and action names.
    /// </summary>
    private delegate BoardItem Maker(int stage, string level, string headline, string detail, params string[] actions);

    /// <summary>
    /// Any kind other than sonarr or lidarr, including an unknown one, is shown as Radarr.
    /// </summary>
    private static string AppOf(string kind)
        => kind switch { "sonarr" => "Sonarr", "lidarr" => "Lidarr", _ => "Radarr" };

    /// <summary>A release that the app classifies or itself calls bad.</summary>
    public static bool IsBad(ArrQueueRow r)
        => Is(r.TrackedStatus, "warning", "error")
           || Is(r.Status, "failed", "warning", "downloadClientUnavailable")
           || Is(r.TrackedState, "importFailed", "failed", "failedPending", "importBlocked");

    /// <summary>
    /// A null value matches none of the names, so a missing field never makes a row bad.
    /// </summary>
    private static bool Is(string? value, params string[] any)
        => any.Any(a => a.Equals(value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A fixed day.month.year pattern with invariant digits, whatever the server's culture.
    /// </summary>
    private static string Day(DateTime d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>The case as far as it is known.</summary>
    public static BoardItem Decide(BoardCase c, DateTime now)
        => DecideCore(c, now) with
        {
            // Every item hands over what became of it, because that is what someone checking
            // an entry is looking at.
            Facts = FactsOf(c, AppOf(c.Kind)),
            WishKey = c.Wish is null ? null : c.Wish.Type + ":" + (c.Wish.Tmdb ?? c.Wish.Tvdb ?? c.Wish.Mbid),
        };

    /// <summary>An event type from the app's history, in words.</summary>
    private static string EventName(string type)
    {
        // Exact lower-cased names are tried first, then substrings, so types such as
        // downloadFolderImported share the Importiert wording. An unknown type is shown unchanged,
        // in its own casing.
        var name = type.ToLowerInvariant();
        return name switch
        {
            "grabbed" => "An den Download übergeben",
            "downloadfailed" => "Download fehlgeschlagen",
            "downloadignored" => "Ignoriert",
            "albumimportincomplete" => "Import unvollständig",
            _ when name.Contains("imported", StringComparison.Ordinal) => "Importiert",
            _ when name.Contains("deleted", StringComparison.Ordinal) => "Datei gelöscht",
            _ when name.Contains("renamed", StringComparison.Ordinal) => "Umbenannt",
            _ => type,
        };
    }

    /// <summary>Arr error, missing episodes, queue, title and history, as sentences.</summary>
    private static List<string> FactsOf(BoardCase c, string app)
    {
        // Order of the facts: the app's error, episodes missing in Jellyfin, one line per queue
        // row followed by its messages indented by two spaces, the title's monitoring line, then
        // history.
        var f = new List<string>();
        if (!string.IsNullOrEmpty(c.ArrError)) f.Add(app + " meldet: " + c.ArrError);
        if (c.Missing is { Count: > 0 }) f.AddRange(c.Missing.Select(m => "Fehlt in Jellyfin: " + m));
        foreach (var r in c.Rows)
        {
            // Only the non-empty status fields are joined, so a row with status downloading and
            // nothing tracked reads (downloading), and a row with none gets no parentheses.
            var state = string.Join(" / ", new[] { r.Status, r.TrackedStatus, r.TrackedState }.Where(s => !string.IsNullOrEmpty(s)));
            // The episode prefix appears only when both numbers are known, e.g. season 1 episode 5
            // gives S01E05 · before the release name.
            var number = r.Season is { } s && r.Episode is { } e ? "S" + s.ToString("00", CultureInfo.InvariantCulture) + "E" + e.ToString("00", CultureInfo.InvariantCulture) + " · " : string.Empty;
            f.Add(number + r.Release + (state.Length > 0 ? " (" + state + ")" : string.Empty));
            f.AddRange(r.Messages.Select(m => "  " + m));
        }
        if (c.Title is { } t)
        {
            // What a rejected or moving release is tried against; without it every decision was
            // explained by things the user already knew.
            var meta = new List<string> { t.Monitored ? app + " überwacht den Titel" : app + " überwacht den Titel nicht" };
            if (!string.IsNullOrEmpty(t.MinimumAvailability)) meta.Add("sucht ab Stand „" + t.MinimumAvailability + "“");
            if (t.ReleaseDate is { } d) meta.Add("Erscheinungsdatum " + Day(d));
            f.Add(string.Join(" · ", meta));
        }
        // The most recent first, and only the last six: this is the confession, not the
        // whole history.
        foreach (var e in c.Events.Take(6))
        {
            // The message is preferred and the reason is used only when the message is empty; each
            // empty part is left out together with its separator.
            var text = e.Message.Length > 0 ? e.Message : e.Reason;
            f.Add(Day(e.At) + " · " + EventName(e.Type) + (e.Source.Length > 0 ? " · " + e.Source : string.Empty) + (text.Length > 0 ? " · " + text : string.Empty));
        }
        return f;
    }

    /// <summary>
    /// Returns exactly one item from checks in a fixed order, the first hit winning: the Seerr
    /// wish, whether the app is set up and reachable, the queue, Lidarr, the title, and otherwise
    /// an unknown title.
    /// </summary>
    private static BoardItem DecideCore(BoardCase c, DateTime now)
    {
        var app = AppOf(c.Kind);
        // Binds this case, so every item below is built by Make from the same case.
        BoardItem Up(int stage, string level, string headline, string detail, params string[] actions)
            => Make(c, stage, level, headline, detail, actions);

        // A wish before it ever has anything to fail at: Seerr says why it waits, and the chain
        // behind it has not started yet.
        if (c.Wish is { } wish)
        {
            // NoServer is checked before the state, so such a wish is reported this way whatever
            // state Seerr gives it.
            if (wish.NoServer)
                return Up(Seerr, "bad", "Kommt nie bei " + app + " an",
                    "Seerr hat keinen 4K-Server für diese Anfrage. In der Wunschliste löschen und neu senden.");
            // Any other state falls through to the app checks.
            switch (wish.State)
            {
                case "pending": return Up(Seerr, "wait", "Wartet auf Freigabe in Seerr", "Geht erst nach der Freigabe an " + app + ".");
                case "failed": return Up(Seerr, "bad", "Seerr konnte die Anfrage nicht abgeben", "Das Seerr-Protokoll nennt den Grund.");
                case "removed": return Up(Seerr, "bad", "In Seerr gelöscht", "Die Anfrage gibt es in Seerr nicht mehr. In der Wunschliste neu senden.");
            }
        }

        // Reaching the app at all comes before naming the title, because there is no title when
        // the app cannot be reached.
        if (!c.ArrReady) return Up(Arr, "wait", app + " ist nicht eingerichtet", "Trage Adresse und Schlüssel unter „API-Keys“ ein, dann steht hier, woran es hängt.");
        // ArrError holds a failure from asking the instances; when set, it wins over every queue
        // or title finding.
        if (c.ArrError is not null) return Up(Arr, "bad", app + " nicht erreichbar", c.ArrError);

        // A queue entry outranks what the title says about files or history. Lidarr goes to
        // FromMusic even without a title, because that is where adding is offered; other titles go
        // by series for Sonarr and by movie for the rest.
        if (c.Rows.Count > 0) return FromQueue(c, app, Up);
        if (c.Kind == "lidarr") return FromMusic(c, app, Up);
        if (c.Title is not null) return c.Kind == "sonarr" ? FromSeries(c, app, Up) : FromMovie(c, app, Up);
        return Unknown(c, app, Up);
    }

    /// <summary>One item with everything the board shows about the case.</summary>
    private static BoardItem Make(BoardCase c, int stage, string level, string headline, string detail, string[] actions)
    {
        // Key precedence: a found title gives kind:titleId, a wishless queue group gives kind:q
        // plus its first row id, and an unfound wish gives wish:kind plus its request id or else
        // its title. The middle branch reads Rows[0], so a case with neither title nor wish must
        // carry rows, as the queue-only cases in GatherAsync do.
        var key = c.Title is not null
            ? c.Kind + ":" + c.Title.Id
            : c.Wish is null
                ? c.Kind + ":q" + c.Rows[0].Id
                : "wish:" + c.Kind + ":" + (c.Wish.RequestId?.ToString(CultureInfo.InvariantCulture) ?? c.Wish.Title);
        // Falls back from the wish to the app's title, then to the first row's name, then its
        // release name, then empty.
        var title = c.Wish?.Title ?? c.Title?.Title
            ?? (c.Rows.Count > 0 && c.Rows[0].Name.Length > 0 ? c.Rows[0].Name : c.Rows.Count > 0 ? c.Rows[0].Release : string.Empty);
        var year = c.Wish?.Year ?? c.Title?.Year ?? (c.Rows.Count > 0 ? c.Rows[0].Year : (int?)null);
        // Without a wish the type follows the kind.
        var type = c.Wish?.Type ?? (c.Kind == "sonarr" ? "Series" : c.Kind == "lidarr" ? "Album" : "Movie");
        var titleId = c.Title?.Id ?? c.Rows.FirstOrDefault(r => r.TitleId is not null)?.TitleId;
        var queueId = c.Rows.Count > 0 ? c.Rows[0].Id : (int?)null;
        var downloadId = c.Rows.FirstOrDefault(r => r.DownloadId.Length > 0)?.DownloadId;
        // The latest ETA of any row; rows without one are skipped, and only when no row has one
        // does the wish's own ETA, possibly null, take its place.
        var eta = c.Rows.Select(r => r.Eta).Where(e => e.HasValue).DefaultIfEmpty(c.Wish?.Eta).Max();

        return new BoardItem(
            key,
            title,
            year,
            type,
            c.Kind,
            c.InstanceId,
            c.InstanceName,
            titleId,
            queueId,
            downloadId,
            c.Wish?.Mbid,
            c.Wish?.RequestId,
            c.Wish?.User,
            c.Wish?.Seasons ?? Array.Empty<int>(),
            c.Wish?.Is4k ?? false,
            stage,
            level,
            headline,
            detail,
            Percent(c),
            eta,
            c.Rows.Count > 0 ? c.Rows[0].Release : null,
            c.Profile,
            actions);
    }

    /// <summary>How far the transfer that realises a wish has got, as one number.</summary>
    private static double? Percent(BoardCase c)
    {
        // One release per download, not one per file, or an album of forty tracks counted forty
        // times.
        var one = c.Rows
            .GroupBy(r => r.DownloadId.Length > 0 ? r.DownloadId : r.Id.ToString(CultureInfo.InvariantCulture))
            .Select(g => g.First()).ToList();
        // With no rows, or sizes summing to zero, the wish's own percent is used. E.g. downloads
        // of 1000 and 3000 with 250 and 3000 left are 750 of 4000 done; the clamp keeps the result
        // between 0 and 100.
        var size = one.Sum(r => r.Size);
        return size > 0
            ? Math.Clamp((size - one.Sum(r => r.SizeLeft)) / size * 100, 0, 100)
            : c.Wish?.Percent;
    }

    private static BoardItem FromQueue(BoardCase c, string app, Maker Up)
    {
        // Only the first bad row is reported, even when several are bad.
        var bad = c.Rows.FirstOrDefault(IsBad);
        if (bad is not null)
        {
            var msg = bad.Messages.Count > 0 ? string.Join(" ", bad.Messages.Take(3)) : "Keine Meldung von " + app + ".";

            // With the download client unreachable a retry would fail as well, so nothing is offered.
            if (Is(bad.Status, "downloadClientUnavailable"))
                return Up(Download, "bad", "SABnzbd nicht erreichbar", app + " erreicht seinen Download-Client nicht. " + msg);

            // importPending is tested here although IsBad does not list it, so a row marked bad by
            // its status while its import is pending still reads as a stuck import. The import
            // action is offered only when there is a download id.
            return Is(bad.TrackedState, "importBlocked", "importFailed", "importPending") || Is(bad.Status, "completed")
                ? Up(Library, "bad", "Import hängt", msg, bad.DownloadId.Length > 0 ? new[] { "import", "retry" } : new[] { "retry" })
                : Up(Download, "bad", "Download fehlerhaft", msg, "retry");
        }

        var r = c.Rows[0];
        // Checks run from most advanced to least: importing or all completed, all held by a delay
        // profile, SABnzbd paused as a whole, then any paused row or SABnzbd entry, then
        // downloading, otherwise queued.
        if (c.Rows.Any(x => Is(x.TrackedState, "importing", "importPending")) || c.Rows.All(x => Is(x.Status, "completed")))
            return Up(Library, "ok", "Wird importiert", app + " übernimmt die Datei in die Bibliothek.");
        if (c.Rows.All(x => Is(x.Status, "delay")))
            return Up(Arr, "wait", "Zurückgehalten", "Ein Verzögerungsprofil in " + app + " hält das Release noch zurück.");
        // A global pause wins over each row's own state and counts as bad, not as waiting.
        if (c.SabPaused)
            return Up(Download, "bad", "SABnzbd ist pausiert", "Der Download läuft erst weiter, wenn SABnzbd fortgesetzt wird.");

        // The SABnzbd entry of the first row whose download id SABnzbd knows; its status counts
        // alongside the app's own, while the detail names only the first row's release.
        var sab = c.Rows.Select(x => c.Sab.GetValueOrDefault(x.DownloadId)).FirstOrDefault(s => s is not null);
        if (c.Rows.Any(x => Is(x.Status, "paused")) || sab is not null && Is(sab.Status, "Paused"))
            return Up(Download, "wait", "Download angehalten", r.Release);
        if (c.Rows.Any(x => Is(x.Status, "downloading")) || sab is not null && Is(sab.Status, "Downloading"))
            return Up(Download, "ok", "Wird geladen", r.Release);
        return Up(Download, "wait", "In der Warteschlange", r.Release);
    }

    /// <summary>A wish Lidarr holds only as an artist, its releases tracked under it.</summary>
    private static BoardItem FromMusic(BoardCase c, string app, Maker Up)
    {
        // Without a title the only action offered is add.
        if (c.Title is null)
            return Up(Arr, "wait", "Noch nicht in Lidarr", "Der Wunsch liegt nur in der Wunschliste. Mit einem Klick kommt er zu Lidarr, und die Suche beginnt.", "add");

        var t = c.Title;
        // Files and episodes summed over every season record are the counts shown as Titel, e.g. 8
        // files of 12 give Es fehlen 4 von 12 Titeln.
        var have = t.Seasons.Sum(s => s.Files);
        var total = t.Seasons.Sum(s => s.Episodes);
        // HasFile alone decides completeness here, with no count compared against Jellyfin, unlike
        // FromSeries.
        if (t.HasFile)
            return c.InJellyfin
                ? Up(Finished, "done", "In Jellyfin vorhanden", have + " Titel.")
                : Up(Library, "bad", "Dateien da, aber nicht in Jellyfin", app + " hat alle " + have + " Titel. Jellyfin hat sie noch nicht eingetragen.", "library");
        if (!t.Monitored)
            return Up(Arr, "bad", app + " überwacht das nicht", "Darum sucht " + app + " nicht von selbst. Du kannst einmalig suchen lassen.", "search");
        return Up(Arr, "wait", "Noch kein passendes Release",
            (total > 0 ? "Es fehlen " + (total - have) + " von " + total + " Titeln. " : string.Empty) + NoRelease(c, app), "search");
    }

    private static BoardItem Unknown(BoardCase c, string app, Maker Up)
        => Up(Arr, "bad", app + " kennt diesen Titel nicht",
            "Seerr meldet die Anfrage als laufend, aber in " + app + " gibt es den Titel nicht. Er wurde dort gelöscht oder kam nie an. In der Wunschliste löschen und neu senden.");

    /// <summary>What a title's history has to confess.</summary>
    private static BoardItem? FromHistory(BoardCase c, string app, Maker Up)
    {
        // Takes the first event of these types in the given order. The import types produce
        // nothing, yet they are listed: when an import comes first, the result is null and an
        // older failure or deletion is not reported.
        var e = c.Events.FirstOrDefault(e =>
            Is(e.Type, "grabbed", "downloadFailed", "movieFileDeleted", "episodeFileDeleted", "downloadFolderImported", "seriesFolderImported"));
        if (e is null) return null;
        if (Is(e.Type, "downloadFailed")) return Up(Download, "bad", "Letzter Download fehlgeschlagen", Day(e.At) + ": " + (e.Message.Length > 0 ? e.Message : e.Source), "search");
        if (Is(e.Type, "movieFileDeleted", "episodeFileDeleted"))
        {
            // Only these two reasons get a sentence; any other leaves it empty, and Trim then
            // removes the trailing space.
            var reason = e.Reason switch { "MissingFromDisk" => "Die Datei fehlte auf der Platte.", "Manual" => "Sie wurde von Hand gelöscht.", _ => string.Empty };
            return Up(Arr, "bad", "Datei wurde gelöscht", (Day(e.At) + ": " + app + " hat sie aus der Bibliothek genommen. " + reason).Trim(), "search");
        }
        // A grab counts as vanished because this path is reached only when the case has no queue
        // rows.
        if (Is(e.Type, "grabbed"))
            return Up(Download, "bad", "Download verschwunden", "Am " + Day(e.At) + " an SABnzbd übergeben, jetzt weder dort noch in der Warteschlange von " + app + ". Vermutlich wurde er gelöscht.", "search");
        return null;
    }

    private static BoardItem FromMovie(BoardCase c, string app, Maker Up)
    {
        var t = c.Title!;
        // File present, monitoring, availability, then history, in this order; the first match
        // returns.
        if (t.HasFile)
            return c.InJellyfin
                ? Up(Finished, "done", "In Jellyfin vorhanden", "Seerr trägt das beim nächsten Abgleich nach.", "seerr")
                : Up(Library, "bad", "Datei da, aber nicht in Jellyfin", app + " hat die Datei. Jellyfin hat sie noch nicht eingetragen.", "library");
        if (!t.Monitored)
            return Up(Arr, "bad", app + " überwacht den Titel nicht", "Darum sucht " + app + " nicht von selbst. Du kannst einmalig suchen lassen.", "search");
        // The release date is compared with the current UTC time, not with the now given to
        // Decide; without a date, only the availability sentence is shown.
        if (!t.IsAvailable)
        {
            // Radarr only searches once the title has reached its minimum availability.
            var when = t.ReleaseDate is { } d
                ? (d > DateTime.UtcNow ? " Erscheint voraussichtlich am " + Day(d) + "." : " Veröffentlicht am " + Day(d) + ".")
                : string.Empty;
            return Up(Arr, "wait", "Noch nicht verfügbar",
                app + " sucht erst ab dem eingestellten Verfügbarkeitsstand" + (string.IsNullOrEmpty(t.MinimumAvailability) ? "." : " (" + t.MinimumAvailability + ").") + when);
        }
        return FromHistory(c, app, Up) ?? Up(Arr, "wait", "Noch kein passendes Release", NoRelease(c, app), "search");
    }

    private static string NoRelease(BoardCase c, string app)
        => app + " hat bisher nichts Passendes gefunden" + (string.IsNullOrEmpty(c.Profile) ? "." : " für das Profil „" + c.Profile + "“.") + " Es prüft neue Releases regelmäßig von selbst.";

    private static BoardItem FromSeries(BoardCase c, string app, Maker Up)
    {
        var t = c.Title!;
        // Seasons named in the wish count exactly as named, season 0 included and monitored or
        // not; without them, every monitored season above 0 counts.
        var wanted = c.Wish is { Seasons.Count: > 0 } w
            ? t.Seasons.Where(s => w.Seasons.Contains(s.Number)).ToList()
            : t.Seasons.Where(s => s.Number > 0 && s.Monitored).ToList();
        var have = wanted.Sum(s => s.Files);
        var total = wanted.Sum(s => s.Episodes);
        // Complete means every counted episode has a file; a total of 0 is never complete. E.g. 10
        // of 10 with Jellyfin at 8 gives Jellyfin hat 8 von 10 Folgen; at 10 or more it is done; a
        // null or zero count reads as not in Jellyfin.
        if (total > 0 && have >= total)
        {
            // Jellyfin's own count decides; without one the files are not in it yet.
            return c.JellyfinEpisodes is not 0 and int n
                ? n < have
                    ? Up(Library, "wait", "Jellyfin hat " + n + " von " + have + " Folgen", MissingText(c, app), "library")
                    : Up(Finished, "done", "In Jellyfin vorhanden", "Seerr trägt das beim nächsten Abgleich nach.", "seerr")
                : Up(Library, "bad", "Dateien da, aber nicht in Jellyfin", app + " hat alle " + have + " Folgen. Jellyfin hat sie noch nicht eingetragen.", "library");
        }
        // Either the whole series or every wanted season being unmonitored stops the search; an
        // empty wanted list alone does not.
        if (!t.Monitored || wanted.Count > 0 && wanted.All(s => !s.Monitored))
            return Up(Arr, "bad", app + " überwacht das nicht", "Darum sucht " + app + " nicht von selbst. Du kannst einmalig suchen lassen.", "search");
        // Reached with fewer files than episodes, or with no episodes at all; zero means there is
        // nothing to search for yet.
        if (total == 0)
            return Up(Arr, "wait", "Noch keine Folge ausgestrahlt", app + " sucht, sobald es Folgen gibt.");

        // The gap is named first; the history may explain it.
        var headline = "Noch kein passendes Release";
        // E.g. 7 files of 10 episodes gives Es fehlen 3 von 10 Folgen.
        var detail = "Es fehlen " + (total - have) + " von " + total + " Folgen.";
        // A history finding keeps its own headline, level and actions, with the gap put in front
        // of its detail.
        if (FromHistory(c, app, Up) is { } earlier) return earlier with { Detail = detail + " " + earlier.Detail };
        return Up(Arr, "wait", headline, detail + " " + NoRelease(c, app), "search");
    }

    /// <summary>What Jellyfin is missing, and whether it holds files it has not taken in at all.</summary>
    private static string MissingText(BoardCase c, string app)
    {
        var m = c.Missing;
        // Without a list of missing episodes, only the general advice is given.
        if (m is not { Count: > 0 })
            return app + " hat mehr Folgen als Jellyfin. Bibliothek aktualisieren liest sie neu ein. Bleibt die Zahl danach gleich, sieht Jellyfin diese Dateien nicht: Ordner, Rechte oder beschädigte Dateien prüfen.";

        // Entries from GatherAsync start with their episode code, as in S01E02 – title, so the
        // first word is that code; at most 12 are named. E.g. 14 missing gives 12 codes and …,
        // while the count stays 14.
        var names = m.Select(x => x.Split(' ')[0]).Take(12);
        return "In Jellyfin fehlen " + m.Count + (m.Count == 1 ? " Folge: " : " Folgen: ")
            + string.Join(", ", names) + (m.Count > 12 ? " …" : string.Empty)
            + ". Bibliothek aktualisieren liest sie neu ein. Bleibt die Zahl danach gleich, sieht Jellyfin diese Dateien nicht: Ordner, Rechte oder beschädigte Dateien prüfen.";
    }

    /// <summary>
    /// Series goes to Sonarr, Album or Artist to Lidarr, any other type to Radarr.
    /// </summary>
    private static string KindOf(BoardWish w)
        => w.Type == "Series" ? "sonarr" : w.Type is "Album" or "Artist" ? "lidarr" : "radarr";

    /// <summary>Severity up front, then the title: what stops is above what can wait.</summary>
    public static IEnumerable<BoardItem> Sorted(IEnumerable<BoardItem> items)
        => items.OrderBy(i => i.Level switch { "bad" => 0, "ok" => 1, "wait" => 2, _ => 3 })
            .ThenBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// All items of every installation of the apps.
    /// </summary>
    public static async Task<(List<BoardItem> Items, HashSet<string> QueueIds, Dictionary<string, string> Errors)> GatherAsync(
        ArrSettings settings,
        IReadOnlyList<BoardWish> wishes,
        IReadOnlyDictionary<string, SabItem> sab,
        bool sabPaused,
        Func<BoardWish, ArrTitle, (bool Seen, int? Episodes)> jellyfin,
        CancellationToken token,
        Func<BoardWish, ArrTitle, IReadOnlyCollection<(int Season, int Number)>>? numbers = null)
    {
        var items = new List<BoardItem>();
        // Download ids seen in any reachable queue of all three kinds, compared ignoring case,
        // returned with the items.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The failure per instance, or none when its queue could be asked.
        var errors = new Dictionary<string, string>();
        // One timestamp for every item decided in this run.
        var now = DateTime.UtcNow;

        // Kinds are handled one after another; within a kind, the queues are asked before any wish
        // is looked up.
        foreach (var kind in new[] { "radarr", "sonarr", "lidarr" })
        {
            var own = wishes.Where(w => KindOf(w) == kind).ToList();
            var servers = settings.Of(kind).Where(s => s.Ready).ToList();
            // Only ready instances are asked. When a kind has none, its wishes are still decided
            // with ArrReady false, so each shows as not set up unless its Seerr state already
            // explains it.
            if (servers.Count == 0)
            {
                // Without a configured instance there is still something to say: that it is missing.
                items.AddRange(own.Select(w => Decide(new BoardCase(w, kind, false, null, null, Array.Empty<ArrQueueRow>(), Array.Empty<ArrEvent>(), sab, sabPaused, false, null, null, null, null, null), now)));
                continue;
            }

            // The installation's own name, only where there is more than one to tell apart.
            string? Distinctive(ArrServer s)
                => servers.Count <= 1 ? null : s.Name.Length > 0 ? s.Name : s.Url;

            // Each reachable installation with its queue and profiles.
            var live = new List<(ArrServer Server, ArrApi Api, List<ArrQueueRow> Queue, Dictionary<int, string> Profiles)>();
            // The message of the first instance whose queue failed; it reaches every wish of this
            // kind whose title no live instance finds.
            string? firstError = null;
            foreach (var server in servers)
            {
                var api = new ArrApi(kind, server);
                try
                {
                    var queue = await api.QueueAsync(token).ConfigureAwait(false);
                    // A null value marks an instance whose queue answered, and a failed one maps
                    // to its message, so every ready instance gets an entry.
                    errors[server.Id] = null!;
                    claimed.UnionWith(queue.Where(r => r.DownloadId.Length > 0).Select(r => r.DownloadId));
                    // Profiles name the quality, which is what distinguishes two entries of one
                    // show that seem identical; without them the list says the same title twice.
                    var profiles = new Dictionary<int, string>();
                    // Profiles are fetched only when this kind has wishes; a failure leaves them
                    // empty instead of dropping the instance.
                    try { if (own.Count > 0) profiles = await api.ProfilesAsync(token).ConfigureAwait(false); }
                    catch (ArrException) { }
                    live.Add((server, api, queue, profiles));
                }
                catch (ArrException e)
                {
                    errors[server.Id] = e.Message;
                    firstError ??= e.Message;
                }
            }

            // At most four wishes are looked up at once; WhenAll returns the cases in the order of
            // the wishes.
            using var slots = new SemaphoreSlim(4);
            var cases = await Task.WhenAll(own.Select(async w =>
            {
                await slots.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // No silent miss: when no instance could be asked, the failure reaches the user
                    // as its own entry.
                    var failure = firstError;
                    // Instances are tried in configured order, and the first that finds the title
                    // wins; one that throws is skipped for the next.
                    foreach (var one in live)
                    {
                        try
                        {
                            // Music wishes go by MBID, with the Artist type asking for an artist;
                            // all others go by TMDB or TVDB id, title and year.
                            var found = w.Mbid is not null
                                ? await one.Api.FindMusicAsync(w.Mbid, w.Type == "Artist", token).ConfigureAwait(false)
                                : await one.Api.FindAsync(w.Tmdb, w.Tvdb, w.Title, w.Year, token).ConfigureAwait(false);
                            if (found is null) continue;

                            // An artist's queue rows are matched through their parent id, anything
                            // else through the title id.
                            var rows = one.Queue.Where(r => w.Type == "Artist"
                                ? r.ParentId == found.Id
                                : r.TitleId == found.Id).ToList();
                            var events = new List<ArrEvent>();
                            // The history is asked only when nothing is in the queue; Lidarr is not
                            // asked for one.
                            if (rows.Count == 0 && kind != "lidarr")
                            {
                                try { events = await one.Api.EventsAsync(found.Id, token).ConfigureAwait(false); }
                                catch (ArrException) { }
                            }
                            // Whether Jellyfin has the title and how many episodes it holds, as
                            // the caller answers.
                            var (seen, episodes) = jellyfin(w, found);
                            // Only for a series whose library holds fewer episodes than the app has
                            // files: an answer narrows down what is missing, and a failed question
                            // changes nothing else.
                            IReadOnlyList<string>? missing = null;
                            // Unlike in FromSeries, seasons are not filtered by monitoring here:
                            // the requested seasons, else every season above 0.
                            var wanted = w.Seasons.Count > 0 ? found.Seasons.Where(s => w.Seasons.Contains(s.Number)) : found.Seasons.Where(s => s.Number > 0);
                            // E.g. Jellyfin holds 8 and the app has 10 files in those seasons, so
                            // the episode list is fetched; with 0, a null count, or 10 held, it is
                            // not.
                            if (kind == "sonarr" && numbers is not null && episodes is { } held && held > 0 && held < wanted.Sum(s => s.Files))
                            {
                                try
                                {
                                    var known = numbers(w, found);
                                    // Episodes with a file in the wanted seasons that the caller's
                                    // known numbers lack, sorted by season and number, written as
                                    // S01E02 – title for MissingText.
                                    missing = (await one.Api.EpisodesAsync(found.Id, token).ConfigureAwait(false))
                                        .Where(e => e.HasFile && (w.Seasons.Count > 0 ? w.Seasons.Contains(e.Season) : e.Season > 0) && !known.Contains((e.Season, e.Number)))
                                        .OrderBy(e => e.Season).ThenBy(e => e.Number)
                                        .Select(e => "S" + e.Season.ToString("00", CultureInfo.InvariantCulture) + "E" + e.Number.ToString("00", CultureInfo.InvariantCulture) + " – " + e.Title)
                                        .ToList();
                                }
                                catch (ArrException) { }
                            }
                            return new BoardCase(w, kind, true, null, found, rows, events, sab, sabPaused, seen, episodes, one.Profiles.GetValueOrDefault(found.ProfileId), one.Server.Id, Distinctive(one.Server), missing);
                        }
                        catch (ArrException e)
                        {
                            // Only the first message is kept.
                            failure ??= e.Message;
                        }
                    }
                    // No instance found the wish. With a failure this becomes an unreachable item;
                    // without one, Lidarr offers to add it and the others report an unknown title.
                    // The case is pinned to the first live instance, or else to the first
                    // configured one.
                    return new BoardCase(w, kind, true, failure, null, Array.Empty<ArrQueueRow>(), Array.Empty<ArrEvent>(), sab, sabPaused, false, null, null, live.Count > 0 ? live[0].Server.Id : servers[0].Id, live.Count > 0 ? Distinctive(live[0].Server) : null, null);
                }
                finally
                {
                    slots.Release();
                }
            })).ConfigureAwait(false);

            items.AddRange(cases.Select(x => Decide(x, now)));

            // What is left in a queue without a wish must be shown too, or its releases become
            // invisible. One item per title, not one per file.
            foreach (var one in live)
            {
                // Row ids already shown under a found title on this instance.
                var known = cases.Where(c => c.Title is not null && c.InstanceId == one.Server.Id)
                    .SelectMany(c => c.Rows)
                    .Select(r => r.Id)
                    .ToHashSet();
                // Leftover rows are grouped by title id, or stand alone as q plus their row id
                // when they have none. Each group becomes one wishless item decided by the queue
                // path.
                var queue = one.Queue.Where(r => !known.Contains(r.Id))
                    .GroupBy(r => r.TitleId?.ToString(CultureInfo.InvariantCulture) ?? "q" + r.Id)
                    .Select(g => Decide(new BoardCase(null, kind, true, null, null, g.ToList(), Array.Empty<ArrEvent>(), sab, sabPaused, false, null, null, one.Server.Id, Distinctive(one.Server), null), now));
                items.AddRange(queue);
            }
        }

        // Sorted by level, then title; the claimed ids and per-instance errors are returned
        // alongside.
        return (Sorted(items).ToList(), claimed, errors);
    }
}
