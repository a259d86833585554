/*
 * Handles an admin request to act on one listed download title: it validates the action, resolves
 * the title and its configured server, then runs a search, a cancel, or a remove-then-search
 * through ArrApi. A per-title claim keeps concurrent actions on the same title apart and is
 * released in the finally block on every exit from the try. Successes and ArrException failures
 * are written to the activity log, and responses other than the bad-request case carry ok and
 * message fields.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using MediaBrowser.Model.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class MediaController : ControllerBase
{
    [HttpPost("Titles/Act")]
    public async Task<ActionResult<object>> TitleAct([FromBody] TitleActBody body, CancellationToken token)
    {
        // Only these three action strings are accepted; any other value, including a null action,
        // gets a 400.
        if (body.Action != "search" && body.Action != "cancel" && body.Action != "retry") return BadRequest();
        var item = MediaDownloads.Find(body.Key);
        // The Off check builds Kind:InstanceId, so a title from a listed instance is treated like
        // a missing one.
        if (item == null || item.InstanceId == null || MediaStore.Read(_paths).Off.Contains($"{item.Kind}:{item.InstanceId}"))
            return new { ok = false, message = "Diesen Titel gibt es im aktuellen Stand nicht mehr. Bitte neu laden." };
        // Kind and server id are joined without a separator: kind "sonarr" with Id 2 gives
        // "sonarr2", which must equal item.Instance.
        var server = ArrStore.Read(_paths).Of(item.Kind).FirstOrDefault(s => $"{item.Kind}{s.Id}" == item.Instance);
        if (server == null) return new { ok = false, message = $"{Cap(item.Kind)} ist nicht mehr eingerichtet." };
        var key = $"title:{item.Key}";
        // The claim is taken before the try, so a refused claim returns without calling Free and
        // leaves the other request's claim in place.
        if (!Claim(key)) return new { ok = false, message = "Das läuft schon." };
        var api = new ArrApi(item.Kind, server);
        try
        {
            string msg;
            if (body.Action == "search")
            {
                if (item.ArrId is not int id) return new { ok = false, message = $"Dieser Titel ist noch nicht in {Cap(item.Kind)}." };
                await api.SearchAsync(id, item.Kind == "lidarr" && item.Type == "Artist", token).ConfigureAwait(false);
                msg = $"{Cap(item.Kind)} sucht automatisch";
            }
            else if (body.Action == "cancel")
            {
                if (item.QueueId is not int id) return new { ok = false, message = "Für diesen Titel läuft kein Download." };
                await api.CancelAsync(id, token).ConfigureAwait(false);
                msg = "Download abgebrochen, das Release bleibt erlaubt";
            }
            else
            {
                // Retry needs both ids because it removes the queue entry and then searches again
                // by the item's id.
                if (item.QueueId == null || item.ArrId == null) return new { ok = false, message = "Für diesen Titel läuft kein Download." };
                // Removal comes before the new search. If it throws, no search starts. The artist
                // flag is set as in the search action.
                await api.RemoveAsync(item.QueueId.Value, token).ConfigureAwait(false);
                await api.SearchAsync(item.ArrId.Value, item.Kind == "lidarr" && item.Type == "Artist", token).ConfigureAwait(false);
                msg = $"Release gesperrt, {Cap(item.Kind)} sucht ein anderes";
            }
            // Reached only when the chosen action finished without throwing; early returns inside
            // the try skip this but still release the claim.
            MediaDownloads.Invalidate();
            MediaActivityLog.Add(_paths, Admin(), "download", item.Title, true, msg);
            return new { ok = true, message = $"{msg}." };
        }
        catch (ArrException e)
        {
            // Only ArrException becomes a failed response; other exceptions propagate after the
            // finally block frees the claim.
            MediaActivityLog.Add(_paths, Admin(), "download", item.Title, false, e.Message);
            return new { ok = false, message = e.Message };
        }
        finally
        {
            Free(key);
        }
    }
}
