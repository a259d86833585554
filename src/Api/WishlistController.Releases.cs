/*
 * HTTP endpoints on the wishlist controller that act on media releases and download profiles.
 * IssueRedownload, Releases and Add resolve a library item by id and hand it to MediaReleases,
 * refusing with Forbid when Replacer() yields null. Profiles and SetProfile instead require a
 * signed-in caller who passes CanSwitchProfile against freshly read wishlist settings. Results
 * come back as anonymous objects with ok and message fields rather than error status codes.
 */
namespace Jellyfin.Plugin.BetterJellyfin.Api;

using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

public partial class WishlistController : ControllerBase {
    [HttpPost("IssueRedownload")]
    public async Task<ActionResult<object>> IssueRedownload([FromQuery] string itemId, [FromBody] IssueRedownloadBody body, CancellationToken token) {
        if (Replacer() is null) return Forbid();
        try {
            var item = LibraryItem(itemId);
            // An unknown item short-circuits to a null target without calling FindTargetAsync, so
            // Unknown below may receive null.
            ReleaseTarget? target = item is null ? null : await MediaReleases.FindTargetAsync(_paths, item, body.Season, body.WholeSeason, token).ConfigureAwait(false);
            if (target is null) return new { ok = false, message = MediaReleases.Unknown(item) };
            var message = await MediaReleases.ReplaceAsync(target, body.Guid, body.IndexerId, body.Title, body.KeepOld, token).ConfigureAwait(false);
            // Invalidate runs only after ReplaceAsync succeeds; if it throws ArrException, this
            // step is skipped.
            MediaDownloads.Invalidate();
            return new { ok = true, message = message + "." };
        } catch (ArrException ex) {
            return new { ok = false, message = ex.Message };
        }
    }

    [HttpGet("Releases")]
    public async Task<ActionResult<object>> Releases([FromQuery] string itemId, [FromQuery] int? season, [FromQuery] bool whole, CancellationToken token) {
        if (Replacer() is null) return Forbid();
        var item = LibraryItem(itemId);
        return item is null
            ? new { ok = false, message = MediaReleases.Unknown(null) }
            : await ReleasesOf(item, season, whole, token).ConfigureAwait(false);
    }

    [HttpPost("Add")]
    public async Task<ActionResult<object>> Add([FromQuery] string itemId, CancellationToken token) {
        if (Replacer() is null) return Forbid();
        // Unlike Releases, the lookup result is passed to AddAsync without a null check, and its
        // (ok, error) pair is returned unchanged.
        var (ok, error) = await MediaReleases.AddAsync(_paths, LibraryItem(itemId), token).ConfigureAwait(false);
        return new { ok, message = error };
    }

    [HttpGet("Profiles")]
    public async Task<ActionResult<object>> Profiles([FromQuery] string key, CancellationToken token) {
        var caller = Me();
        if (caller == null) return Unauthorized();
        // The permission check rereads the store on every request, so a settings change applies to
        // the next call.
        if (!CanSwitchProfile(WishlistStore.Read(_paths), caller)) return StatusCode(403);
        // no-store keeps browsers and proxies from caching the profile list.
        Response.Headers.CacheControl = "no-store";
        var (ok, error, profiles) = await MediaDownloads.ProfilesAsync(_paths, key, token).ConfigureAwait(false);
        return new {
            ok,
            message = error,
            profiles = profiles.Select(p => (object)new { id = p.Id, label = p.Name })
        };
    }

    [HttpPost("SetProfile")]
    public async Task<ActionResult<object>> SetProfile([FromBody] ProgressProfileBody body, CancellationToken token) {
        var caller = Me();
        if (caller == null) return Unauthorized();
        if (!CanSwitchProfile(WishlistStore.Read(_paths), caller)) return StatusCode(403);
        var (ok, error) = await MediaDownloads.SetProfileAsync(_paths, body.Key, body.ProfileId, token).ConfigureAwait(false);
        return new { ok, message = error };
    }
}
