using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Updates;
using MediaBrowser.Model.Updates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Update- und Historien-Sicht für den Admin-Tab „Updates". Die Plugin-Liste kommt
/// von Jellyfins eigener Repository-Liste; die Historie ist Better-Jellyfins
/// Wrapper-Liste darüber, live um die gerade laufenden Installationen vermehrt.
/// </summary>
[ApiController]
[Authorize(Policy = "RequiresElevation")]
[Route("BetterJellyfin/PluginUpdates")]
public class PluginUpdatesController : ControllerBase
{
    /// <summary>
    /// Caps the history sent per Status call to keep each poll's payload small.
    /// </summary>
    private const int HistoryShown = 25;

    private readonly IApplicationPaths _paths;
    private readonly IPluginManager _plugins;
    private readonly IInstallationManager _installs;
    private readonly ILogger<PluginUpdatesController> _logger;

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public PluginUpdatesController(
        IApplicationPaths paths,
        IPluginManager plugins,
        IInstallationManager installs,
        ILogger<PluginUpdatesController> logger)
    {
        _paths = paths;
        _plugins = plugins;
        _installs = installs;
        _logger = logger;
    }

    /// <summary>
    /// Alle Plugins mit Status, die installierbaren Updates, die Historie — und wann
    /// zuletzt nach Updates gesucht wurde. <paramref name="refresh"/> zieht diese
    /// (sonst gecachte) Liste frisch, wenn der Admin den Tab neu aufruft.
    /// </summary>
    [HttpGet("Status")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult> Status(
        [FromQuery] bool refresh = false,
        CancellationToken token = default)
    {
        var updates = await PluginUpdateCache.Get(_installs, refresh, token).ConfigureAwait(false);
        var running = PluginUpdateLog.Current(DateTime.UtcNow);

        // Running ids are passed in so each row can show an install in progress instead of its
        // pending update.
        var rows = PluginUpdateLog.Rows(
            _plugins.Plugins.Select(PluginUpdateLog.Snapshot),
            updates.Select(PluginUpdateLog.Snapshot),
            running.Select(r => r.Id));

        return Ok(new
        {
            Rows = rows,
            Running = running,
            History = PluginUpdateLog.Read(_paths).Take(HistoryShown),
            CheckedAt = PluginUpdateCache.Checked == DateTime.MinValue ? (DateTime?)null : PluginUpdateCache.Checked,
            PluginUpdateCache.Error,
            AnyRestartPending = rows.Any(r => r.RestartPending),
        });
    }

    /// <summary>
    /// Startet die Installation des gemerkten Updates im Hintergrund. Einen Status
    /// zurück gibt es nicht: der Browser pollt <see cref="Status"/>.
    /// </summary>
    [HttpPost("Update/{id}")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult> Update([FromRoute] Guid id, CancellationToken token = default)
    {
        var info = await Find(id, token).ConfigureAwait(false);
        if (info == null)
        {
            return NotFound(new { Error = "Für dieses Plugin gibt es kein Update." });
        }

        Start(info);
        return Accepted(new { Started = 1 });
    }

    /// <summary>
    /// Startet jedes gemeldete, noch nicht laufende Update im Hintergrund.
    /// </summary>
    [HttpPost("UpdateAll")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    public async Task<ActionResult> UpdateAll(CancellationToken token = default)
    {
        // Refreshes first, so an update-all never acts on a stale list even if the tab showed
        // cached data.
        var updates = await PluginUpdateCache.Get(_installs, refresh: true, token).ConfigureAwait(false);
        var running = PluginUpdateLog.Current(DateTime.UtcNow).Select(r => r.Id).ToHashSet();

        // Jellyfins Liste kann ein Plugin in einer Version je Katalog-Eintrag
        // doppelt führen — gestartet wird pro Plugin die höchste.
        var candidates = updates
            .GroupBy(u => u.Id)
            .Select(g => g.OrderByDescending(u => u.Version).First())
            .Where(u => !running.Contains(u.Id))
            .ToList();

        foreach (var info in candidates)
        {
            Start(info);
        }

        return Accepted(new { Started = candidates.Count });
    }

    private async Task<InstallationInfo?> Find(Guid id, CancellationToken token)
    {
        // Zuerst der gecachte Stand; nur wenn das Plugin dort fehlt, wird frisch geholt.
        var info = (await PluginUpdateCache.Get(_installs, refresh: false, token).ConfigureAwait(false))
            .Where(u => u.Id == id)
            .OrderByDescending(u => u.Version)
            .FirstOrDefault();

        // A refresh only happens on a cache miss, so a plugin whose update appeared after the last
        // check is still found; null after both lookups becomes the 404.
        return info ?? (await PluginUpdateCache.Get(_installs, refresh: true, token).ConfigureAwait(false))
            .Where(u => u.Id == id)
            .OrderByDescending(u => u.Version)
            .FirstOrDefault();
    }

    // Fire-and-forget mit CancellationToken.None — der Download überlebt den Request.
    private void Start(InstallationInfo info)
    {
        // Recorded before the task starts so that a Status poll right after the 202 already lists
        // the plugin as running and UpdateAll skips it.
        PluginUpdateLog.Started(info, DateTime.UtcNow);
        // The discarded task is not awaited, so exceptions must be caught inside the lambda or
        // they would go unobserved; the request returns 202 before the download finishes.
        _ = Task.Run(async () =>
        {
            try
            {
                await _installs.InstallPackage(info, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only the failure path clears the running entry here; a successful install leaves
                // it for PluginUpdateLog to settle, so a thrown install does not stay listed as
                // running until its timeout.
                PluginUpdateLog.Finished(info.Id);
                // Das Scheitern muss wenigstens im Log des Backends stehen.
                _logger.LogWarning(ex, "Better-Jellyfin: Update von {Plugin} auf {Version} fehlgeschlagen", info.Name, info.Version);
            }
        });
    }
}
