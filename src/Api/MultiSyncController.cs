/*
 * Serves admin endpoints that read the sync status, set per-area sync directions for a paired
 * instance and start a sync run, plus an anonymous peer endpoint that takes change events. Each
 * request reads or updates the stored multi-instance data through MultiStore and passes the work
 * to MultiSyncService. A direction change is written inside a store update, then the service gets
 * the areas that have just become sendable, and an audit entry is added last.
 */
using Jellyfin.Plugin.BetterJellyfin.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Der Abgleich Multi-Instanz: Rückkanal, Abgleich-Bereiche, Protokoll
/// und die Steuerung.</summary>
[ApiController]
[Route("BetterJellyfin/Multi")]
public class MultiSyncController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly MultiSyncService _sync;

    public MultiSyncController(IApplicationPaths paths, MultiSyncService sync)
    {
        _paths = paths;
        _sync = sync;
    }

    /// <summary>Stand des Abgleichs.</summary>
    [HttpGet("Admin/Sync")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> State()
        => _sync.Status(MultiStore.Read(_paths));

    /// <summary>Stellt ein, in welcher Richtung ein Bereich abgeglichen wird.</summary>
    [HttpPost("Admin/Sync/Instances/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Directions(
        [FromRoute] string id, [FromBody] Dictionary<string, string> input)
    {
        // The whole input is rejected if any key is not a known area or any value is not a known
        // direction. An empty dictionary passes and replaces the instance's settings with an empty
        // set.
        if (input.Any(p => !MultiSyncEngine.Areas.Contains(p.Key)
                || !MultiSyncEngine.Directions.Contains(p.Value)))
        {
            return new { ok = false, error = "Ungültige Einstellung." };
        }

        var remote = MultiStore.Update(_paths, data =>
        {
            var inst = data.Instances.Find(i => i.Id == id && i.Paired);
            // Returning null tells the check after the update that no paired instance with this id
            // exists.
            if (inst is null) return null;
            // Merken, was am Abgleich angegangen war, bevor es ersetzt wird:
            var before = MultiSyncEngine.Areas.Where(a => MultiSyncEngine.CanSend(inst, a)).ToList();
            inst.Sync = new Dictionary<string, string>(input, StringComparer.Ordinal);
            // Only newly sendable areas count: before [A], after [A, B] gives [B]. Areas that were
            // switched off are not reported.
            return MultiSyncEngine.Areas.Where(a => MultiSyncEngine.CanSend(inst, a)
                && !before.Contains(a)).ToList();
        });
        if (remote is null) return new { ok = false, error = "Diese Instanz gibt es nicht oder sie ist nicht gekoppelt." };

        _sync.DirectionChanged(id, remote);
        MultiAudit.Add("sync.changed", "admin", "Admin/Sync", "ok", id);
        return new { ok = true };
    }

    /// <summary>Startet den Abgleich jetzt.</summary>
    [HttpPost("Admin/Sync/Run")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Run(CancellationToken token)
    {
        // The response is sent only after the whole run finishes or the request is cancelled.
        await _sync.RunAsync(token).ConfigureAwait(false);
        return new { ok = true };
    }

    /// <summary>
    /// Nimmt Veränderungen einer bekannten Instanz an. Gesperrt für unbekannte
    /// Absender und im Backbone-Modus.
    /// </summary>
    [HttpPost("Peer/Sync")]
    [AllowAnonymous]
    public ActionResult<object> Receive([FromBody] List<MultiSyncEvent> events)
    {
        var data = MultiStore.Read(_paths);
        // The sender id comes from HttpContext.Items, not from the body. A missing id, backbone
        // mode or an unknown instance all get 403.
        if (HttpContext.Items["bj.multi.peer"] is not string sender
            || data.Mode == "backbone"
            || data.Instances.Find(i => i.Id == sender) is not { } inst)
        {
            return StatusCode(403);
        }

        var (applied, skipped) = _sync.Receive(inst, events);
        return new { applied, skipped };
    }
}
