/*
 * Provides the media controller's endpoints for replacing a library title with another release,
 * checking a monitored entry on demand, and listing the profiles and releases available for a
 * queue entry. The two POST actions take a string claim with Claim before doing any work and give
 * it back with Free in a finally block, so a second request for the same key gets an "already
 * running" answer instead of running in parallel. Successful replacements and checks, and
 * replacements that fail with ArrException, are written to the activity log.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using MediaBrowser.Controller.Entities;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class MediaController
{
    /// <summary>Einen Titel durch ein anderes Release ersetzen; je Titel läuft nur ein Durchlauf zugleich.</summary>
    [HttpPost("Release/{itemId}")]
    public async Task<ActionResult<object>> ReleaseAsync([FromRoute] string itemId, [FromBody] ReleaseBody body, CancellationToken token)
    {
        string claim = "item:" + itemId;
        // When Claim fails, the method returns before the try block, so it never frees a claim
        // that belongs to the run already in progress.
        if (!Claim(claim))
        {
            return new { ok = false, message = "Das läuft schon." };
        }

        BaseItem? item = LibraryItem(itemId);
        try
        {
            // Only ArrException is turned into a response here; the outer finally frees the claim
            // on every path, including early returns and other exceptions.
            try
            {
                ReleaseTarget? target = item is null
                    ? null
                    : await MediaReleases.FindTargetAsync(_paths, item, body.Season, body.WholeSeason, token).ConfigureAwait(false);
                if (target is null)
                {
                    // Reached both when the item is unknown and when no target is found; Unknown
                    // receives a null item in the first case.
                    return new { ok = false, message = MediaReleases.Unknown(item) };
                }

                string result = await MediaReleases.ReplaceAsync(target, body.Guid, body.IndexerId, body.Title, body.KeepOld, token).ConfigureAwait(false);
                MediaDownloads.Invalidate();
                // The null-forgiving item is sound because a null item gives a null target, and
                // that returns above.
                MediaActivityLog.Add(_paths, Admin(), "release", item!.Name, true, result);
                return new { ok = true, message = result + "." };
            }
            catch (ArrException ex)
            {
                // Logs under the raw itemId when no item name is available.
                MediaActivityLog.Add(_paths, Admin(), "release", item?.Name ?? itemId, false, ex.Message);
                return new { ok = false, message = ex.Message };
            }
        }
        finally
        {
            Free(claim);
        }
    }

    /// <summary>Einen überwachten Eintrag sofort prüfen; je Eintrag läuft nur eine Prüfung zugleich.</summary>
    [HttpPost("Monitor/{id}/Check")]
    public async Task<ActionResult<object>> CheckMonitorAsync([FromRoute] string id, CancellationToken token)
    {
        if (!Claim("monitor:" + id))
        {
            return new { ok = false, message = "Die Prüfung läuft schon." };
        }

        try
        {
            MonitorEntry? entry = await MediaMonitor.CheckAsync(_paths, _library, _users, _logger, id, true, token).ConfigureAwait(false);
            if (entry is null)
            {
                return new { ok = false, message = "Diesen Eintrag gibt es nicht mehr." };
            }

            // Falls back to the raw state string when Labels has no entry for it.
            string label = MediaMonitor.Labels.GetValueOrDefault(entry.State) ?? entry.State;
            MediaActivityLog.Add(_paths, Admin(), "monitor", entry.Title, true, "Geprüft: " + label);
            // The note follows a dash only when it is not empty.
            return new { ok = true, message = label + (entry.Note.Length > 0 ? " – " + entry.Note : string.Empty) };
        }
        finally
        {
            // The key is rebuilt here and must match the string passed to Claim exactly.
            Free("monitor:" + id);
        }
    }

    /// <summary>Die Profile, die für einen Eintrag der Warteschlange zur Wahl stehen, samt dem gewählten.</summary>
    [HttpGet("Profiles/{key}")]
    public async Task<ActionResult<object>> ProfilesAsync([FromRoute] string key, CancellationToken token)
    {
        // no-store makes clients fetch the list fresh on every request.
        Response.Headers.CacheControl = "no-store";
        (bool ok, string message, List<(int, string)> profiles) = await MediaDownloads.ProfilesAsync(_paths, key, token, true).ConfigureAwait(false);
        // current comes from a separate Find call and is null when the key is no longer on the
        // board.
        return new
        {
            ok,
            message,
            current = MediaDownloads.Find(key)?.Profile,
            profiles = profiles.Select(profile => new { id = profile.Item1, name = profile.Item2 }).ToList()
        };
    }

    /// <summary>Die Releases, die sich für einen Eintrag der Warteschlange finden lassen.</summary>
    [HttpGet("Releases/{key}")]
    public async Task<ActionResult<object>> ReleasesAsync([FromRoute] string key, [FromQuery] int? season, CancellationToken token)
    {
        Response.Headers.CacheControl = "no-store";
        BoardItem? item = MediaDownloads.Find(key);
        ReleaseTarget? target = item is null ? null : MediaReleases.BoardTarget(_paths, item, season);
        if (target is null)
        {
            return new { ok = false, message = "Für diesen Titel lassen sich hier keine Releases suchen." };
        }

        try
        {
            // Any other exception propagates; only ArrException becomes an ok=false reply.
            return await MediaReleases.ListAsync(target, token).ConfigureAwait(false);
        }
        catch (ArrException ex)
        {
            return new { ok = false, message = ex.Message };
        }
    }
}
