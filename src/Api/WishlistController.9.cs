/*
 * Two endpoints report download progress for wishlist requests. Config returns status notes keyed
 * by wishlist item id, and LiveStatus returns the whole download board with queue entries,
 * per-item speeds and overall totals. Both reject callers with no current user, turn off response
 * caching, and return an empty shape when no Radarr, Sonarr or Lidarr server is enabled. Both read
 * settings and the wishlist through ArrStore and WishlistStore with _paths, and await
 * MediaDownloads.NotesAsync before building output.
 */
using System.Globalization;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class WishlistController : ControllerBase
{
    [HttpGet("Config")]
    public async Task<ActionResult<object>> Config(CancellationToken token)
    {
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }

        Response.Headers.CacheControl = "no-store";
        var settings = ArrStore.Read(_paths);
        // The check spans all three server lists, so an empty or fully disabled setup gives an
        // empty object instead of an error.
        if (!settings.Radarr.Concat(settings.Sonarr).Concat(settings.Lidarr).Any(server => server.Enabled))
        {
            return new Dictionary<string, object>();
        }

        var board = await MediaDownloads.NotesAsync(_paths, _library, token).ConfigureAwait(false);

        // Migration: die alte Gesamt-Markierung wird zu individueller, aber nur nach Prueflauf.
        if (WishlistStore.Read(_paths).Items.Any(item => item.Search == "banana"))
        {
            // The store is written only when a marked item exists, so a normal call does not write
            // it; limits is read afterwards, so removed entries never reach the loop below.
            WishlistStore.Update(_paths, data => data.Items.RemoveAll(item => item.Search == "banana"));
        }

        var limits = WishlistStore.Read(_paths);
        var (read, _) = Rights(limits, me);
        var result = new Dictionary<string, object>();
        // Die Übersicht umfasst nur Anfragen in einem relevanten Zustand; abgeschlossene werden
        // erst geladen, wenn sie aufgeklappt sind, statt jede Abfrage mit dem Ganzen zu überladen.
        foreach (var one in limits.Items.Where(item => item.State != "done"))
        {
            // Items tied to a Seerr request are looked up as "req:" plus the invariant-culture id,
            // so request 42 becomes "req:42"; other items use ItemKey. The key must match how the
            // notes board keys its entries.
            var key = one.SeerrRequestId is { } requestId
                ? "req:" + requestId.ToString(CultureInfo.InvariantCulture)
                : ItemKey(one);
            // Requests without a note are left out, so the result can be empty even when open
            // requests exist.
            if (board.TryGetValue(key, out var note))
            {
                // Die Geschäftsregel, dass eine vergebliche Suche nur einmal nachzustarten ist,
                // ist internes Wissen; die Anzeige soll nicht anklingen, dass dazu geklickt werden
                // koennte.
                result[one.Id] = new
                {
                    level = note.Level,
                    headline = note.Headline,
                    detail = note.Detail.Replace(" Du kannst einmalig suchen lassen.", string.Empty, StringComparison.Ordinal)
                };
            }
        }

        return result;
    }

    // Statusausschnitt für die Oberfläche: was der Download gerade macht.
    [HttpGet("LiveStatus")]
    public async Task<ActionResult<object>> LiveStatus(CancellationToken token)
    {
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }

        // This runs before the configuration check, so a user without progress rights gets 403
        // even when no server is set up.
        if (!CanSeeProgress(WishlistStore.Read(_paths), me))
        {
            return StatusCode(403);
        }

        Response.Headers.CacheControl = "no-store";
        var settings = ArrStore.Read(_paths);
        if (!settings.Radarr.Concat(settings.Sonarr).Concat(settings.Lidarr).Any(server => server.Enabled))
        {
            return new
            {
                configured = false,
                items = Array.Empty<object>()
            };
        }

        await MediaDownloads.NotesAsync(_paths, _library, token).ConfigureAwait(false);
        var (read, _) = Rights(WishlistStore.Read(_paths), me);
        // Die Queue ist betreiberweit, also derselbe Inhalt fuer jedes Profil.
        var sabResult = await MediaDownloads.LiveSabAsync(_paths, token).ConfigureAwait(false);
        // Entries with an empty QueueId are dropped, and ids repeated across clients collapse to
        // the first one, compared case-insensitively, so ToDictionary gets no duplicate keys.
        var queue = sabResult
            .SelectMany(status => status.Items)
            .Where(item => item.QueueId.Length != 0)
            .GroupBy(item => item.QueueId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var speeds = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Each client's whole KbPerSec goes to its first unfinished active download; every other
        // queue item shows a speed of 0 below.
        foreach (var status in sabResult.Where(status => status.Items.Any(item => item.Download && !item.Finished)))
        {
            var active = status.Items.FirstOrDefault(item => item.Download && !item.Finished);
            if (active != null)
            {
                speeds[active.Id] = status.KbPerSec;
            }
        }

        // Speed and count are summed over clients and paused is true only if every client is
        // paused, but time and size left come from the client with the most items. When that count
        // is zero, download is null.
        var busiest = sabResult.OrderByDescending(status => status.Count).FirstOrDefault();
        var overall = busiest != null && busiest.Count != 0
            ? new
            {
                kbPerSec = sabResult.Sum(status => status.KbPerSec),
                paused = sabResult.All(status => status.Paused),
                count = sabResult.Sum(status => status.Count),
                timeLeft = busiest.TimeLeft,
                sizeLeft = busiest.SizeLeft
            }
            : null;
        var canSwitch = CanSwitchProfile(WishlistStore.Read(_paths), me);
        // Entries at level "available" come first, since false sorts before true, then the newest
        // UpdatedAt, then title. requestedBy stays empty unless read is above 0 or the user may
        // switch profiles. Progress is null with no wanted episodes; with 10 wanted and 3 missing
        // it is 70, capped at 100. queueItems keeps only ids found in the live queue.
        var items = MediaDownloads.Board
            .OrderBy(item => item.Level != "available")
            .ThenByDescending(item => item.UpdatedAt)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(board => new
            {
                key = BoardKey(board),
                title = board.Title,
                category = board.Category,
                requestedBy = read > 0 || canSwitch
                    ? board.RequestedBy
                    : string.Empty,
                status = BoardState(board),
                detail = board.Detail,
                sourceSearchUrl = SourceSearch(board),
                matchedSearch = board.MatchedSearch || board.Id.StartsWith("sonarr:", StringComparison.Ordinal),
                progress = board.WantedEpisodes > 0
                    ? Math.Min(100, Math.Round(100.0 * (board.WantedEpisodes - board.MissingEpisodes) / board.WantedEpisodes))
                    : (double?)null,
                missingEpisodes = board.MissingEpisodes,
                wantedEpisodes = board.WantedEpisodes,
                queueItems = board.QueueIds.Where(queue.ContainsKey).Select(id => new
                {
                    id,
                    client = queue[id].SourceLabel,
                    title = queue[id].Title,
                    category = queue[id].Category,
                    state = BoardState(queue[id]),
                    progress = queue[id].Progress,
                    speed = speeds.TryGetValue(id, out var speed) ? speed : 0,
                    mb = queue[id].MegaBytes,
                    remaining = queue[id].Remaining
                })
            });
        return new
        {
            configured = true,
            items,
            download = overall
        };
    }
}
