using System.Linq;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

// Origin labels for combined remote servers: which logo a card shows.
[ApiController]
[Route("BetterJellyfin")]
[Authorize]
public class MultiLabelsController : ControllerBase {
    private readonly IApplicationPaths _paths;
    private readonly MultiCatalogService _catalog;
    private readonly MultiProfileService _profiles;

    public MultiLabelsController(IApplicationPaths paths, MultiCatalogService catalog, MultiProfileService profiles) {
        _profiles = profiles;
        _paths = paths;
        _catalog = catalog;
    }

    [HttpGet("OriginLabels")]
    public ActionResult<object> Get() {
        // Settings are read fresh on every request, so a change to the stored settings shows up on
        // the next call without a restart.
        var data = MultiStore.Read(_paths);
        // Either switch off returns only enabled=false, so clients must check that flag before
        // reading any other field.
        if (!data.Enabled || !data.ShowOriginLabels) {
            return new { enabled = false };
        }
        // Which remotes are off right now (maintenance override) - the web can grey
        // these.
        var maintained = data.Instances.Where(i => i.ShowLabel && MultiAlerts.InMaintenance(i, System.DateTime.UtcNow))
            .Select(i => i.Label.Length > 0 ? i.Label : i.Name).ToList();
        // Only remotes with ShowLabel set and a stored logo are included. An empty Label falls
        // back to Name, so two remotes sharing a display name get one entry.
        var logos = data.Instances.Where(i => i.ShowLabel && _profiles.HasLogo(i.Id))
            .GroupBy(i => i.Label.Length > 0 ? i.Label : i.Name).ToDictionary(g => g.Key, g => g.First().Id);
        return new {
            enabled = true,
            labels = _catalog.OriginLabels(),
            also = _catalog.OriginAlso(),
            // Remotes whose maintenance is ON right now - the web greys these out.
            maintainedLabels = maintained,
            // Display name -> the remote whose logo is used for that name.
            libraryLogos = logos,
        };
    }
}
