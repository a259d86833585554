/*
 * Serves three authenticated GET endpoints for the multi-server feature: origin labels with logos,
 * live server status, and the source choices for one series. Each call reads the settings fresh
 * from MultiStore. When the feature is off, the result is a small object with enabled or choices
 * set to false. Label text comes from the catalog service and logo checks from the profile
 * service. Status comes from MultiOffline. Series sources come from a library query for episodes,
 * split by whether each path sits under the mirror root.
 */
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>多服归属标识（GET /BetterJellyfin/OriginLabels 取归属文字 + Logo）。</summary>
[ApiController]
[Route("BetterJellyfin")]
[Authorize]
public class MultiLabelsController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly MultiCatalogService _catalog;
    private readonly MultiProfileService _profiles;
    private readonly ILibraryManager _library;

    /// <summary>initializes a new instance of the <see cref="MultiLabelsController"/> class.</summary>
    public MultiLabelsController(IApplicationPaths paths, MultiCatalogService catalog, MultiProfileService profiles, ILibraryManager library)
    {
        _library = library;
        _profiles = profiles;
        _paths = paths;
        _catalog = catalog;
    }

    /// <summary>GET — 归属文字、维护中的服务器与 Logo。</summary>
    [HttpGet("OriginLabels")]
    public ActionResult<object> Get()
    {
        var data = MultiStore.Read(_paths);
        // Labels need both the whole feature and the label option on; otherwise only enabled false
        // is sent.
        if (!data.Enabled || !data.ShowOriginLabels)
        {
            return new { enabled = false };
        }

        // 维护中的服务器名称。
        var inMaintenance = data.Instances.Where(i => i.ShowLabel && MultiAlerts.InMaintenance(i, DateTime.UtcNow)).Select(i => i.Label.Length > 0 ? i.Label : i.Name).ToList();

        // 有 Logo 的服务器：名称 → Id（同名取第一个）。
        var origins = data.Instances.Where(i => i.ShowLabel && _profiles.HasLogo(i.Id)).GroupBy(i => i.Label.Length > 0 ? i.Label : i.Name).ToDictionary(g => g.Key, g => g.First().Id);
        // The display name is Label when non-empty, else Name, so two servers can share a key.
        // Grouping keeps the first Id per name, which stops ToDictionary throwing on duplicates.
        return new
        {
            enabled = true,
            items = _catalog.OriginLabels(),
            also = _catalog.OriginAlso(),
            down = inMaintenance,
            logos = origins,
        };
    }

    /// <summary>GET — 多服状态：离线、部分离线与宕机的服务器及健康检查间隔。</summary>
    [HttpGet("OriginStatus")]
    public ActionResult<object> Status()
    {
        // Status is polled, so caching is turned off and each poll sees the current offline state.
        Response.Headers.CacheControl = "no-store";
        var data = MultiStore.Read(_paths);
        // An unreadable store or an empty instance list is reported the same as disabled.
        if (!data.Enabled || data.Unreadable || data.Instances.Count == 0)
        {
            return new { enabled = false };
        }

        // The every value clamps HealthSeconds to 15 to 3600. For example, 5 becomes 15 and 7200
        // becomes 3600.
        var offline = MultiOffline.Current(_paths, _library);
        return new
        {
            enabled = true,
            version = MultiOffline.Version,
            offline = offline.Offline,
            partial = offline.Partial,
            down = offline.Down,
            every = Math.Clamp(data.HealthSeconds, 15, 3600),
        };
    }

    /// <summary>GET — 该系列分集的来源版本。</summary>
    [HttpGet("SeriesSources/{id}")]
    public ActionResult<object> SeriesSources([FromRoute] Guid id)
    {
        // Non-series ids and series without a presentation key get choices false instead of an
        // error.
        if (!MultiStore.Read(_paths).Enabled || !(_library.GetItemById(id) is MediaBrowser.Controller.Entities.TV.Series series) || string.IsNullOrEmpty(series.PresentationUniqueKey))
        {
            return new { choices = false };
        }

        // Any episode path under this root counts as mirrored, and any other path counts as local.
        var root = MultiCatalogStore.MirrorRoot(_paths);
        var all = _library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [Jellyfin.Data.Enums.BaseItemKind.Episode],
            Recursive = true,
            IsVirtualItem = false,
            // 含替代版本。
            IncludeAlternateVersions = true,
            // 只取本剧。
            SeriesPresentationUniqueKey = series.PresentationUniqueKey,
        }).OfType<MediaBrowser.Controller.Entities.Video>().Where(e => !string.IsNullOrEmpty(e.Path)).ToList();
        bool hasLocal = all.Any(e => !MultiMapping.IsMirrored(e.Path, root));
        // The instance name is the text after the last " - " in a pinned file's name. For example,
        // "Show S01E01 - Den" yields "Den". Names are deduplicated case-insensitively.
        var mirrored = all.Where(e => MultiMapping.IsMirrored(e.Path, root) && VersionMerger.IsPinnedFile(e.Path)).Select(e => Path.GetFileNameWithoutExtension(e.Path)).Select(n => n[(n.LastIndexOf(" - ", StringComparison.Ordinal) + 3)..].Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList();

        // 来源数 = 不同主版本的个数。
        int sourceCount = all.Where(e => e.PrimaryVersionId.HasValue).Select(e => e.PrimaryVersionId!.Value).Distinct().Count();

        // One mirrored source alone gives nothing to choose. Local plus one mirrored, or two
        // mirrored, does.
        bool show = sourceCount > 0 && (mirrored.Count >= 2 || (hasLocal && mirrored.Count >= 1));
        return new { choices = show, local = hasLocal, instances = mirrored, episodes = sourceCount };
    }
}
