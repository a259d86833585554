using System;
using System.Collections.Generic;
using System.Linq;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Admin home overview: one read for the whole dashboard (requests, issues,
/// active sessions, storage), built from the plugin's own stores and the server's
/// session and library managers.
/// </summary>
[ApiController]
[Authorize(Policy = "RequiresElevation")]
[Route("BetterJellyfin/Admin")]
public class AdminOverviewController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly ISessionManager _sessions;
    private readonly ILibraryManager _library;

    public AdminOverviewController(IApplicationPaths paths, ISessionManager sessions, ILibraryManager library)
    {
        _paths = paths;
        _sessions = sessions;
        _library = library;
    }

    /// <summary>GET Overview — the admin dashboard in one authenticated call.</summary>
    [HttpGet("Overview")]
    public ActionResult<object> Overview()
    {
        // One timestamp for the whole read, so every age, days-left figure and the returned "at"
        // share the same reference.
        var now = DateTime.UtcNow;
        // Each call must reflect live sessions and stores, so the response is never served from a
        // cache.
        Response.Headers.CacheControl = "no-store";
        // Requests: open ones oldest first plus the in-progress count; issues:
        // unresolved, oldest first.
        var wish = WishlistStore.Read(_paths).Items;
        // Materialized because it is used twice: the count covers every open request, while only
        // the five oldest are listed.
        var openW = wish.Where(w => w.Status == "open").OrderBy(w => w.Added).ToList();
        var progW = wish.Count(w => w.Status == "progress");
        var topWishes = openW.Take(5).Select(w => new { id = w.Id, title = w.Year.HasValue ? $"{w.Title} ({w.Year})" : w.Title, user = w.UserName, days = AdminOverview.AgeDays(w.Added, now) });
        // Both "open" and "working" issues are kept, so the five oldest listed may mix the two
        // statuses.
        var open = WishIssueStore.Read(_paths).Where(i => i.Status is "open" or "working").OrderBy(i => i.Created).ToList();
        var openI = open.Count(i => i.Status == "open");
        var workI = open.Count(i => i.Status == "working");
        var topIssues = open.Take(5).Select(i => new { id = i.Id, itemId = i.ItemId, title = i.Title, kind = i.Kind, user = i.UserName, status = i.Status, days = AdminOverview.AgeDays(i.Created, now) });

        // Active sessions: now playing, who, what, progress; most recently active first.
        var sess = _sessions.Sessions.Where(s => s.NowPlayingItem != null).OrderByDescending(s => s.LastActivityDate).Select(s =>
        {
            // Never null here, because the filter above dropped sessions with nothing playing.
            var item = s.NowPlayingItem!;
            // An unknown runtime becomes 0, which makes percent null instead of dividing by zero.
            // With position 3,000 and runtime 12,000 ticks, percent is 25.
            var run = item.RunTimeTicks ?? 0;
            var pos = s.PlayState?.PositionTicks ?? 0;
            // Empty when there is no play state, so "transcoding" is only true for an explicit
            // "Transcode".
            var method = s.PlayState?.PlayMethod?.ToString() ?? string.Empty;
            var ti = s.TranscodingInfo;
            return new
            {
                user = s.UserName, client = s.Client, device = s.DeviceName,
                title = item.SeriesName is { Length: > 0 } se ? $"{se} – {item.Name}" : item.Name,
                itemId = item.Id.ToString("N"), paused = s.PlayState?.IsPaused == true,
                percent = run > 0 ? (double?)Math.Round(pos * 100.0 / run) : null,
                method = method, transcoding = method == "Transcode",
                // Direct stream vs transcode with its reasons, what runs it
                // (hardware acceleration) and the output rate. Null without transcoding info.
                reasons = ti == null ? new List<string>() : AdminOverview.ReasonsOf(ti.TranscodeReasons.ToString()),
                videoDirect = ti?.IsVideoDirect, audioDirect = ti?.IsAudioDirect,
                hw = ti?.HardwareAccelerationType?.ToString(), bitrate = ti?.Bitrate,
            };
        }).ToList();

        var (disks, historyDays) = AdminOverview.Storage(_paths, _library, now);
        var storage = disks.Select(d => new { mount = d.Mount, libraries = d.Libraries, total = d.Total, free = d.Free, used = d.Total - d.Free, daysLeft = d.DaysLeft });

        return new
        {
            at = now,
            wishes = new { open = openW.Count, progress = progW, oldest = topWishes },
            issues = new { open = openI, working = workI, oldest = topIssues },
            playing = sess,
            storage = storage,
            historyDays = historyDays,
        };
    }
}
