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
    // Without the switch everything stops at once; otherwise the download clients' queues and the board's titles.
    [HttpGet("Config")]
    public async Task<ActionResult<object>> Config(CancellationToken token)
    {
        // Queue and board state change between calls, so the response must not be cached.
        Response.Headers.CacheControl = "no-store";
        var media = MediaStore.Read(_paths);
        if (!media.Enabled)
        {
            return new { enabled = false };
        }
        // Awaited before Board is read, so the filter below sees whatever state this call leaves.
        await MediaDownloads.NotesAsync(_paths, _library, token).ConfigureAwait(false);
        // Only titles added by a listed admin are shown, matched case-insensitively.
        var board = MediaDownloads.Board
            .Where(item => media.Admins.Contains(item.AddedBy, StringComparer.OrdinalIgnoreCase))
            .ToList();
        // The download clients already set up get listed with their queue.
        var probes = await Task.WhenAll(SabStore.Read(_paths).All()
            .Where(settings => settings.Enabled && settings.HasAddress)
            .ToList()
            .Select(settings => _sab.ProbeAsync(settings, token))).ConfigureAwait(false);
        // A blank label falls back to the client type.
        var queues = probes
            .Select(probed => new
            {
                id = probed.Settings.Id,
                label = string.IsNullOrWhiteSpace(probed.Settings.Label) ? probed.Settings.Type : probed.Settings.Label,
                type = probed.Settings.Type,
                watching = probed.Settings.Watching,
                connected = probed.Status.State == SabState.Connected,
                queued = probed.Status.Queued.Length,
                paused = probed.Status.Paused,
                speed = probed.Status.Speed,
            })
            .ToList();
        var titles = board
            .OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(item => new
            {
                key = item.Key,
                title = item.Title,
                addedBy = item.AddedBy,
            })
            .ToList();
        return new { enabled = true, queues, titles };
    }

    // Release search for a title; a season number picks which one.
    [HttpGet("Releases")]
    public async Task<ActionResult<object>> Releases(string itemId, int? season, bool whole, CancellationToken token)
    {
        Response.Headers.CacheControl = "no-store";
        // An unknown id yields ok = false rather than a 404.
        var item = LibraryItem(itemId);
        return item is null
            ? new { ok = false, message = MediaReleases.Unknown(null) }
            : await MediaReleases.ItemReleasesAsync(_paths, item, season, whole, token).ConfigureAwait(false);
    }

    [HttpPost("Queue")]
    [Authorize(Policy = Policies.RequiresElevation)]
    public async Task<ActionResult<object>> Queue([FromBody] ReleaseBody body, CancellationToken token)
    {
        var item = MediaDownloads.Find(body.Key);
        // Without a target there is nothing to push to.
        var target = item is null ? null : MediaReleases.BoardTarget(_paths, item, body.Season);
        if (item is null || target is null)
        {
            return new { ok = false, message = "Für diesen Titel lassen sich hier keine Releases laden." };
        }
        // The claim is keyed per title, so two grabs for the same title cannot overlap, while
        // different titles run side by side.
        var claimKey = "title:" + item.Key;
        if (!Claim(claimKey))
        {
            return new { ok = false, message = "Das läuft schon." };
        }
        try
        {
            var message = await MediaReleases.GrabAsync(target, body.Guid, body.IndexerId, body.Title, token).ConfigureAwait(false);
            // Reached only after a successful grab.
            MediaDownloads.Invalidate();
            MediaActivityLog.Add(_paths, Admin(), "release", item.Title, true, message);
            return new { ok = true, message = $"{message}." };
        }
        catch (ArrException exception)
        {
            // Only ArrException is logged as a failure; other exceptions propagate unlogged.
            MediaActivityLog.Add(_paths, Admin(), "release", item.Title, false, exception.Message);
            return new { ok = false, message = exception.Message };
        }
        finally
        {
            // Runs on every path, including exceptions other than ArrException, so a title is
            // never left claimed after its request ends.
            Free(claimKey);
        }
    }

    // Add without a chosen release.
    [HttpPost("Add")]
    [Authorize(Policy = Policies.RequiresLibraryAccess)]
    public async Task<ActionResult<object>> Add(string itemId, CancellationToken token)
    {
        var item = LibraryItem(itemId);
        var (ok, message) = await MediaReleases.AddAsync(_paths, item, token).ConfigureAwait(false);
        // Logged whatever the outcome; when the id matches no library item, the raw id stands in
        // for the name.
        MediaActivityLog.Add(_paths, Admin(), "release", item?.Name ?? itemId, ok, message);
        return new { ok, message };
    }
}
