/*
 * Serves the progress board for the wishlist. The GET handler checks the caller, then, when any
 * Radarr, Sonarr or Lidarr server has a URL, awaits BoardNotesAsync and joins the live Sabnzbd
 * queues to the sorted board entries. The POST handler moves one entry to another quality profile
 * on its arr server, drops its waiting mark and starts a search. Both handlers read WishlistStore
 * and ArrStore again on every call, so settings changes apply without a restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Api;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class WishlistController : ControllerBase
{
    /// <summary>
    /// Lists the board together with the download progress reported by
    /// Sabnzbd. Without any Radarr, Sonarr or Lidarr server configured the
    /// list stays empty.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<object>> Get(CancellationToken token)
    {
        var me = Me();
        // A caller that Me() cannot resolve gets 401, while a caller without progress rights gets
        // 403.
        if (me == null) return Unauthorized();
        if (!CanSeeProgress(WishlistStore.Read(_paths), me)) return StatusCode(403);

        // Progress changes from second to second, so clients must not reuse a cached answer.
        Response.Headers.CacheControl = "no-store";
        var settings = ArrStore.Read(_paths);
        if (settings.Radarr.Concat(settings.Sonarr).Concat(settings.Lidarr).Any(s => !string.IsNullOrWhiteSpace(s.Url)))
        {
            await BoardNotesAsync(token).ConfigureAwait(false);
            var (read, _, _) = Rights(WishlistStore.Read(_paths), me);
            var queues = await LiveSabAsync(token).ConfigureAwait(false);
            // Queue items without an Id are dropped. When the same Id shows up on several servers,
            // only the first item is kept, matched case-insensitively.
            var queue = queues.SelectMany(s => s.Items)
                .Where(i => !string.IsNullOrWhiteSpace(i.Id))
                .GroupBy(i => i.Id!)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var speeds = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Each queue's whole speed goes to its first item that has an Id. A queue running at
            // 800 KB/s with items A and B therefore shows 800 on A only.
            foreach (var status in queues.Where(s => s.KbPerSec > 0))
                if (status.Items.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.Id)) is { } item)
                    speeds[item.Id!] = status.KbPerSec;
            // The queue with the most items supplies timeLeft and sizeLeft. Speed and count are
            // summed over all queues, and paused is true only when every queue is paused.
            var active = queues.OrderByDescending(s => s.Count).FirstOrDefault();
            var downloading = active is { Count: not 0 }
                ? new { kbPerSec = queues.Sum(s => s.KbPerSec), paused = queues.All(s => s.Paused), count = queues.Sum(s => s.Count),
                    timeLeft = active.TimeLeft, sizeLeft = active.SizeLeft }
                : null;
            bool canSwitch = CanSwitchProfile(WishlistStore.Read(_paths), me);
            // Entries with Role "main" come first, then higher Score, then Title in culture-aware
            // order that ignores case.
            var list = _board.OrderBy(b => b.Role != "main").ThenByDescending(b => b.Score)
                .ThenBy(b => b.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select(b => ListItem(b, read, queue, speeds, canSwitch));
            return new { available = true, list, downloading };
        }
        return new { available = false, list = Array.Empty<object>() };
    }

    /// <summary>
    /// Sets another quality profile for an entry on the board, clears its
    /// waiting mark and starts a search right away.
    /// </summary>
    [HttpPost("Profile")]
    public async Task<ActionResult<object>> Profile([FromBody] ProgressProfileBody body, CancellationToken token)
    {
        var me = Me();
        if (me == null) return Unauthorized();
        if (!CanSwitchProfile(WishlistStore.Read(_paths), me)) return StatusCode(403);
        // A key that no longer resolves to a server and entry is reported as gone.
        if (SwitchTarget(body.Key) is not var (arr, entry)) return new { ok = false, msg = SwitchGone };

        try
        {
            string name;
            var profiles = await arr.ProfilesAsync(token).ConfigureAwait(false);
            // An unknown profile id stops here, before anything on the server has changed.
            if (!profiles.TryGetValue(body.ProfileId, out var named))
                return new { ok = false, msg = "Dieses Profil gibt es nicht mehr." };
            name = named;

            int id = entry.ArrId!.Value;
            await arr.SetProfileAsync(id, body.ProfileId, token).ConfigureAwait(false);
            var settings = ArrStore.Read(_paths);
            // The settings are written only when a waiting mark was actually removed.
            if (settings.Waiting.Remove(ArrController.WaitKey(entry.Kind, entry.InstanceId, id)))
                ArrStore.Write(_paths, settings);
            // If the search fails, the new profile is already set, so the message says so.
            try
            {
                await arr.SearchAsync(id, false, token).ConfigureAwait(false);
            }
            catch (ArrException cte)
            {
                return new { ok = false,
                    msg = $"Profil „{name}“ ist gesetzt, die Suche ließ sich aber nicht starten: {cte.Message}" };
            }
            return new { ok = true, msg = $"Profil „{name}“ ist gesetzt, die Suche läuft." };
        }
        catch (ArrException ce)
        {
            return new { ok = false, msg = ce.Message };
        }
    }
}
