/*
 * Exposes the title-page release endpoints: searching releases for a library item, queueing a
 * chosen release, and adding a title without one. Queue looks the title up among downloads,
 * resolves a board target, holds a per-title claim while grabbing, then logs the outcome. Add and
 * Queue both write to the activity log, whether they succeed or fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using Microsoft.AspNetCore.Http;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

// The user's own media area — the releases tab on a title page and the download board lead here.
public partial class MediaController : ControllerBase
{
    // Release search for a title; a season number picks which one.
    [HttpGet("Releases")]
    public async Task<ActionResult<object>> Releases(string itemId, int? season, bool whole, CancellationToken token)
    {
        // Search results must be fetched fresh each time, so responses are marked not to be
        // cached.
        Response.Headers.CacheControl = "no-store";
        var item = LibraryItem(itemId);
        // An unknown item still returns a normal result with ok false, not an HTTP error.
        return item is null
            ? new { ok = false, message = MediaReleases.Unknown(null) }
            : await MediaReleases.ItemReleasesAsync(_paths, item, season, whole, token).ConfigureAwait(false);
    }

    [HttpPost("Queue")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Queue([FromBody] ReleaseBody body, CancellationToken token)
    {
        // The key is looked up among downloads, not in the library, and a null item or target ends
        // in the same refusal.
        var item = MediaDownloads.Find(body.Key);
        // Without a target there is nothing to push to.
        var target = item is null ? null : MediaReleases.BoardTarget(_paths, item, body.Season);
        if (item is null || target is null)
        {
            return new { ok = false, message = "Für diesen Titel lassen sich hier keine Releases laden." };
        }
        // The claim is per title, so a second grab for the same title fails fast while the first
        // runs.
        var claimKey = "title:" + item.Key;
        if (!Claim(claimKey))
        {
            return new { ok = false, message = "Das läuft schon." };
        }
        try
        {
            var message = await MediaReleases.GrabAsync(target, body.Guid, body.IndexerId, body.Title, token).ConfigureAwait(false);
            // Invalidate runs only after a successful grab.
            MediaDownloads.Invalidate();
            MediaActivityLog.Add(_paths, Admin(), "release", item.Title, true, message);
            return new { ok = true, message = $"{message}." };
        }
        catch (ArrException exception)
        {
            MediaActivityLog.Add(_paths, Admin(), "release", item.Title, false, exception.Message);
            return new { ok = false, message = exception.Message };
        }
        finally
        {
            Free(claimKey);
        }
    }

    // Add without a chosen release.
    [HttpPost("Add")]
    [Authorize]
    public async Task<ActionResult<object>> Add(string itemId, CancellationToken token)
    {
        var item = LibraryItem(itemId);
        // A null item is passed on to AddAsync as is, and the log falls back to the raw itemId for
        // its name.
        var (ok, message) = await MediaReleases.AddAsync(_paths, item, token).ConfigureAwait(false);
        MediaActivityLog.Add(_paths, Admin(), "release", item?.Name ?? itemId, ok, message);
        return new { ok, message };
    }
}
