/*
 * Serves HTTP endpoints for sharing libraries between paired instances. It has anonymous peer
 * endpoints, which answer only a caller that resolves to a paired, enabled, unrevoked instance,
 * and elevated admin endpoints that inspect peers and manage merged and joined libraries. Each
 * request reads the shared state with MultiStore.Read, and every change goes through
 * MultiStore.Update with a callback that edits that state. Create, Join and Leave then write an
 * audit entry and refresh the catalog through MultiCatalogService, so the change shows up before
 * the request answers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

[ApiController]
[Route("BetterJellyfin/Multi")]
public class MultiProfileController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly MultiProfileService _profiles;
    private readonly MultiCatalogService _catalog;
    private readonly MultiStreamService _streams;
    public MultiProfileController(IApplicationPaths paths, ILibraryManager library, MultiProfileService profiles, MultiCatalogService catalog, MultiStreamService streams)
    {
        _streams = streams;
        _paths = paths;
        _library = library;
        _profiles = profiles;
        _catalog = catalog;
    }

    /// <summary>
    /// Finds the peer making this request. It returns null in backbone mode, when the request
    /// carries no string under "bj.multi.peer" in HttpContext.Items, or when the matching instance
    /// is unpaired, revoked or disabled. The peer endpoints below treat null as a refusal.
    /// </summary>
    private MultiInstance? Asker(MultiData d)
    {
        if (d.Mode == "backbone") return null;
        if (HttpContext.Items["bj.multi.peer"] is not string id) return null;
        var i = d.Instances.Find(x => x.Id == id);
        return i != null && i.Paired && !i.Revoked && i.Enabled ? i : null;
    }

    // ── for other instances ──

    [HttpGet("Peer/Profile")]
    [AllowAnonymous]
    public ActionResult<object> PeerProfile()
    {
        var d = MultiStore.Read(_paths);
        var asker = Asker(d);
        if (asker == null) return StatusCode(403);
        return _profiles.Profile(d, asker);
    }

    // Every offer this instance made to its peers. They match it against what they
    // already hold so a library is offered under one name only, not once per sharing client.
    [HttpGet("Peer/Merged")]
    [AllowAnonymous]
    public ActionResult<object> PeerMerged()
    {
        var d = MultiStore.Read(_paths);
        if (Asker(d) == null) return StatusCode(403);
        return _profiles.Offers(d);
    }

    // Poster for an offered title, looked up in this instance's own library.
    [HttpGet("Peer/LibraryImage/{id}")]
    [AllowAnonymous]
    public ActionResult PeerImage([FromRoute] string id)
    {
        var d = MultiStore.Read(_paths);
        var asker = Asker(d);
        // An unidentified caller gets the same 404 as a missing image.
        if (asker == null) return NotFound();
        var file = _profiles.LibraryImageFile(d, asker, id);
        if (file == null) return NotFound();
        // The content type comes from the file's extension.
        return PhysicalFile(file, MimeTypes.GetMimeType(file));
    }

    // ── admin ──

    [HttpGet("Admin/StreamTest/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> StreamTest([FromRoute] string id, CancellationToken token)
    {
        var d = MultiStore.Read(_paths);
        // The stream test needs the instance to be enabled as well as paired and unrevoked.
        var i = d.Instances.Find(x => x.Id == id && x.Paired && x.Enabled && !x.Revoked);
        if (i == null) return new { ok = false, error = "Diese Instanz ist nicht gekoppelt oder ausgeschaltet." };
        return await _streams.TestAsync(d, i, token).ConfigureAwait(false);
    }

    [HttpGet("Admin/Stats")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Stats() => _profiles.Stats(names: true);

    [HttpGet("Admin/Profile/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Profile([FromRoute] string id, CancellationToken token)
    {
        var d = MultiStore.Read(_paths);
        // Unlike the stream test, this lookup ignores Enabled, so an admin can still pull the
        // profile of a disabled peer.
        var i = d.Instances.Find(x => x.Id == id && x.Paired && !x.Revoked);
        if (i == null) return new { ok = false };
        // The linked source cancels when the client aborts or after 10 seconds, whichever comes
        // first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        var p = await _profiles.PullAsync(d, i, cts.Token).ConfigureAwait(false);
        // A null result from PullAsync is reported as ok = false with no stats.
        return new { ok = p != null, profile = p?.Stats };
    }

    [HttpGet("Admin/Merged")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Merged(CancellationToken token)
    {
        var d = MultiStore.Read(_paths);
        var offers = new List<object>();
        // Peers are queried one after another, each with its own 10-second budget, so the total
        // wait grows with the number of peers.
        foreach (var i in d.Instances.Where(x => x.Paired && x.Enabled && !x.Revoked))
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            var list = await _profiles.OffersFrom(d, i, cts.Token).ConfigureAwait(false);
            // A null reply counts as no offers. Offers whose id is already in Joined are dropped,
            // because they are listed under joined instead.
            foreach (var o in (list ?? new List<MultiMergedOffer>()).Where(o => !d.Joined.Exists(j => j.Id == o.Id)))
                offers.Add(new { owner = i.Id, ownerName = i.Name, id = o.Id, name = MultiMerged.CleanName(o.Name), type = o.Type });
        }
        var names = d.Instances.ToDictionary(i => i.Id, i => i.Name, StringComparer.Ordinal);
        // Owners that are not in the instance list fall back to a fixed label instead of a peer
        // name.
        var joined = d.Joined.Select(j => new { id = j.Id, name = j.Name, type = j.Type, owner = j.Owner, ownerName = names.GetValueOrDefault(j.Owner, "dieser Instanz"), libraries = j.Libraries });
        // A folder with no collection type is reported with an empty type string.
        var local = _library.GetVirtualFolders().Select(f => new { id = f.ItemId, name = f.Name, type = f.CollectionType?.ToString() ?? string.Empty });
        return new { joined, local, offers };
    }

    [HttpPost("Admin/Merged")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Create([FromBody] MultiMergedInput input, CancellationToken token)
    {
        var name = MultiMerged.CleanName(input.Name);
        // The name is checked after cleaning, so input that cleans down to nothing is rejected
        // like an empty one.
        if (name.Length == 0 || !MultiMerged.ValidType(input.Type))
            return new { ok = false, error = "Bitte gib einen Namen an und wähle Filme oder Serien." };
        var id = Guid.NewGuid().ToString("N");
        // The new library is stored both as a merged definition and as a joined entry with the
        // same id, so this instance counts as a member of what it created. The callback returns 0
        // only because Update expects a result.
        MultiStore.Update(_paths, d =>
        {
            d.Merged.Add(new MultiMergedLibrary { Id = id, Name = name, Type = input.Type });
            d.Joined.Add(new MultiJoinedLibrary { Id = id, Name = name, Type = input.Type });
            return 0;
        });
        MultiAudit.Add("merged.created", "admin", "Admin/Merged", "ok", name);
        return await Finish(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes the catalog before reporting success. A failing refresh therefore propagates
    /// instead of returning ok.
    /// </summary>
    private async Task<ActionResult<object>> Finish(CancellationToken token)
    {
        await _catalog.RefreshAsync(token).ConfigureAwait(false);
        return new { ok = true };
    }

    [HttpPost("Admin/Merged/Join")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Join([FromBody] MultiJoinInput input, CancellationToken token)
    {
        var name = MultiMerged.CleanName(input.Name);
        if (!Guid.TryParse(input.Id, out var guid) || name.Length == 0 || !MultiMerged.ValidType(input.Type))
            return new { ok = false, error = "Diese Bibliothek gibt es nicht mehr." };
        // The id is normalised to the 32-digit "N" form, so hyphenated or braced input matches the
        // ids stored by Create.
        var id = guid.ToString("N");
        var wanted = MultiMerged.CleanIds(input.Libraries);
        // Keeps only local folders whose collection type equals the requested type
        // (case-insensitive) and whose id was asked for. Any folder with a location under the
        // mirror root is left out.
        var fitting = _library.GetVirtualFolders().Where(f => string.Equals(f.CollectionType?.ToString(), input.Type, StringComparison.OrdinalIgnoreCase) && wanted.Contains(f.ItemId, StringComparer.OrdinalIgnoreCase) && !f.Locations.Any(l => MultiMapping.IsMirrored(l, MultiCatalogStore.MirrorRoot(_paths)))).Select(f => f.ItemId).ToList();
        var removed = new List<string>();
        MultiJoinedLibrary? entry = null;
        var error = MultiStore.Update(_paths, d =>
        {
            // An existing entry is reused. A new one is created only when the named owner is
            // paired and not revoked. Otherwise the error string comes back from Update and
            // nothing is added.
            entry = d.Joined.Find(j => j.Id == id);
            if (entry == null)
            {
                if (d.Instances.Find(i => i.Id == input.Owner && i.Paired && !i.Revoked) == null)
                    return "Diese Instanz gibt es nicht oder sie ist nicht gekoppelt.";
                entry = new MultiJoinedLibrary { Id = id, Name = name, Type = input.Type, Owner = input.Owner };
                d.Joined.Add(entry);
            }
            // Computed before Libraries is overwritten. For example, old [A, B] and fitting [B, C]
            // give removed [A] and new Libraries [B, C].
            removed = entry.Libraries.Except(fitting, StringComparer.OrdinalIgnoreCase).ToList();
            entry.Libraries = fitting;
            return (string?)null;
        });
        if (error != null)
            return new { ok = false, error };
        // entry is always set when Update returned no error.
        _profiles.RemoveContribution(entry!, removed);
        MultiAudit.Add("merged.joined", "admin", "Admin/Merged/Join", "ok", id);
        return await Finish(token).ConfigureAwait(false);
    }

    [HttpPost("Admin/Merged/Leave/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Leave([FromRoute] string id, CancellationToken token)
    {
        var d = MultiStore.Read(_paths);
        var entry = d.Joined.Find(j => j.Id == id);
        if (entry == null) return new { ok = false, error = "Diese Bibliothek gibt es nicht mehr." };
        // LeaveAsync runs on the entry from the earlier read, before the store is changed. Only
        // afterwards are the joined entry and any merged definition with that id removed.
        await _profiles.LeaveAsync(entry).ConfigureAwait(false);
        MultiStore.Update(_paths, d =>
        {
            d.Joined.RemoveAll(j => j.Id == id);
            d.Merged.RemoveAll(m => m.Id == id);
            return 0;
        });
        MultiAudit.Add("merged.left", "admin", "Admin/Merged/Leave", "ok", id);
        // The refresh happens after the store update, so the catalog no longer includes the
        // library that was left.
        await _catalog.RefreshAsync(token).ConfigureAwait(false);
        return new { ok = true };
    }
}
