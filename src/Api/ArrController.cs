using System.Collections.Generic;
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class ServiceKeyBody
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Url { get; set; }
    public string? ApiKey { get; set; }

    /// <summary>Und zwar nur, wenn ausdrücklich gesagt wird, den Schlüssel loszuwerden – eine leer beim Bearbeiten mitgeschickte Zeichenkette täte es sonst still.</summary>
    public bool ClearKey { get; set; }
}

public class ArrActionBody
{
    public string? Kind { get; set; }
    public string? Instance { get; set; }
    public string? Action { get; set; }
    /// <summary>
    /// Nullable so that a missing id can be told apart from 0.
    /// </summary>
    public int? ArrId { get; set; }
    public int? QueueId { get; set; }
    public bool Artist { get; set; }

    // Anfrage-Profil von Lidarr – wählt aus, wie Künstler und Alben laden sollen.
    public int? ProfileId { get; set; }

    /// <summary>„Abweisen" statt „Löschen": bleibt in der Liste, wartet nur nicht mehr.</summary>
    public bool Waiting { get; set; }

    /// <summary>Musicbrainz-Kennung eines Albums, das in Lidarr noch fehlt.</summary>
    public string? Mbid { get; set; }
}

public class ArrImportBody
{
    public string? Kind { get; set; }
    public string? Instance { get; set; }
    public string? DownloadId { get; set; }
    public int? ArrId { get; set; }
    // Nur bei herausgesuchten Trefferstellen (haenger_teilweise) – sonst die ganze Download-Schlange.
    public List<string>? Paths { get; set; }
}

/// <summary>
/// Radarr, Sonarr und Lidarr: die Server-Liste (arr.json), ihr Test, das Download-Board und was sich an
/// einer Instanz nachsehen oder anstoßen lässt.
/// </summary>
[ApiController]
[Route("BetterJellyfin/Arr")]
[Authorize(Policy = "RequiresElevation")]
public class ArrController : ControllerBase
{
    private static readonly string[] Kinds = { "radarr", "sonarr", "lidarr" };
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;

    public ArrController(IApplicationPaths paths, ILibraryManager library)
    {
        _paths = paths;
        _library = library;
    }

    /// <summary>Ein ganzer Board-Durchlauf: Seerr, die Warteschlangen aller Instanzen und SABnzbd.</summary>
    internal static Task<BoardLoad> LoadBoardAsync(IApplicationPaths paths, ILibraryManager library, CancellationToken token)
        => MediaDownloads.LoadBoardAsync(paths, library, token);

    /// <summary>Schlüssel einer offenen Meldung in <see cref="ArrSettings.Waiting"/>.</summary>
    public static string WaitKey(string kind, string instanceId, int arrId) => kind + ":" + instanceId + ":" + arrId;

    /// <summary>Die Adresse ohne Leerraum und abschließenden Schrägstrich; leer, wenn sie nicht mit http:// oder https:// beginnt.</summary>
    public static string CleanUrl(string? url, string kind)
    {
        var text = (url ?? string.Empty).Trim().TrimEnd('/');
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && uri.Host.Length > 0 ? text : string.Empty;
    }

    private static List<object> View(List<ArrServer> list)
        => list.Select(s => (object)new { id = s.Id, name = s.Name, url = s.Url, hasKey = s.ApiKey.Length > 0 }).ToList();

    private ArrApi? Api(string kind, string id)
        => Kinds.Contains(kind) && ArrStore.Read(_paths).Of(kind).FirstOrDefault(s => s.Id == id) is { } server
            ? new ArrApi(kind, server) : null;

    /// <summary>Alle eingetragenen Server; der Schlüssel selbst verlässt den Server nie.</summary>
    [HttpGet]
    public ActionResult<object> List()
    {
        var s = ArrStore.Read(_paths);
        return new { radarr = View(s.Radarr), sonarr = View(s.Sonarr), lidarr = View(s.Lidarr) };
    }

    /// <summary>Einen Server eintragen oder ändern; ohne neuen Schlüssel bleibt der alte.</summary>
    [HttpPost("{kind}")]
    public ActionResult<object> Save([FromRoute] string kind, [FromBody] ServiceKeyBody body)
    {
        if (!Kinds.Contains(kind)) return NotFound();
        var url = CleanUrl(body.Url, kind);
        if (url.Length == 0) return new { ok = false, message = "Die Adresse muss mit http:// oder https:// beginnen." };
        var settings = ArrStore.Read(_paths);
        var list = settings.Of(kind);
        var server = string.IsNullOrEmpty(body.Id) ? null : list.FirstOrDefault(s => s.Id == body.Id);
        if (!string.IsNullOrEmpty(body.Id) && server is null) return NotFound();
        if (server is null) list.Add(server = new ArrServer());
        server.Name = (body.Name ?? string.Empty).Trim();
        server.Url = url;
        var key = (body.ApiKey ?? string.Empty).Trim();
        if (key.Length > 0) server.ApiKey = key;
        else if (body.ClearKey) server.ApiKey = string.Empty;
        ArrStore.Write(_paths, settings);
        MediaActivityLog.Add(_paths, User.Identity?.Name ?? "?", kind, server.Name.Length > 0 ? server.Name : url, true, "Server gespeichert");
        return new { ok = true, id = server.Id };
    }

