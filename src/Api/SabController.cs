/*
 * Manages the SABnzbd servers kept in one SabSettings object from SabStore. The top-level Url and
 * ApiKey belong to the server with id "main", and further servers sit in More. Save and Remove
 * read the whole settings, change them and write them back. Save and Move also clear the
 * MediaDownloads cache so download views load again. Test and Move call SabApi, and a SabException
 * becomes an ok=false answer with its message instead of an HTTP error.
 */
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Inhalt des Einstellungsformulars.</summary>
public class SabSettingsBody
{
    /// <summary>Adresse, zum Beispiel http://nas:8080/sabnzbd.</summary>
    public string? Url { get; set; }
    /// <summary>API-Schlüssel.</summary>
    public string? ApiKey { get; set; }
    /// <summary>Löscht den gespeicherten Schlüssel.</summary>
    public bool ClearKey { get; set; }
}
/// <summary>Kennung mit Richtung zum Verschieben.</summary>
public class SabMoveBody
{
    /// <summary>Instanz.</summary>
    public string? Instance { get; set; }
    /// <summary>Kennung der Instanz.</summary>
    public string? Id { get; set; }
    /// <summary>Richtung.</summary>
    public string? Direction { get; set; }
}

/// <summary>Die SABnzbd-Server (sabnzbd.json): eintragen, ändern, entfernen, testen und einen Download verschieben.</summary>
[ApiController]
[Route("BetterJellyfin/Sabnzbd")]
[Authorize(Policy = "RequiresElevation")]
public class SabController : ControllerBase
{
    private readonly IApplicationPaths _paths;

    public SabController(IApplicationPaths paths) => _paths = paths;

    /// <summary>
    /// A null or empty id means the "main" server.
    /// </summary>
    private SabSettings? Find(SabSettings all, string? id)
        => all.All().FirstOrDefault(s => s.Id == (string.IsNullOrEmpty(id) ? "main" : id));

    /// <summary>
    /// Servers without a URL are left out, which also hides a cleared main server. Only hasKey
    /// shows whether a key is stored.
    /// </summary>
    [HttpGet]
    public object List()
        => new { servers = SabStore.Read(_paths).All().Where(s => s.Url.Length > 0)
            .Select(s => new { id = s.Id, name = s.Name, url = s.Url, hasKey = s.ApiKey.Length > 0 }) };

    /// <summary>„main" ist der erste Server, „new" legt einen weiteren an; ohne neuen Schlüssel bleibt der alte.</summary>
    [HttpPost("{id}")]
    public ActionResult<object> Save([FromRoute] string id, [FromBody] SabSettingsBody body)
    {
        // CleanUrl returns an empty string when the address cannot be used.
        var url = ArrController.CleanUrl(body.Url, "sabnzbd");
        if (url.Length == 0) return new { ok = false, message = "Die Adresse muss mit http:// oder https:// beginnen." };
        var all = SabStore.Read(_paths);
        // "new" always adds a server with a random 32-digit hex id. Any other id that is not found
        // gives 404.
        var server = id == "new" ? null : Find(all, id);
        if (server is null && id != "new") return NotFound();
        if (server is null) all.More.Add(server = new SabSettings { Id = Guid.NewGuid().ToString("N") });
        server.Url = url;
        // A new key replaces the old one. An empty key clears it only when ClearKey is set, and
        // otherwise the old key stays.
        var key = (body.ApiKey ?? string.Empty).Trim();
        if (key.Length > 0) server.ApiKey = key;
        else if (body.ClearKey) server.ApiKey = string.Empty;
        SabStore.Write(_paths, all);
        MediaDownloads.Invalidate();
        return new { ok = true, id = server.Id };
    }

    /// <summary>Der erste Server verliert Adresse und Schlüssel, ein weiterer fällt weg.</summary>
    [HttpDelete("{id}")]
    public ActionResult<object> Remove([FromRoute] string id)
    {
        var all = SabStore.Read(_paths);
        // The main server lives in the settings object itself, so it is cleared instead of
        // removed. Other ids are removed, and 404 is returned when none matched.
        if (id == "main") { all.Url = string.Empty; all.ApiKey = string.Empty; }
        else if (all.More.RemoveAll(s => s.Id == id) == 0) return NotFound();
        SabStore.Write(_paths, all);
        return new { ok = true };
    }

    [HttpPost("{id}/Test")]
    public async Task<ActionResult<object>> Test([FromRoute] string id, CancellationToken token)
    {
        if (Find(SabStore.Read(_paths), id) is not { } server) return NotFound();
        // A server that is not Ready is not contacted, and the answer asks for the address and
        // key.
        if (!server.Ready) return new { ok = false, message = "Adresse und API-Schlüssel fehlen noch." };
        try
        {
            var status = await SabApi.StatusAsync(server, token).ConfigureAwait(false);
            return new { ok = true, version = status.Version, count = status.Count, paused = status.Paused };
        }
        catch (SabException ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>Einen Download der Warteschlange ganz nach oben oder ganz nach unten schieben.</summary>
    [HttpPost("Move")]
    public async Task<ActionResult<object>> Move([FromBody] SabMoveBody body, CancellationToken token)
    {
        // Bad request covers an unknown or not-ready instance, a missing download id, and any
        // direction other than "top" or "bottom".
        if (Find(SabStore.Read(_paths), body.Instance) is not { Ready: true } server || string.IsNullOrEmpty(body.Id)
            || body.Direction is not ("top" or "bottom")) return BadRequest();
        try
        {
            var status = await SabApi.StatusAsync(server, token).ConfigureAwait(false);
            // The target is position 0 for top and the last queue index for bottom. For example, 5
            // items give 4, and an empty queue gives 0 through Math.Max.
            await SabApi.MoveAsync(server, body.Id, body.Direction == "top" ? 0 : Math.Max(0, status.Items.Count - 1), token).ConfigureAwait(false);
            MediaDownloads.Invalidate();
            return new { ok = true };
        }
        catch (SabException ex) { return new { ok = false, message = ex.Message }; }
    }
}
