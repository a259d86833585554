/*
 * Links wish list items to a Seerr server. It decides the 4K, server and profile target for a
 * wish, sends requests, reads request states back, imports foreign requests, mirrors watchlists,
 * and runs actions or deletions on requests. Each state that arrives goes through ApplyState,
 * which derives the wish's own Status from it. Writes go through WishlistStore.Update, and every
 * lambda looks items up again by Id, because the list may have changed since the earlier Read. The
 * background entry points start Task.Run and swallow SeerrException. The static _lastSync stamp
 * limits KickSync to one run every two minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

// Verbindet die Wunschliste mit Seerr: Anfragen schicken, den Stand abgleichen, Anfragen übernehmen und Merklisten abgleichen.
public static partial class SeerrWorker
{
    /// <summary>
    /// Ticks of the last KickSync start, accessed only through Interlocked. It starts at zero, so
    /// the first call always passes the two-minute check.
    /// </summary>
    private static long _lastSync;

    /// <summary>
    /// Only these two type strings count as video; every other type, music included, is kept away
    /// from Seerr.
    /// </summary>
    public static bool IsVideo(WishItem w) => w.Type is "Movie" or "Series";

    /// <summary>
    /// Returns true when the quality key or its configured label contains "4k" or "2160", ignoring
    /// case. A key "2160p" matches on its own. A key "uhd" matches only if its label is something
    /// like "4K HDR". An empty or null quality is never 4K.
    /// </summary>
    public static bool Is4k(WishItem w, WishlistData data)
    {
        if (string.IsNullOrEmpty(w.Quality))
        {
            return false;
        }
        // Der Schlüssel oder der Name der Qualität verrät 4K.
        var label = WishlistStore.OptionsOf(data)
            .Qualities.FirstOrDefault(q => q.Key == w.Quality)?.Label;
        // The label is tested only when the key itself has no match, and a key with no entry in
        // the options gives a null label, which counts as no match.
        return FourK().IsMatch(w.Quality) || (label != null && FourK().IsMatch(label));
    }

    /// <summary>
    /// Picks the Seerr target for a wish. Every type other than "Series" is looked up as radarr. A
    /// null Quality matches a rule whose Quality is empty.
    /// </summary>
    public static SeerrTarget Target(SeerrSettings settings, WishItem w, WishlistData data)
    {
        var kind = w.Type == "Series" ? "sonarr" : "radarr";
        // The first rule with the same kind and quality wins, so the order of Profiles decides
        // between duplicates.
        var rule = settings.Profiles.FirstOrDefault(r =>
            r.Kind == kind && r.Quality == (w.Quality ?? string.Empty));
        // Eine 4K-Regel gilt nur, wenn 4K eingeschaltet ist.
        if (rule == null || (rule.Is4k && !settings.Use4k))
        {
            // Without a usable rule there is no server or profile, and 4K comes only from the
            // quality text while Use4k is on. For example, a matching 4K rule with Use4k off
            // yields Is4k false, null, null.
            return new SeerrTarget(settings.Use4k && Is4k(w, data), null, null);
        }
        // A matching rule's Is4k is taken as is, so a non-4K rule sends a 4K-looking quality
        // without 4K.
        return new SeerrTarget(rule.Is4k, rule.ServerId, rule.ProfileId);
    }

    /// <summary>
    /// Returns the first reason why the wish can't go to Seerr, or null when it may be sent. The
    /// checks run in a fixed order: a music wish gets the music message even if it is also gated or
    /// already in the library.
    /// </summary>
    public static string? Blocker(WishItem w, bool is4k, string? inLibrary)
    {
        if (!IsVideo(w))
        {
            return "Seerr kennt keine Musik. Dieser Wunsch bleibt hier in der Liste.";
        }
        if (w.Upgrade && !is4k)
        {
            return "Seerr kann bei einem vorhandenen Titel nur zusätzlich 4K anfragen. "
                + "Andere Sprachen oder Formate bleiben hier in der Liste.";
        }
        if (WishRelease.Gated(w))
        {
            return "Dieser Titel ist noch nicht verfügbar. Der Wunsch kann erst freigegeben werden, "
                + "wenn Radarr oder Sonarr die Verfügbarkeit bestätigt.";
        }
        // A title in the library blocks only plain wishes; an Upgrade or AddSeasons wish on the
        // same title passes this check.
        if (inLibrary != null && !w.Upgrade && !w.AddSeasons)
        {
            return $"„{w.Title}“ ist schon in der Bibliothek.";
        }
        return null;
    }

    /// <summary>
    /// For a series, narrows wish.Seasons to aired seasons before sending and changes the passed
    /// wish in place. It returns a message when nothing is left to send.
    /// </summary>
    private static async Task<string?> UnairedAsync(
        SeerrApi api, WishItem wish, CancellationToken token)
    {
        SeerrTitle? title = null;
        if (wish.Type == "Series" && wish.Tmdb != null)
        {
            title = await api.TitleAsync("Series", wish.Tmdb, false, null, token, null)
                .ConfigureAwait(false);
        }
        // A movie, a series without Tmdb, a failed lookup or a fully aired series leaves the
        // seasons untouched.
        if (title == null || title.Seasons.All(s => s.Aired))
        {
            return null;
        }
        var aired = title.Seasons.Where(s => s.Aired).ToList();
        // An explicit season list keeps only the aired numbers, so [2,3] with only 1 and 2 aired
        // becomes [2]. An empty list takes every aired season whose State is null; with seasons 1
        // and 2 aired and only season 1 holding a state, that gives [2].
        var wanted = wish.Seasons.Count > 0
            ? wish.Seasons.Where(n => aired.Any(s => s.Number == n)).ToList()
            : aired.Where(s => s.State == null).Select(s => s.Number).ToList();
        if (wanted.Count == 0)
        {
            // The message tells apart a series with no aired season at all from one whose wanted
            // seasons are unaired or already present.
            return aired.Count == 0
                ? "Von dieser Serie ist noch keine Staffel erschienen."
                : "Die gewünschten Staffeln sind noch nicht erschienen oder schon da.";
        }
        // Nur erschienene Staffeln gehen an Seerr.
        wish.Seasons = wanted;
        return null;
    }

    /// <summary>
    /// Sends one wish. The fixed order is: route, release gate, unaired seasons, then the actual
    /// request. After that the outcome is written to the stored copy of the wish. Only
    /// SeerrException is caught here. approved=false with a user makes the fifth argument of
    /// api.SendAsync true.
    /// </summary>
    public static async Task<SeerrOutcome> SendAsync(IApplicationPaths paths, SeerrSettings settings,
        WishItem wish, SeerrTarget target, SeerrUser? asUser, string who, CancellationToken token,
        bool approved = true)
    {
        SeerrOutcome result;
        try
        {
            var api = new SeerrApi(settings);
            // Ausweichen und das Prüfen passieren vor jedem Senden.
            var options = WishlistStore.OptionsOf(WishlistStore.Read(paths));
            // Builds key plus label, for example key "uhd" with label "4K" gives "uhd 4K". A key
            // without a label keeps a trailing space.
            var quality = wish.Quality + " "
                + options.Qualities.FirstOrDefault(q => q.Key == wish.Quality)?.Label;
            var route = await api.RouteAsync(wish, target, quality, token).ConfigureAwait(false);
            // The route may replace the caller's target. From here on the routed target is what
            // gets logged and stored as Seerr4k.
            target = route.Target;
            if (route.Error != null)
            {
                result = new SeerrOutcome(false, false, route.Error);
            }
            else if (WishRelease.Gated(wish))
            {
                result = new SeerrOutcome(false, false,
                    "Dieser Titel ist noch nicht verfügbar. Der Wunsch kann erst freigegeben werden, "
                    + "wenn Radarr oder Sonarr die Verfügbarkeit bestätigt.");
            }
            else
            {
                // This can shorten wish.Seasons, which is later copied into the stored item.
                var gate = await UnairedAsync(api, wish, token).ConfigureAwait(false);
                if (gate != null)
                {
                    result = new SeerrOutcome(false, false, gate);
                }
                else
                {
                    result = await api.SendAsync(wish, target, asUser?.Id, token,
                        !approved && asUser != null,
                        asUser != null && SeerrPerm.HasAdvanced(asUser.Permissions)).ConfigureAwait(false);
                    // The route note is attached to the message only for a newly created request,
                    // not for a linked one.
                    if (result.Ok && result.Created && route.Note != null)
                    {
                        result = result with { Message = $"{result.Message} {route.Note}" };
                    }
                }
            }
            // LogSend runs for gate and routing failures too, since these also produce a non-Ok
            // result.
            LogSend(paths, wish, target, asUser, result, route.Note);
        }
        catch (SeerrException e)
        {
            result = new SeerrOutcome(false, false, e.Message);
            SeerrLog.Add(paths, "error", wish.Title, e.Message);
        }
        // This runs on success and on failure alike. A wish deleted in the meantime is skipped
        // silently.
        WishlistStore.Update(paths, data =>
        {
            var stored = data.Items.FirstOrDefault(x => x.Id == wish.Id);
            if (stored == null)
            {
                return 0;
            }
            if (!result.Ok)
            {
                // A failure only records the message; the state, request id and status of the
                // stored wish stay as they were.
                stored.SeerrError = result.Message;
                return 0;
            }
            // Die Staffeln, die tatsächlich an Seerr gingen.
            stored.Seasons = wish.Seasons;
            stored.SeerrError = null;
            // The first send time is kept on later sends.
            stored.SeerrSent ??= DateTime.UtcNow;
            // A result without a request id keeps the previously stored id.
            stored.SeerrRequestId = result.Info?.RequestId ?? stored.SeerrRequestId;
            stored.Seerr4k = target.Is4k;
            // Nur bei einer neu angelegten Anfrage steht der Benutzer fest.
            // Wurde sie nur verknüpft, gehört sie dem, der sie dort angelegt hat.
            if (result.Created)
            {
                stored.SeerrAs = asUser?.Name;
            }
            // With no state reported, the wish is treated as pending, which moves an open wish to
            // "progress".
            ApplyState(stored, result.Info?.State ?? "pending", who);
            return 0;
        });
        return result;
    }

    // Schreibt das Ergebnis einer Anfrage ins Ereignisbuch, samt Ziel, Benutzer und Stand in Seerr.
    private static void LogSend(IApplicationPaths paths, WishItem wish, SeerrTarget target,
        SeerrUser? asUser, SeerrOutcome result, string? note)
    {
        if (!result.Ok)
        {
            SeerrLog.Add(paths, "error", wish.Title, result.Message);
            return;
        }
        if (!result.Created)
        {
            SeerrLog.Add(paths, "info", wish.Title,
                $"Gab es in Seerr schon, nur verknüpft. Stand: {StateText(result.Info?.State)}.");
            return;
        }
        // Builds a line such as "Anfrage 12 angelegt · als 4K · Server 1, Profil 4 · Benutzer … ·
        // Stand: Freigegeben." with the route note appended after the period.
        var parts = new List<string> { $"Anfrage {result.Info?.RequestId} angelegt" };
        parts.Add(target.Is4k ? "als 4K" : "ohne 4K");
        if (target.ServerId is int sid)
        {
            parts.Add($"Server {sid}"
                + (target.ProfileId is int pid ? $", Profil {pid}" : ""));
        }
        else
        {
            parts.Add("Standard-Server");
        }
        // With no user, the request was sent under the API key's owner, and the log says so.
        parts.Add($"Benutzer {asUser?.Name ?? "Besitzer des Schlüssels"}");
        parts.Add($"Stand: {StateText(result.Info?.State)}");
        SeerrLog.Add(paths, "ok", wish.Title, string.Join(" · ", parts) + "." + (note == null ? string.Empty : " " + note));
    }

    /// <summary>
    /// Turns a Seerr state into German text for the log; null and any unlisted state become
    /// "Unbekannt".
    /// </summary>
    private static string StateText(string? state) => state switch
    {
        "pending" => "Wartet auf Freigabe",
        "approved" => "Freigegeben",
        "processing" => "In Arbeit",
        "partial" => "Teilweise da",
        "available" => "Verfügbar",
        "declined" => "Abgelehnt",
        "failed" => "Fehlgeschlagen",
        "removed" => "In Seerr gelöscht",
        _ => "Unbekannt"
    };

    // Den Weg einer Anfrage in das Ereignisbuch. Ein Sprung auf „verfügbar“ steht als gut da, Absagen und Löschungen als Fehler.
    private static void LogChange(IApplicationPaths paths, string title, string? from, string? to)
    {
        // For example, "processing" to "available" logs as ok, "pending" to "declined" as error,
        // and "pending" to "approved" as info.
        var level = to is "failed" or "declined" or "removed" ? "error" : to == "available" ? "ok" : "info";
        SeerrLog.Add(paths, level, title, $"{StateText(from)} → {StateText(to)}");
    }

    // Der aktuelle Stand der laufenden Anfragen. Jede offene Anfrage wird neu aus Seerr geholt.
    public static async Task<(string? Skipped, List<SeerrRunning> Runs)> ActivityAsync(
        IApplicationPaths paths, SeerrSettings settings, CancellationToken token)
    {
        // Nur Offenes, höchstens dreißig, und nie mehr als vier Anfragen zugleich.
        var todo = WishlistStore.Read(paths).Items.Where(i =>
                i.SeerrSent != null && IsVideo(i)
                && i.SeerrState is not ("available" or "removed" or "declined"))
            .OrderByDescending(i => i.SeerrSent).Take(30).ToList();
        try
        {
            var api = new SeerrApi(settings);
            // The 4K server check is made only if some 4K movie exists in the list, otherwise the
            // value stays null. The same holds for series on the next line.
            var radarr4k = todo.Any(i => i.Seerr4k && i.Type == "Movie")
                ? await api.Has4kServerAsync("radarr", token).ConfigureAwait(false)
                : null;
            var sonarr4k = todo.Any(i => i.Seerr4k && i.Type == "Series")
                ? await api.Has4kServerAsync("sonarr", token).ConfigureAwait(false)
                : null;
            // The semaphore is disposed only after Task.WhenAll has finished, so no worker still
            // holds it.
            using var slots = new SemaphoreSlim(4);
            var results = await Task.WhenAll(todo.Select(async w =>
            {
                await slots.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // LiveAsync also writes a changed state into the store as a side effect.
                    var title = await LiveAsync(paths, settings, w, token).ConfigureAwait(false);
                    // A wish counts as borrowed only when it is 4K and the check explicitly
                    // returned false; null from a skipped check never counts.
                    var borrowed = w.Seerr4k && (w.Type == "Series" ? sonarr4k : radarr4k) == false;
                    // When Seerr returns no title, the stored state and no progress are reported.
                    return new SeerrRunning(w, title?.Info.State ?? w.SeerrState, title?.Progress, borrowed);
                }
                finally
                {
                    slots.Release();
                }
            })).ConfigureAwait(false);
            // Entries whose live state turned available or declined are dropped from the result.
            return (null, results.Where(r => r.State is not ("available" or "declined")).ToList());
        }
        catch (SeerrException e)
        {
            // A SeerrException from any step, including a single item inside WhenAll, discards all
            // results and returns only the message.
            return (e.Message, new List<SeerrRunning>());
        }
    }

    // Holt den Stand der geschickten Anfragen von Seerr und zieht ihn in der Wunschliste nach.
    public static async Task<int> SyncAsync(IApplicationPaths paths, SeerrSettings settings,
        CancellationToken token)
    {
        // The cap of eighty follows store order, so items beyond it wait for a later run. Declined
        // requests are still polled here.
        var todo = WishlistStore.Read(paths).Items
            .Where(i => i.SeerrSent != null && IsVideo(i) && i.SeerrState is not ("available" or "removed"))
            .Take(80).ToList();
        var api = new SeerrApi(settings);
        using var slots = new SemaphoreSlim(4);
        // At most four state calls run at once. A SeerrException is not caught and reaches the
        // caller.
        var results = await Task.WhenAll(todo.Select(async w =>
        {
            await slots.WaitAsync(token).ConfigureAwait(false);
            try
            {
                return (w.Id, State: await api.StateAsync(w, w.Seerr4k, token).ConfigureAwait(false));
            }
            finally
            {
                slots.Release();
            }
        })).ConfigureAwait(false);
        // Returns the number of wishes whose state changed; a null state or an unchanged state
        // counts as no change.
        return WishlistStore.Update(paths, data =>
        {
            var changed = 0;
            foreach (var (id, info) in results)
            {
                var w = data.Items.FirstOrDefault(x => x.Id == id);
                if (w != null && info.State != null && info.State != w.SeerrState)
                {
                    LogChange(paths, w.Title, w.SeerrState, info.State);
                    // The request id is taken from the state answer along with the new state.
                    w.SeerrRequestId = info.RequestId;
                    ApplyState(w, info.State, "Seerr");
                    changed++;
                }
            }
            return changed;
        });
    }

    // Führt eine Aktion auf eine Anfrage in Seerr aus und zieht den Stand in der Wunschliste nach.
    public static async Task<SeerrOutcome> ActAsync(IApplicationPaths paths, SeerrSettings settings,
        int requestId, string action, string who, CancellationToken token)
    {
        SeerrOutcome result;
        try
        {
            // On failure nothing in the wish list changes, and only the request number is logged.
            result = await new SeerrApi(settings).ActAsync(requestId, action, token).ConfigureAwait(false);
        }
        catch (SeerrException e)
        {
            SeerrLog.Add(paths, "error", $"Anfrage {requestId}", e.Message);
            return new SeerrOutcome(false, false, e.Message);
        }
        // The log uses the first linked wish's title, or "Anfrage <id>" when no wish holds this
        // id.
        var titled = WishlistStore.Read(paths).Items.FirstOrDefault(i => i.SeerrRequestId == requestId)?.Title
            ?? $"Anfrage {requestId}";
        SeerrLog.Add(paths, result.Ok ? "ok" : "error", titled,
            $"{result.Message}{(result.Ok ? $" Von {who}." : string.Empty)}");
        // The store is touched only when the action succeeded and Seerr reported a state; every
        // wish linked to the id gets it.
        if (result.Ok && result.Info?.State is { } state)
        {
            WishlistStore.Update(paths, data =>
            {
                foreach (var w in data.Items.Where(i => i.SeerrRequestId == requestId))
                {
                    w.SeerrError = null;
                    ApplyState(w, state, who);
                }
                return 0;
            });
        }
        return result;
    }

    /// <summary>
    /// Deletes the request in Seerr, then unlinks every wish that pointed at it. A wish in
    /// "progress" goes back to "open"; every other status stays. If the delete throws a
    /// SeerrException, the list is left untouched.
    /// </summary>
    public static async Task<SeerrOutcome> ForgetAsync(IApplicationPaths paths, SeerrSettings settings,
        int requestId, CancellationToken token)
    {
        try
        {
            await new SeerrApi(settings).DeleteRequestAsync(requestId, token).ConfigureAwait(false);
        }
        catch (SeerrException e)
        {
            SeerrLog.Add(paths, "error", $"Anfrage {requestId}", e.Message);
            return new SeerrOutcome(false, false, e.Message);
        }
        SeerrLog.Add(paths, "info", WishlistStore.Read(paths).Items
            .FirstOrDefault(i => i.SeerrRequestId == requestId)?.Title ?? $"Anfrage {requestId}",
            $"Anfrage {requestId} in Seerr gelöscht.");
        WishlistStore.Update(paths, data =>
        {
            foreach (var w in data.Items.Where(i => i.SeerrRequestId == requestId))
            {
                w.SeerrRequestId = null;
                w.SeerrState = null;
                w.SeerrSent = null;
                w.SeerrAs = null;
                w.SeerrError = null;
                if (w.Status == "progress")
                {
                    w.Status = "open";
                }
            }
            return 0;
        });
        // The outcome is Ok but not Created, so callers can tell a deletion apart from a new
        // request.
        return new SeerrOutcome(true, false, "Die Anfrage ist in Seerr gelöscht.");
    }

    // Holt den aktuellen Stand eines Wunsches aus Seerr und übernimmt eine Änderung gleich in die Liste.
    public static async Task<SeerrTitle?> LiveAsync(IApplicationPaths paths, SeerrSettings settings, WishItem wish, CancellationToken token)
    {
        // The request id and season list of the wish are passed along with the 4K choice.
        var title = await new SeerrApi(settings).TitleAsync(wish.Type, wish.Tmdb, wish.Seerr4k,
            wish.SeerrRequestId, token, wish.Seasons).ConfigureAwait(false);
        // Only a sent wish with a changed state is written back; an unsent wish is only looked up.
        if (title?.Info.State is { } state && state != wish.SeerrState && wish.SeerrSent != null)
        {
            WishlistStore.Update(paths, data =>
            {
                var stored = data.Items.FirstOrDefault(i => i.Id == wish.Id);
                if (stored != null)
                {
                    // This compares with the stored copy, which may differ from the passed wish,
                    // so the change is logged only when it is still new.
                    if (stored.SeerrState != state)
                    {
                        LogChange(paths, stored.Title, stored.SeerrState, state);
                    }
                    // A missing request id in the answer keeps the stored one.
                    stored.SeerrRequestId = title.Info.RequestId ?? stored.SeerrRequestId;
                    ApplyState(stored, state, "Seerr");
                }
                return 0;
            });
        }
        return title;
    }

    // Der Stand der Anfragen zu den Treffern einer Suche. Auf vier Sekunden begrenzt.
    public static async Task<Dictionary<string, string>> LookupAsync(IApplicationPaths paths,
        string term, CancellationToken token)
    {
        var settings = SeerrStore.Read(paths);
        // Without a ready configuration or with an empty search term, no call is made and the
        // result is empty.
        if (!settings.Ready || term.Length == 0)
        {
            return new();
        }
        // The linked source ends at four seconds or when the caller cancels, whichever comes
        // first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            return await new SeerrApi(settings).SearchStatesAsync(term, cts.Token).ConfigureAwait(false);
        }
        catch (SeerrException)
        {
            return new();
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new();
        }
    }

    // Übernimmt Anfragen aus Seerr, die noch nicht in der Wunschliste stehen. Höchstens zwanzig neue Wünsche je Lauf.
    public static async Task<int> ImportAsync(IApplicationPaths paths, SeerrSettings settings,
        IReadOnlyList<(string Id, string Name)> users, CancellationToken token)
    {
        // Works in two phases. First, network calls build new wishes outside the store lock. Then
        // Update checks every request again against the current list, because it may have changed
        // in between.
        var api = new SeerrApi(settings);
        var open = await api.OpenRequestsAsync(token).ConfigureAwait(false);
        var before = WishlistStore.Read(paths);
        // Ignored requests and those already linked to a wish are skipped. Ascending ids put older
        // requests first.
        var todo = open.Where(q => !before.SeerrIgnored.Contains(q.Id)
                && !before.Items.Any(i => i.SeerrRequestId == q.Id))
            .OrderBy(q => q.Id).ToList();
        var made = new Dictionary<int, WishItem>();
        // The budget counts WishFromAsync calls, so a call that returns null still uses up one of
        // the twenty.
        var budget = 20;
        foreach (var q in todo)
        {
            var type = q.Kind == "tv" ? "Series" : "Movie";
            var owner = OwnerOf(q, users);
            // A request whose owner already has a wish for the same title gets no new wish, but
            // phase two can still link it.
            if (budget <= 0 || before.Items.Any(i => i.Type == type && i.Tmdb == q.Tmdb && i.UserId == owner.Id))
            {
                continue;
            }
            budget--;
            var wish = await api.WishFromAsync(q, token).ConfigureAwait(false);
            if (wish != null)
            {
                made[q.Id] = wish;
            }
        }
        return WishlistStore.Update(paths, data =>
        {
            var imported = 0;
            // All pending requests are walked, not only the built ones, so linking also happens
            // for requests beyond the budget.
            foreach (var q in todo)
            {
                if (data.SeerrIgnored.Contains(q.Id)
                    || data.Items.Any(i => i.SeerrRequestId == q.Id))
                {
                    continue;
                }
                var type = q.Kind == "tv" ? "Series" : "Movie";
                var owner = OwnerOf(q, users);
                // Ein Wunsch zum selben Titel ohne Seerr-Nummer ist dieselbe Anfrage. Er wird verknüpft statt
                // doppelt angelegt, aber nur bei gleicher 4K-Wahl.
                foreach (var item in data.Items.Where(i => i.Type == type && i.Tmdb == q.Tmdb
                    && i.SeerrSent == null && Target(settings, i, data).Is4k == q.Is4k))
                {
                    Link(item, q);
                    SeerrLog.Add(paths, "info", item.Title,
                        $"Mit Anfrage {q.Id} aus Seerr verknüpft · Stand: {StateText(q.State)}.");
                }
                // A new wish is added only if one was built and its owner still has no wish for
                // this title after the links above.
                if (!made.TryGetValue(q.Id, out var wish)
                    || data.Items.Any(i => i.Type == type && i.Tmdb == q.Tmdb && i.UserId == owner.Id))
                {
                    continue;
                }
                wish.UserId = owner.Id;
                wish.UserName = owner.Name;
                // The wish's added date is the request's creation time, or now when Seerr gave
                // none.
                wish.Added = q.Created ?? DateTime.UtcNow;
                wish.SeerrImported = true;
                wish.SeerrAs = owner.Name;
                Link(wish, q);
                data.Items.Add(wish);
                imported++;
                SeerrLog.Add(paths, "info", wish.Title,
                    $"Anfrage {q.Id} aus Seerr übernommen · {(q.Is4k ? "als 4K" : "ohne 4K")} · Benutzer {owner.Name} · Stand: {StateText(q.State)}.");
            }
            return imported;
        });
    }

    /// <summary>
    /// Ties a wish to a request. An earlier send time is kept, and the request's state is applied
    /// as coming from Seerr.
    /// </summary>
    private static void Link(WishItem item, SeerrRequest q)
    {
        item.SeerrRequestId = q.Id;
        item.SeerrSent ??= DateTime.UtcNow;
        item.Seerr4k = q.Is4k;
        ApplyState(item, q.State, "Seerr");
    }

    /// <summary>
    /// First finds the user whose Jellyfin id matches, then any case-insensitive name match.
    /// Otherwise it builds an owner: user id 7 with no names gives ("seerr-7", "Seerr").
    /// </summary>
    private static (string Id, string Name) OwnerOf(SeerrRequest q,
        IReadOnlyList<(string Id, string Name)> users)
    {
        foreach (var u in users)
        {
            if (u.Id == q.JellyfinId)
            {
                return u;
            }
        }
        // Die Jellyfin-Zuordnung kann in Seerr fehlen, dann hilft der Name.
        foreach (var u in users)
        {
            if (q.Names.Any(n => string.Equals(n, u.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return u;
            }
        }
        // With several names, the last one is used for the fallback owner.
        return ($"seerr-{q.UserId}", q.Names.LastOrDefault() ?? "Seerr");
    }

    // Ein abgezogener Wunsch räumt seine noch wartende Seerr-Anfrage gleich mit weg.
    public static void Withdraw(IApplicationPaths paths, int requestId)
    {
        // Runs in the background and returns at once. The request is deleted only while it is
        // still pending, and Seerr errors are dropped.
        var settings = SeerrStore.Read(paths);
        if (!settings.Ready)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                var api = new SeerrApi(settings);
                if (await api.IsPendingAsync(requestId, CancellationToken.None).ConfigureAwait(false))
                {
                    await api.DeleteRequestAsync(requestId, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (SeerrException)
            {
            }
        });
    }

    /// <summary>
    /// Starts one background round of sync, import, access refresh and watchlist mirror, at most
    /// every two minutes.
    /// </summary>
    public static void KickSync(
        IApplicationPaths paths, IReadOnlyList<(string Id, string Name)> users,
        Func<WishItem, bool> inLibrary)
    {
        var settings = SeerrStore.Read(paths);
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _lastSync);
        // If two callers pass the time check together, CompareExchange lets only the one that
        // still sees the old stamp win. The stamp is set before the run, so a failed run still
        // waits two minutes.
        if (!settings.Ready || now - last < TimeSpan.FromMinutes(2).Ticks
            || Interlocked.CompareExchange(ref _lastSync, now, last) != last)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // The order matters: the watchlist mirror reads the SeerrAccess map that
                // RefreshAccessAsync writes just before it. A SeerrException in one step skips all
                // the steps after it.
                await SyncAsync(paths, settings, CancellationToken.None).ConfigureAwait(false);
                if (settings.Import)
                {
                    await ImportAsync(paths, settings, users, CancellationToken.None).ConfigureAwait(false);
                }
                await RefreshAccessAsync(paths, settings, users, CancellationToken.None).ConfigureAwait(false);
                await MirrorWatchlistAsync(paths, settings, inLibrary, CancellationToken.None).ConfigureAwait(false);
            }
            catch (SeerrException)
            {
                // Die Wunschliste bleibt ohne Verbindung benutzbar, der nächste Aufruf versucht es erneut.
            }
        });
    }

    // Zieht die Verknüpfung und die Rechte der Benutzer aus Seerr nach.
    public static async Task RefreshAccessAsync(IApplicationPaths paths, SeerrSettings settings,
        IReadOnlyList<(string Id, string Name)> users, CancellationToken token)
    {
        // The whole SeerrAccess map is replaced, so a user missing from the returned links loses
        // their entry.
        var links = await new SeerrApi(settings).LinkUsersAsync(users, token).ConfigureAwait(false);
        WishlistStore.Update(paths, data =>
        {
            data.SeerrAccess = links.ToDictionary(l => l.Key, l => new SeerrAccess
            {
                SeerrId = l.Value.Id, Name = l.Value.Name,
                Permissions = l.Value.Permissions, ById = l.Value.ById
            });
            return 0;
        });
    }

    // Was ein Benutzer laut seinen Seerr-Rechten sehen und verwalten darf, sofern diese Rechte genutzt werden.
    public static (bool CanView, bool CanManage) Granted(IApplicationPaths paths, WishlistData data, string userId)
    {
        // All three conditions must hold: an entry, an entry linked by id, and permissions turned
        // on. Otherwise neither right is granted.
        if (!data.SeerrAccess.TryGetValue(userId, out var access) || !access.ById
            || !SeerrStore.Read(paths).UsePermissions)
        {
            return (false, false);
        }
        return (SeerrPerm.CanView(access.Permissions), SeerrPerm.CanManage(access.Permissions));
    }

    // Ob ein Benutzer laut seinen Seerr-Rechten Administrator ist.
    public static bool IsSeerrAdmin(IApplicationPaths paths, WishlistData data, string userId) =>
        data.SeerrAccess.TryGetValue(userId, out var access) && access.ById
        && SeerrStore.Read(paths).UsePermissions && SeerrPerm.IsAdmin(access.Permissions);

    // Gleicht die Merklisten in Seerr mit der Wunschliste ab, in beide Richtungen. Höchstens zwanzig neue Titel je Lauf.
    public static async Task<int> MirrorWatchlistAsync(IApplicationPaths paths, SeerrSettings settings, Func<WishItem, bool> inLibrary, CancellationToken token)
    {
        // Does nothing and returns zero unless watchlist sync is turned on.
        if (!settings.SyncWatchlist)
        {
            return 0;
        }
        var api = new SeerrApi(settings);
        var before = WishlistStore.Read(paths);
        // The budget of twenty is shared by all users in one run, so early users in the map can
        // use it up.
        var budget = 20;
        var added = 0;
        foreach (var (userId, access) in before.SeerrAccess)
        {
            var remote = await api.WatchlistAsync(access.SeerrId, token).ConfigureAwait(false);
            // A user whose watchlist can't be read is skipped, and nothing of theirs changes.
            if (remote == null)
            {
                continue;
            }
            // Only this user's video wishes with a Tmdb id take part in the comparison.
            var mine = before.Items.Where(i => i.UserId == userId && IsVideo(i) && i.Tmdb != null).ToList();

            static string Kind(WishItem w) => w.Type == "Series" ? "tv" : "movie";
            static bool On(List<SeerrWatch> remote, WishItem w) =>
                remote.Any(r => r.Kind == Kind(w) && r.Tmdb == w.Tmdb);
            // Wishes already on the remote list but not yet flagged get the flag in the update
            // below.
            var marked = mine.Where(w => !w.SeerrWatch && On(remote, w))
                .Select(w => w.Id).ToHashSet();
            foreach (
                // Offene Wünsche, die dort fehlen, kommen auf die Merkliste.
                var wish in mine.Where(w => !w.SeerrWatch && !w.Upgrade && !On(remote, w)
                    && w.Status is "open" or "progress"))
            {
                // A wish is flagged only when Seerr accepted the addition; a refused one is tried
                // again on the next run.
                if (await api.AddWatchAsync(access.SeerrId, Kind(wish), wish.Tmdb!, wish.Title, token).ConfigureAwait(false))
                {
                    marked.Add(wish.Id);
                }
            }
            // Was in Seerr neu auf der Merkliste steht, wird ein Wunsch.
            List<WishItem> made = [];
            foreach (var r in remote.Where(r => !mine.Any(w => Kind(w) == r.Kind && w.Tmdb == r.Tmdb)))
            {
                var type = r.Kind == "tv" ? "Series" : "Movie";
                // Remote titles already in the library are skipped without using up the budget.
                if (budget <= 0 || inLibrary(new WishItem { Type = type, Tmdb = r.Tmdb! }))
                {
                    continue;
                }
                budget--;
                // Wraps the watchlist entry as a request so WishFromAsync can build a wish from
                // it; the user's Seerr id goes in with it.
                var request = new SeerrRequest(0, 0, r.Kind, r.Tmdb, null, false, string.Empty,
                    [], null, access.SeerrId, null, []);
                var wish = await api.WishFromAsync(request, token).ConfigureAwait(false);
                if (wish != null)
                {
                    wish.UserId = userId;
                    wish.UserName = access.Name;
                    wish.SeerrImported = true;
                    wish.SeerrWatch = true;
                    made.Add(wish);
                }
            }
            // Flagged wishes that are no longer on the remote list.
            var gone = mine.Where(w => w.SeerrWatch && !On(remote, w)).Select(w => w.Id).ToHashSet();
            var fresh = WishlistStore.Update(paths, data =>
            {
                List<WishItem> adopted = [];
                foreach (var w in data.Items.Where(w => marked.Contains(w.Id)))
                {
                    w.SeerrWatch = true;
                }
                foreach (var w in data.Items.Where(w => gone.Contains(w.Id)).ToList())
                {
                    // Only a never-sent wish that is still open is deleted; any other wish just
                    // loses the flag.
                    if (w.SeerrSent == null && w.Status == "open")
                    {
                        data.Items.Remove(w);
                        SeerrLog.Add(paths, "info", w.Title, "In Seerr von der Merkliste genommen, Wunsch entfernt.");
                    }
                    else
                    {
                        w.SeerrWatch = false;
                    }
                }
                // A built wish is dropped if the same user got a wish for that title in the
                // meantime.
                foreach (var w in made.Where(w => !data.Items.Any(i =>
                    i.UserId == w.UserId && i.Type == w.Type && i.Tmdb == w.Tmdb)))
                {
                    data.Items.Add(w);
                    adopted.Add(w);
                    SeerrLog.Add(paths, "info", w.Title,
                        $"Von der Merkliste in die Wunschliste übernommen · Benutzer {w.UserName}.");
                }
                return adopted;
            });
            added += fresh.Count;
            // Wer auf Automatik steht, schickt die neuen Wünsche gleich an Seerr.
            if (before.AutoDownload.Contains(userId))
            {
                foreach (var wish in fresh.Where(w =>
                    SeerrPerm.CanAutoRequest(access.Permissions, w.Type == "Series")))
                {
                    // The release data is refreshed first, so the gate in SendAsync sees current
                    // values.
                    await WishRelease.RefreshAsync(paths, wish, token).ConfigureAwait(false);
                    var current = WishlistStore.Read(paths);
                    // The approved flag comes from CanAuto with 4K passed as false, whatever
                    // target was computed.
                    await SendAsync(paths, settings, wish, Target(settings, wish, current),
                        new SeerrUser(access.SeerrId, access.Name, access.Permissions, access.ById),
                        "Merkliste", token,
                        SeerrPerm.CanAuto(access.Permissions, wish.Type == "Series", false)).ConfigureAwait(false);
                }
            }
        }
        return added;
    }

    // Setzt einen Wunsch in Seerr auf die Merkliste des Benutzers.
    public static void Watch(IApplicationPaths paths, WishItem wish)
    {
        var settings = SeerrStore.Read(paths);
        // Stops quietly when syncing is off, for upgrades, for non-video wishes, for wishes
        // without Tmdb, or for users without a Seerr link.
        if (!settings.Ready || !settings.SyncWatchlist || wish.Upgrade || !IsVideo(wish) || wish.Tmdb == null
            || !WishlistStore.Read(paths).SeerrAccess.TryGetValue(wish.UserId, out var access))
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                if (await new SeerrApi(settings).AddWatchAsync(access.SeerrId,
                    wish.Type == "Series" ? "tv" : "movie", wish.Tmdb!, wish.Title, CancellationToken.None).ConfigureAwait(false))
                {
                    // The flag is set only after Seerr confirmed the addition, and on the stored
                    // copy found by Id.
                    WishlistStore.Update(paths, data =>
                    {
                        var item = data.Items.FirstOrDefault(i => i.Id == wish.Id);
                        if (item != null)
                        {
                            item.SeerrWatch = true;
                        }
                        return 0;
                    });
                    SeerrLog.Add(paths, "info", wish.Title, $"Auf die Merkliste in Seerr gesetzt · Benutzer {access.Name}.");
                }
                else
                {
                    SeerrLog.Add(paths, "error", wish.Title, "Seerr hat den Titel nicht auf die Merkliste genommen. Der nächste Abgleich versucht es erneut.");
                }
            }
            catch (SeerrException)
            {
            }
        });
    }

    /// <summary>
    /// Removes a title from a Seerr user's watchlist in the background. Seerr errors are dropped
    /// and the wish list is not changed.
    /// </summary>
    public static void Unwatch(IApplicationPaths paths, int seerrUser, string kind, string tmdb)
    {
        var settings = SeerrStore.Read(paths);
        if (!settings.Ready || !settings.SyncWatchlist)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await new SeerrApi(settings).RemoveWatchAsync(seerrUser, kind, tmdb, CancellationToken.None).ConfigureAwait(false);
            }
            catch (SeerrException)
            {
            }
        });
    }

    // Lehnt eine Anfrage im Hintergrund in Seerr ab.
    public static void DeclineLater(IApplicationPaths paths, int requestId, string who)
    {
        var settings = SeerrStore.Read(paths);
        if (!settings.Ready)
        {
            return;
        }
        // ActAsync catches SeerrException itself, logs the failure and updates linked wishes on
        // success.
        _ = Task.Run(() => ActAsync(paths, settings, requestId, "decline", who, CancellationToken.None));
    }

    // Schickt einen frischen Wunsch an Seerr, wenn der Benutzer dort anfragen darf.
    public static void AutoSend(IApplicationPaths paths, WishItem wish, string userName,
        bool force = false)
    {
        var settings = SeerrStore.Read(paths);
        // Quietly skips upgrades, non-video wishes, wishes without Tmdb, wishes marked NoDownload,
        // and gated wishes.
        if (!settings.Ready || !settings.AutoSend || wish.Upgrade || !IsVideo(wish) || wish.Tmdb == null
            || wish.NoDownload || WishRelease.Gated(wish))
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // Links just this one user to get fresh permissions, without touching the stored
                // access map.
                var users = await new SeerrApi(settings).LinkUsersAsync(
                    [(wish.UserId, userName)], CancellationToken.None).ConfigureAwait(false);
                // A user with no Seerr link or no request right for this media type is not sent.
                if (!users.TryGetValue(wish.UserId, out var user)
                    || !SeerrPerm.CanRequest(user.Permissions, wish.Type == "Series"))
                {
                    return;
                }
                var current = WishlistStore.Read(paths);
                var target = Target(settings, wish, current);
                var autoApprove = SeerrPerm.CanAuto(user.Permissions, wish.Type == "Series", target.Is4k);
                // Wer ohne Freigabe durchkäme, wird nur mit eingeschalteter Automatik oder auf ausdrücklichen Wunsch geschickt.
                if (autoApprove && !force && !current.AutoDownload.Contains(wish.UserId))
                {
                    return;
                }
                // autoApprove becomes SendAsync's approved flag, so a user who needs approval
                // creates a request that waits for it.
                await SendAsync(paths, settings, wish, target, user,
                    "Seerr", CancellationToken.None, autoApprove).ConfigureAwait(false);
            }
            catch (SeerrException)
            {
                // Der nächste Abgleich bietet den Titel wieder an.
            }
        });
    }

    // Übernimmt den Stand aus Seerr und leitet daraus den Status des Wunsches ab.
    private static void ApplyState(WishItem item, string state, string who)
    {
        // Stores the Seerr state and maps it to a Status. For example, "open" with "approved"
        // becomes "progress"; any status with "available" becomes "done"; "declined" always
        // becomes "rejected".
        var wasDeclined = item.SeerrState == "declined";
        item.SeerrState = state;
        // A "rejected" wish goes back to "progress" only when its earlier Seerr state was
        // "declined". A rejection made outside Seerr stays. "failed", "removed" and unknown states
        // keep the status.
        var status = state switch
        {
            "available" => "done",
            "pending" => (item.Status == "open" || (wasDeclined && item.Status == "rejected"))
                ? "progress"
                : item.Status,
            "approved" => (item.Status == "open" || (wasDeclined && item.Status == "rejected"))
                ? "progress"
                : item.Status,
            "processing" => (item.Status == "open" || (wasDeclined && item.Status == "rejected"))
                ? "progress"
                : item.Status,
            "partial" => (item.Status == "open" || (wasDeclined && item.Status == "rejected"))
                ? "progress"
                : item.Status,
            "declined" => "rejected",
            _ => item.Status
        };
        // When the status is unchanged, HandledBy and Updated are left as they were, even though
        // SeerrState was updated.
        if (status == item.Status)
        {
            return;
        }
        item.Status = status;
        item.HandledBy = who;
        item.Updated = DateTime.UtcNow;
        // A default reply is set only if none exists, so a handwritten reply survives a decline.
        if (status == "rejected" && string.IsNullOrEmpty(item.Reply))
        {
            item.Reply = "In Seerr abgelehnt.";
        }
    }

    /// <summary>
    /// Matches "4k" or "2160" anywhere in the text, ignoring case, such as "UHD-2160p" or "4K HDR".
    /// </summary>
    [GeneratedRegex("4k|2160", RegexOptions.IgnoreCase)]
    private static partial Regex FourK();
}
