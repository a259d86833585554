using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Die Katalog- und Medienfragen der gekoppelten Instanzen (MultiGuard prüft die Signatur).</summary>
[ApiController]
[Route("BetterJellyfin/Multi")]
public class MultiCatalogController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly MultiCatalogService _catalog;

    public MultiCatalogController(IApplicationPaths paths, ILibraryManager library, MultiCatalogService catalog)
    {
        _paths = paths;
        _library = library;
        _catalog = catalog;
    }

    /// <summary>Die anfragende, gekoppelte Instanz; null heißt Ablehnung.</summary>
    private MultiInstance? Asker(MultiData d)
    {
        if (d.Mode == "backbone" || HttpContext.Items["bj.multi.peer"] is not string id) return null;
        var i = d.Instances.Find(x => x.Id == id);
        return i != null && i.Paired && !i.Revoked && i.Enabled ? i : null;
    }

    /// <summary>Eine Seite des Katalogs, soweit die Freigaben für die Anfragende reichen.</summary>
    [HttpPost("Peer/Catalog")]
    [AllowAnonymous]
    public ActionResult<MultiCatalogPage> Catalog([FromBody] MultiCatalogRequest request)
    {
        var d = MultiStore.Read(_paths);
        var asker = Asker(d);
        if (asker == null) return StatusCode(403);
        return _catalog.Page(d, asker, request);
    }

    /// <summary>Die Datei eines freigegebenen Titels, mit Bereichsabfragen; merkt das abrufende Konto.</summary>
    [HttpGet("Peer/Media/{id}")]
    [HttpHead("Peer/Media/{id}")]
    [AllowAnonymous]
    public ActionResult Media([FromRoute] string id)
    {
        var d = MultiStore.Read(_paths);
        var asker = Asker(d);
        if (asker == null || !Guid.TryParse(id, out var guid)) return NotFound();
        // Nur was die Katalogfrage dieser Instanz auch zeigt, wird ausgeliefert.
        var item = _library.GetItemById(guid);
        if (item == null || !MultiMapping.IsOwnFile(item.Path) || !System.IO.File.Exists(item.Path) || !Shared(d, asker, item))
        {
            return NotFound();
        }

        var user = Request.Headers["X-BJ-User"].ToString();
        var range = Request.Headers.Range.ToString();
        // Ein Abruf zählt beim Beginn der Datei; spätere Bereiche desselben Abspielens nicht.
        if (HttpMethods.IsGet(Request.Method) && user.Length > 0 && (range.Length == 0 || range.StartsWith("bytes=0-", StringComparison.Ordinal)))
        {
            MultiHistory.Note(_paths, new MultiHistoryEntry
            {
                Instance = asker.Id,
                User = user,
                Name = Uri.UnescapeDataString(Request.Headers["X-BJ-User-Name"].ToString()),
                Item = guid.ToString("N"),
                Title = item.Name ?? string.Empty,
                Kind = item is MediaBrowser.Controller.Entities.TV.Episode ? "episode" : "movie",
                Last = DateTime.UtcNow,
            });
        }

        return PhysicalFile(item.Path, MimeTypes.GetMimeType(item.Path), enableRangeProcessing: true);
    }

    /// <summary>Ob ein Titel in einer Bibliothek liegt, die der Anfragenden freigegeben ist.</summary>
    private bool Shared(MultiData d, MultiInstance asker, MediaBrowser.Controller.Entities.BaseItem item)
    {
        return _library.GetCollectionFolders(item).Any(f => asker.ShareOut.Contains(f.Id.ToString("N"), StringComparer.OrdinalIgnoreCase)
            || d.Joined.Exists(j => j.Libraries.Contains(f.Id.ToString("N"), StringComparer.OrdinalIgnoreCase)))
            && MultiCatalogService.Describe(item) is { } described && !MultiShareFilter.Hidden(described, asker.ShareExclude);
    }
}
