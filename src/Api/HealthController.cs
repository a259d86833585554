/*
 * Admin-only endpoints for the library health check, all working on the data that HealthStore
 * reads and updates. A finding is keyed as "itemId:code", and the stored Ignored list holds such
 * keys. A finding is open when its key is not in that list. Each change passes a lambda to
 * HealthStore.Update that edits the data in place. Scan starts HealthScanner, and Refresh queues a
 * provider refresh. Issue copies a finding into WishIssueStore and only then adds its key to
 * Ignored.
 */
using System.Linq;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Bibliotheks-Prüfung: Stand abfragen, Prüfung anstoßen, Einstellungen speichern,
/// Befunde ausblenden, Bilder neu laden oder Befunde als Meldung übernehmen.
/// Daten: <see cref="Services.HealthStore"/>.
/// </summary>
[ApiController]
[Route("BetterJellyfin/Health")]
[Authorize(Policy = "RequiresElevation")]
public class HealthController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly IMediaSourceManager _sources;
    private readonly IProviderManager _providers;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger<HealthController> _logger;

    /// <summary>
    /// _sources and _logger are only passed on to HealthScanner.Start, and _fileSystem only feeds
    /// the DirectoryService in Refresh.
    /// </summary>
    public HealthController(IApplicationPaths paths, ILibraryManager library,
        IMediaSourceManager sources, IProviderManager providers, IFileSystem fileSystem,
        ILogger<HealthController> logger)
    {
        _paths = paths;
        _library = library;
        _sources = sources;
        _providers = providers;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>Stand der letzten Prüfung (anonym geht nicht — das ist Admin-Zeug).</summary>
    [HttpGet]
    public ActionResult<object> Get([FromQuery] bool summary = false)
    {
        var data = HealthStore.Read(_paths);
        // A hash set keeps the per-finding key lookups below cheap.
        var ignored = data.Ignored.ToHashSet();
        // Example: a finding with ItemId "abc" and Code "codec" has key "abc:codec"; if that
        // string is in Ignored, the finding is left out.
        var open = data.Findings.Where(f => !ignored.Contains(f.ItemId + ":" + f.Code)).ToList();
        // Every code in HealthRules.Codes gets an entry, with zero if nothing is open for it;
        // codes outside that list are counted in open but get no entry here.
        var counts = HealthRules.Codes.ToDictionary(c => c, c => open.Count(f => f.Code == c));

        // The summary form leaves out the findings and the library list, so no library lookup is
        // made.
        if (summary)
        {
            // Kurzform ohne Befund-Liste.
            return Ok(new
            {
                scanned = data.Scanned,
                running = HealthScanner.Running,
                @checked = data.Checked,
                open = open.Count,
                warn = open.Count(f => f.Level == "warn"),
                counts,
            });
        }

        // The full form lists every finding, ignored ones included and flagged. ignoredCount
        // counts findings, so Ignored keys whose finding no longer exists are not counted. Library
        // ids use the "N" format: 32 hex digits without hyphens.
        return Ok(new
        {
            scanned = data.Scanned,
            seconds = data.Seconds,
            @checked = data.Checked,
            running = HealthScanner.Running,
            progress = HealthScanner.Progress,
            counts,
            ignoredCount = data.Findings.Count - open.Count,
            findings = data.Findings.Select(f => new
            {
                item = f.ItemId, code = f.Code, level = f.Level, text = f.Text, title = f.Title,
                type = f.Type, library = f.Library, posterId = f.PosterId, size = f.Size,
                others = f.Others, ignored = ignored.Contains(f.ItemId + ":" + f.Code),
            }),
            settings = data.Settings,
            libraries = _library.GetUserRootFolder().Children.OfType<MediaBrowser.Controller.Entities.CollectionFolder>()
                .OrderBy(f => f.Name)
                .Select(f => new
                {
                    id = f.Id.ToString("N"), name = f.Name,
                    type = f.CollectionType?.ToString(),
                }),
        });
    }

    /// <summary>Prüfung anstoßen. Läuft schon eine: „läuft schon“, nicht noch einmal.</summary>
    [HttpPost("Scan")]
    public ActionResult<object> Scan()
    {
        // Running is read before Start, so the message reflects the state before this call.
        var already = HealthScanner.Running;
        HealthScanner.Start(_paths, _library, _sources, _logger);
        return Ok(new { ok = true, message = already ? "Die Prüfung läuft schon." : "Die Prüfung läuft. Bei großen Bibliotheken dauert das ein paar Minuten." });
    }

    /// <summary>Schalter und Unterdrückungen speichern.</summary>
    [HttpPost("Settings")]
    public ActionResult<object> SaveSettings([FromBody] HealthSettingsBody body)
    {
        HealthStore.Update(_paths, data =>
        {
            // Replaces the whole settings object: lists the body leaves out become empty, and
            // EveryDays falls back to the DTO default of 7.
            data.Settings = new HealthSettings
            {
                Language = body.Language,
                Off = body.Off ?? new(),
                SkipLibraries = body.SkipLibraries ?? new(),
                EveryDays = body.EveryDays,
            };
            // The return value of the lambda is not used by this caller.
            return 0;
        });
        return Ok(new { ok = true, message = "Gespeichert. Gilt ab der nächsten Prüfung." });
    }

    /// <summary>Einen Befund ausblenden (<c>undo</c> nimmt die Unterdrückung wieder zurück).</summary>
    [HttpPost("Ignore")]
    public ActionResult<object> Ignore([FromBody] HealthItemBody body)
    {
        // Built the same way as the finding keys, with null parts turned into empty strings. For
        // example, Item "abc" with no Code gives "abc:".
        var key = (body.Item ?? string.Empty) + ":" + (body.Code ?? string.Empty);
        HealthStore.Update(_paths, data =>
        {
            // Removing first means ignoring twice leaves one entry, and undo removes it.
            data.Ignored.Remove(key);
            // The key is only stored if a current finding has it, so unknown pairs never enter
            // Ignored.
            if (!body.Undo && data.Findings.Any(f => f.ItemId + ":" + f.Code == key))
                data.Ignored.Add(key);
            return 0;
        });
        // The reply is ok even when nothing changed.
        return Ok(new { ok = true });
    }

    /// <summary>Metadaten und Bilder eines Titels neu laden — ob es hilft, zeigt erst die nächste Prüfung.</summary>
    [HttpPost("Refresh")]
    public ActionResult<object> Refresh([FromBody] HealthItemBody body)
    {
        // Item must parse as a GUID and still resolve to a library item.
        if (!System.Guid.TryParse(body.Item, out var id) || _library.GetItemById(id) is not { } item)
            return Ok(new { ok = false, message = "Diesen Titel gibt es nicht mehr." });
        // Wie „Metadaten aktualisieren“ im Admin-UI, ohne alles zu ersetzen.
        _providers.QueueRefresh(item.Id, new MetadataRefreshOptions(new DirectoryService(_fileSystem))
        {
            MetadataRefreshMode = MediaBrowser.Controller.Providers.MetadataRefreshMode.FullRefresh,
            ImageRefreshMode = MediaBrowser.Controller.Providers.MetadataRefreshMode.FullRefresh,
            ReplaceAllMetadata = false,
            ReplaceAllImages = false,
            EnableRemoteContentProbe = true,
        }, MediaBrowser.Controller.Providers.RefreshPriority.High);
        // QueueRefresh only queues the work at high priority, so this reply is sent before the
        // refresh runs.
        return Ok(new { ok = true, message = "Wird neu geladen. Ob es geholfen hat, zeigt die nächste Prüfung." });
    }

    /// <summary>Befund als Meldung in die Wunschliste übernehmen. Liegt schon eine offene Meldung
    /// zum Titel: nichts doppelt.</summary>
    [HttpPost("Issue")]
    public ActionResult<object> Issue([FromBody] HealthItemBody body)
    {
        // The finding is looked up by exact item and code regardless of ignore state, so an
        // ignored finding can still be turned into an issue.
        var finding = HealthStore.Read(_paths).Findings.FirstOrDefault(f => f.ItemId == body.Item && f.Code == body.Code);
        if (finding is null || !System.Guid.TryParse(finding.ItemId, out var id) || _library.GetItemById(id) is not { } item)
            return Ok(new { ok = false, message = "Diesen Befund gibt es nicht mehr." });
        // The user id is normalised to "N" format; a missing claim or one that is not a GUID
        // leaves it empty.
        var me = User.FindFirst("Jellyfin-UserId")?.Value;
        var user = System.Guid.TryParse(me, out var uid) ? uid.ToString("N") : string.Empty;
        var name = User.Identity?.Name ?? "Admin";
        // Example: "language" becomes "audio", "imagesubs" becomes "subtitle", and "codec",
        // "short" or "noruntime" become "video". Any other code becomes "other".
        var kind = finding.Code == "language" ? "audio"
            : finding.Code == "imagesubs" ? "subtitle"
            : finding.Code is "codec" or "short" or "noruntime" ? "video"
            : "other";
        // The lambda returns false if the title already has an open issue and true after adding
        // one; saved decides both the reply and the ignore step below.
        var saved = WishIssueStore.Update(_paths, list =>
        {
            // The duplicate check is by item only, so a second finding on the same title is
            // refused while an issue with status "open" or "working" exists.
            if (list.Any(i => i.ItemId == finding.ItemId && i.Status is "open" or "working")) return false;
            // The title is cut to 200 characters, and any item that is not an Episode is filed as
            // "Movie".
            list.Add(new WishIssue
            {
                UserId = user, UserName = name, ItemId = finding.ItemId, PosterId = finding.PosterId,
                Title = finding.Title.Length > 200 ? finding.Title[..200] : finding.Title,
                Type = item is MediaBrowser.Controller.Entities.TV.Episode ? "Episode" : "Movie",
                Kind = kind,
                Message = "Bibliotheks-Gesundheit: " + finding.Text,
            });
            return true;
        });
        // Übernommene Meldung: der Befund zählt nicht mehr als offen.
        if (saved) HealthStore.Update(_paths, d =>
        {
            // This runs only when the issue was saved, so a refused issue leaves the finding open;
            // the Contains check stops a duplicate key.
            var key = finding.ItemId + ":" + finding.Code;
            if (!d.Ignored.Contains(key)) d.Ignored.Add(key);
            return 0;
        });
        // ok mirrors saved.
        return Ok(new { ok = saved, message = saved ? "Als Meldung übernommen (Wunschliste → Probleme)." : "Zu diesem Titel gibt es schon eine offene Meldung." });
    }
}
