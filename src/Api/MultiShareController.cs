using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Was diese Instanz einer gekoppelten teilt und von ihr übernimmt, die Herkunftsnamen und der
/// Ort der Spiegelschicht (die Einstellungen hinter MultiShareInput, MultiExcludeInput, MultiLabelsInput
/// und MultiMirrorLocationInput).</summary>
[ApiController]
[Route("BetterJellyfin/Multi")]
[Authorize(Policy = "RequiresElevation")]
public class MultiShareController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;

    public MultiShareController(IApplicationPaths paths, ILibraryManager library)
    {
        _paths = paths;
        _library = library;
    }

    private static object Fail(string error) => new { ok = false, error };

    /// <summary>Freigaben und Übernahme einer gekoppelten Instanz.</summary>
    [HttpPost("Admin/Instances/{id}/Share")]
    public ActionResult<object> Share([FromRoute] string id, [FromBody] MultiShareInput input)
    {
        var root = MultiCatalogStore.MirrorRoot(_paths);
        // Nur eigene Bibliotheken lassen sich teilen, keine aus der Spiegelschicht.
        var own = _library.GetVirtualFolders().Where(f => !f.Locations.Any(l => MultiMapping.InsideFolder(l, root))).Select(f => f.ItemId).ToList();
        var label = (input.Label ?? string.Empty).Trim();
        var found = MultiStore.Update(_paths, d =>
        {
            var inst = d.Instances.Find(i => i.Id == id && i.Paired);
            if (inst == null) return false;
            inst.Import = input.Import;
            inst.ShareOut = (input.ShareOut ?? []).Where(l => own.Contains(l, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            inst.Label = input.Label == null ? inst.Label : label.Length > 40 ? label[..40] : label;
            inst.ShowLabel = input.ShowLabel ?? inst.ShowLabel;
            inst.ShareLiveTv = input.ShareLiveTv ?? inst.ShareLiveTv;
            inst.ImportLiveTv = input.ImportLiveTv ?? inst.ImportLiveTv;
            // Der nächste Durchlauf gleicht die Kataloge gleich ab.
            d.LastCatalogRun = null;
            return true;
        });
        if (!found) return Fail("Diese Instanz gibt es nicht oder sie ist nicht gekoppelt.");
        MultiAudit.Add("share.changed", "admin", "Admin/Instances/Share", "ok", id);
        return new { ok = true };
    }

    /// <summary>Ausgenommene Titel: was diese Instanz nicht teilt ("out") oder nicht übernimmt ("in").</summary>
    [HttpPost("Admin/Instances/{id}/Exclude")]
    public ActionResult<object> Exclude([FromRoute] string id, [FromBody] MultiExcludeInput input)
    {
        var tokens = MultiShareFilter.Clean(input.Tokens ?? []);
        var found = MultiStore.Update(_paths, d =>
        {
            var inst = d.Instances.Find(i => i.Id == id && i.Paired);
            if (inst == null) return false;
            if (input.Side == "in") inst.ImportIgnore = tokens;
            else inst.ShareExclude = tokens;
            d.LastCatalogRun = null;
            return true;
        });
        return found ? new { ok = true, count = tokens.Count } : Fail("Diese Instanz gibt es nicht oder sie ist nicht gekoppelt.");
    }

    /// <summary>Herkunftsnamen an gespiegelten Titeln zeigen oder nicht.</summary>
    [HttpPost("Admin/Labels")]
    public ActionResult<object> Labels([FromBody] MultiLabelsInput input)
    {
        MultiStore.Update(_paths, d => d.ShowOriginLabels = input.Show);
        return new { ok = true };
    }

    /// <summary>Der Ort der Spiegelschicht; leer heißt der Standardordner.</summary>
    [HttpPost("Admin/MirrorLocation")]
    public ActionResult<object> MirrorLocation([FromBody] MultiMirrorLocationInput input)
    {
        var path = (input.Path ?? string.Empty).Trim();
        if (path.Length > 0)
        {
            // Bibliotheken und die Daten des Servers selbst kommen nicht in Frage.
            var forbidden = _library.GetVirtualFolders().Where(f => !f.Locations.Any(l => MultiMapping.InsideFolder(l, MultiCatalogStore.MirrorRoot(_paths))))
                .SelectMany(f => f.Locations).Append(_paths.ProgramDataPath).Append(_paths.ProgramSystemPath);
            if (MultiMapping.MirrorPathProblem(path, forbidden) is { } problem) return Fail(problem);
        }

        MultiStore.Update(_paths, d =>
        {
            d.MirrorPath = path;
            d.LastCatalogRun = null;
            return 0;
        });
        return new { ok = true, path = MultiCatalogStore.MirrorRoot(_paths) };
    }
}