    [HttpDelete("{kind}/{id}")]
    public ActionResult<object> Remove([FromRoute] string kind, [FromRoute] string id)
    {
        if (!Kinds.Contains(kind)) return NotFound();
        var settings = ArrStore.Read(_paths);
        if (settings.Of(kind).RemoveAll(s => s.Id == id) == 0) return NotFound();
        settings.Waiting.RemoveAll(w => w.StartsWith(kind + ":" + id + ":", StringComparison.Ordinal));
        ArrStore.Write(_paths, settings);
        return new { ok = true };
    }

    /// <summary>Fragt den Server nach seinem Status: Version oder der Grund, warum es nicht geht.</summary>
    [HttpPost("{kind}/{id}/Test")]
    public async Task<ActionResult<object>> Test([FromRoute] string kind, [FromRoute] string id, CancellationToken token)
    {
        if (Api(kind, id) is not { } api) return NotFound();
        try
        {
            return new { ok = true, version = await api.CheckAsync(token).ConfigureAwait(false) };
        }
        catch (ArrException ex)
        {
            return new { ok = false, message = ex.Message };
        }
    }

    [HttpGet("{kind}/{id}/Health")]
    public async Task<ActionResult<object>> Health([FromRoute] string kind, [FromRoute] string id, CancellationToken token)
    {
        if (Api(kind, id) is not { } api) return NotFound();
        try { return new { ok = true, items = await api.HealthAsync(token).ConfigureAwait(false) }; }
        catch (ArrException ex) { return new { ok = false, message = ex.Message }; }
    }

    [HttpGet("{kind}/{id}/History")]
    public async Task<ActionResult<object>> History([FromRoute] string kind, [FromRoute] string id, CancellationToken token)
    {
        if (Api(kind, id) is not { } api) return NotFound();
        try { return new { ok = true, items = await api.HistoryAsync(50, token).ConfigureAwait(false) }; }
        catch (ArrException ex) { return new { ok = false, message = ex.Message }; }
    }

    [HttpGet("{kind}/{id}/Lookup")]
    public async Task<ActionResult<object>> Lookup([FromRoute] string kind, [FromRoute] string id, [FromQuery] string term, [FromQuery] bool artist, CancellationToken token)
    {
        if (Api(kind, id) is not { } api) return NotFound();
        if (string.IsNullOrWhiteSpace(term)) return new { ok = true, items = new List<ArrHit>() };
        try { return new { ok = true, items = await api.LookupAsync(term.Trim(), artist, token).ConfigureAwait(false) }; }
        catch (ArrException ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>Ein hängender Download: die Dateien, die die Instanz sieht, und – mit Paths – deren Import.</summary>
    [HttpPost("Import")]
    public async Task<ActionResult<object>> Import([FromBody] ArrImportBody body, CancellationToken token)
    {
        if (Api(body.Kind ?? string.Empty, body.Instance ?? string.Empty) is not { } api || string.IsNullOrEmpty(body.DownloadId)) return NotFound();
        try
        {
            var files = await api.ImportListAsync(body.DownloadId, string.Empty, body.ArrId, token).ConfigureAwait(false);
            if (body.Paths is null)
                return new { ok = true, files = files.Select(f => new { path = f.Path, name = f.Name, size = f.Size, matched = f.Matched, quality = f.Quality, rejections = f.Rejections, ready = f.Ready }) };
            var chosen = files.Where(f => f.Ready && body.Paths.Contains(f.Path)).ToList();
            if (chosen.Count == 0) return new { ok = false, message = "Keine der gewählten Dateien lässt sich importieren." };
            await api.ImportAsync(chosen, body.DownloadId, body.ArrId, token).ConfigureAwait(false);
            MediaDownloads.Invalidate();
            return new { ok = true, imported = chosen.Count };
        }
        catch (ArrException ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>Das Download-Board: Warteschlangen von Radarr, Sonarr und Lidarr samt SABnzbd.</summary>
    [HttpGet("Board")]
    public async Task<ActionResult<object>> Board(CancellationToken token)
    {
        Response.Headers.CacheControl = "no-store";
        // Das Board liest immer den Stand von jetzt, nicht den der Hinweise von vor einer Minute.
        MediaDownloads.Invalidate();
        await MediaDownloads.NotesAsync(_paths, _library, token).ConfigureAwait(false);
        var sab = await MediaDownloads.LiveSabAsync(_paths, token).ConfigureAwait(false);
        return new { items = MediaDownloads.Board, sab };
    }
}
