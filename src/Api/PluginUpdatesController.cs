/*
 * Lets admins see and start plugin updates. Status merges the installed plugins, the cached list
 * of available updates and the installs still running into one set of rows, and adds the log
 * history. Update and UpdateAll take an InstallationInfo from the update cache, write a start
 * entry to the update log, and run InstallPackage in a background task. The request returns 202
 * before the install has finished, so clients follow progress through Status.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Updates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Aktualisiert installierte Plugins.</summary>
[ApiController]
[Authorize(Policy = "RequiresElevation")]
[Route("BetterJellyfin/PluginUpdates")]
public class PluginUpdatesController : ControllerBase
{
    private readonly IApplicationPaths   _paths;
    private readonly IPluginManager      _plugins;
    private readonly IInstallationManager _installs;
    private readonly ILogger<PluginUpdatesController> _logger;

    public PluginUpdatesController(IApplicationPaths paths, IPluginManager plugins, IInstallationManager installs, ILogger<PluginUpdatesController> logger)
    {
        _paths = paths; _plugins = plugins; _installs = installs; _logger = logger;
    }

    /// <summary>Holt die Liste der Plugins mit Updates.</summary>
    [HttpGet("Status")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult> Status([FromQuery] bool refresh = false, CancellationToken token = default)
    {
        // With refresh false the cached update list is used as it is, and with refresh true a
        // fresh check is forced.
        var updates = await Services.PluginUpdateCache.Get(_installs, refresh, token).ConfigureAwait(false);
        var current = Services.PluginUpdateLog.Current(DateTime.UtcNow);
        // Each row is built from snapshots of the installed plugins and the available updates,
        // together with the ids that are installing at the moment.
        var rows    = Services.PluginUpdateLog.Rows(
            _plugins.Plugins.Select(Services.PluginUpdateLog.Snapshot),
            updates.Select(Services.PluginUpdateLog.Snapshot),
            current.Select(r => r.Id));
        // checkedAt is null while Checked still holds DateTime.MinValue, that is, before any check
        // has finished. restartPending is true as soon as one row reports it.
        return Ok(new
        {
            plugins      = rows,
            installing   = current,
            history      = Services.PluginUpdateLog.Read(_paths).Take(HistoryShown),
            checkedAt    = Services.PluginUpdateCache.Checked == DateTime.MinValue
                            ? (DateTime?)null
                            : Services.PluginUpdateCache.Checked,
            error        = Services.PluginUpdateCache.Error,
            restartPending = rows.Any(r => r.RestartPending),
        });
    }

    /// <summary>Stößt das Update eines Plugins an.</summary>
    [HttpPost("Update/{id}")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult> Update([FromRoute] Guid id, CancellationToken token = default)
    {
        var info = await Find(id, token).ConfigureAwait(false);
        // This 404 comes only after both the cached list and a refreshed list have no entry for
        // this id.
        if (info == null) return NotFound(new { error = "Für dieses Plugin gibt es kein Update." });
        Start(info);
        return Accepted(new { started = 1 });
    }

    /// <summary>Stößt alle verfügbaren Updates an.</summary>
    [HttpPost("UpdateAll")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    public async Task<ActionResult> UpdateAll(CancellationToken token = default)
    {
        // A batch always forces a refresh first, so it works from the newest list.
        var updates = await Services.PluginUpdateCache.Get(_installs, true, token).ConfigureAwait(false);
        // Plugins already installing are skipped, so a second UpdateAll does not start them twice.
        var running = Services.PluginUpdateLog.Current(DateTime.UtcNow).Select(r => r.Id).ToHashSet();
        // Only the highest version is kept for each plugin id. For example, 1.2 and 1.3 for the
        // same id leave just 1.3.
        var batch   = updates
            .GroupBy(u => u.Id)
            .Select(g => g.OrderByDescending(u => u.Version).First())
            .Where(u => !running.Contains(u.Id))
            .ToList();
        foreach (var info in batch) Start(info);
        return Accepted(new { started = batch.Count });
    }

    /// <summary>
    /// The cached list is searched first. The update source is asked again only when the cache has
    /// no entry for the id.
    /// </summary>
    private async Task<MediaBrowser.Model.Updates.InstallationInfo?> Find(Guid id, CancellationToken token)
    {
        var cached = await Services.PluginUpdateCache.Get(_installs, false, token).ConfigureAwait(false);
        return cached.Where(u => u.Id == id).OrderByDescending(u => u.Version).FirstOrDefault()
            ?? (await Services.PluginUpdateCache.Get(_installs, true, token).ConfigureAwait(false))
                .Where(u => u.Id == id).OrderByDescending(u => u.Version).FirstOrDefault();
    }

    // Läuft im Hintergrund; der Fortschritt steht im Protokoll.
    private void Start(MediaBrowser.Model.Updates.InstallationInfo info)
    {
        // The start is logged before the task runs, so Status shows it at once and UpdateAll skips
        // it.
        Services.PluginUpdateLog.Started(info, DateTime.UtcNow);
        // The task is not awaited and gets CancellationToken.None, so the install goes on after
        // the HTTP request has ended.
        _ = Task.Run(async () =>
        {
            try { await _installs.InstallPackage(info, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // On failure the log entry is closed so the plugin no longer counts as running,
                // and then a warning is logged.
                Services.PluginUpdateLog.Finished(info.Id);
                _logger.LogWarning(ex, "Better-Jellyfin: Update von {Plugin} auf {Version} fehlgeschlagen", info.Name, info.Version);
            }
        });
    }

    /// <summary>
    /// Status returns at most this many entries from the start of the history.
    /// </summary>
    private const int HistoryShown = 25;
}
