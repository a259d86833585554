/*
 * Shares this server's live TV with paired peers and takes in theirs. On the sending side, Own
 * reduces the local channels to those not received from a peer. SharedWith then narrows that set
 * for one peer, and GuideFor, ImageFile and ServeAsync hand out the XMLTV guide, images and an
 * MPEG-TS stream only for channels in that set. On the receiving side, SyncAsync walks every peer
 * that has reception configured: ineligible peers are torn down by Remove, and the rest go to
 * Fetch. FetchGuide downloads a peer's guide into a per-peer file and registers it as an XMLTV
 * listings provider. Per-peer state (tuner id, guide id, counts, error) lives in the shared store
 * and is written through MultiStore.Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.MediaInfo;
using MediaBrowser.Model.Tasks;
using Jellyfin.Data.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Live-TV-Austausch mit den Peers: eigene Sender, Programm und Streams.</summary>
public sealed partial class MultiLiveTvService
{
    /// <summary>
    /// Camel-case options used by Received to read a peer's channel list from its .json file.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Injected services, each assigned once in the constructor and never replaced.
    /// </summary>
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly IMediaSourceManager _media;
    private readonly ITunerHostManager _tuners;
    private readonly IServerConfigurationManager _config;
    private readonly ILogger<MultiLiveTvService> _logger;
    private readonly IListingsManager _listings;
    private readonly ITaskManager _tasks;

    public MultiLiveTvService(
        IApplicationPaths paths,
        ILibraryManager library,
        IMediaSourceManager media,
        ITunerHostManager tuners,
        IServerConfigurationManager config,
        ILogger<MultiLiveTvService> logger,
        IListingsManager listings,
        ITaskManager tasks)
    {
        _paths = paths;
        _library = library;
        _media = media;
        _tuners = tuners;
        _config = config;
        _logger = logger;
        _listings = listings;
        _tasks = tasks;
    }

    /// <summary>
    /// Builds a per-peer file under the plugin configuration folder "BetterJellyfin", named
    /// "livetv-" plus the peer's media key plus the extension. One instance id yields the .m3u,
    /// .xml and .json paths, so ForeignPrefixes and SourceOf can recompute the M3U prefix from the
    /// path alone.
    /// </summary>
    private string FileOf(string instance, string extension) => Path.Combine(
        _paths.PluginConfigurationsPath,
        "BetterJellyfin",
        "livetv-" + MultiMapping.MediaKey(instance) + extension);

    /// <summary>Konfigurierte Live-TV-Sender, nach Nummer.</summary>
    public List<MultiLiveChannel> Local() => _library
        .GetItemList(new InternalItemsQuery { IncludeItemTypes = [BaseItemKind.LiveTvChannel], Recursive = true })
        .OfType<LiveTvChannel>()
        .Select(c => new MultiLiveChannel
        {
            Id = c.Id.ToString("N"),
            Name = c.Name ?? string.Empty,
            Number = c.Number ?? string.Empty,
            Logo = LocalImage(c) is not null,
        })
        .OrderBy(c => double.TryParse(c.Number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : double.MaxValue)
        .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    // Sender, die von anderswoher eingespeist sind, muss man nicht weitergeben: sie haben
    // eine M3U-ExternalId zu einem bekannten Peer-Tuner, oder einen Namen-und-Nummer-Treffer
    // in der Empfangsdatei eingetroffener Sender (Spiegel).
    private List<string> ForeignPrefixes(MultiData data)
    {
        // Only peers with a tuner id or the import flag count. For each, the MD5 of its M3U file
        // path is formatted without dashes and prefixed with "m3u_". A local channel whose
        // ExternalId starts with such a prefix came from that peer's playlist tuner. With no such
        // peers the list is empty and only the name test in Foreign can match.
        return data.Instances
            .Where(i => i.LiveTunerId.Length > 0 || i.ImportLiveTv)
            .Select(i => "m3u_" + FileOf(i.Id, ".m3u").GetMD5().ToString("N"))
            .ToList();
    }

    /// <summary>
    /// Two tests, in order: the ExternalId prefix, then a "name|number" key. A channel "Arte"
    /// numbered "3" is looked up as "Arte|3". A null name or number becomes empty, giving the same
    /// shape as the keys built in Own.
    /// </summary>
    private bool Foreign(LiveTvChannel channel, IReadOnlyCollection<string> prefixes, IReadOnlyCollection<string> names)
    {
        var external = channel.ExternalId;
        // The pattern rejects null and empty ExternalIds before any prefix test, and the prefix
        // comparison ignores case.
        if (external is { Length: > 0 } && prefixes.Any(p => external.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // The fallback catches mirrored channels whose ExternalId carries no known prefix. It
        // matches on exact, case-sensitive name and number, because Own builds the set with
        // ordinal comparison.
        return names.Contains((channel.Name ?? string.Empty) + "|" + (channel.Number ?? string.Empty));
    }

    /// <summary>Eigene Sender zum Weitergeben (ohne Spiegel).</summary>
    public List<MultiLiveChannel> Own()
    {
        // The store is read once and reused for both the prefixes and the received names.
        var data = MultiStore.Read(_paths);
        var prefixes = ForeignPrefixes(data);
        // Names come from every peer's received file, not only from peers that currently have
        // reception on.
        var names = data.Instances.SelectMany(i => Received(i.Id))
            .Select(c => c.Name + "|" + c.Number).ToHashSet(StringComparer.Ordinal);
        // Foreign channel ids are kept in "N" format so they compare directly with the ids Local
        // produces.
        var foreign = _library
            .GetItemList(new InternalItemsQuery { IncludeItemTypes = [BaseItemKind.LiveTvChannel], Recursive = true })
            .OfType<LiveTvChannel>()
            .Where(c => Foreign(c, prefixes, names))
            .Select(c => c.Id.ToString("N"))
            .ToHashSet(StringComparer.Ordinal);
        // Local's ordering, by number and then by name, is kept; foreign channels are only
        // removed.
        return Local().Where(c => !foreign.Contains(c.Id)).ToList();
    }

    /// <summary>Warum ein Peer keine Sender bekommt: "off", "none", "foreign" oder "excluded".</summary>
    public string EmptyReason(MultiInstance peer)
    {
        MultiStore.Read(_paths);
        // "off" takes precedence over every other reason.
        if (!peer.ShareLiveTv)
        {
            return "off";
        }
        // "none" means the server has no live TV channels at all. "foreign" means it has channels,
        // but every one of them was received from a peer.
        if (Own().Count <= 0)
        {
            return Local().Count <= 0 ? "none" : "foreign";
        }
        // Any remaining case yields "excluded"; this method does not itself check what SharedWith
        // returns for the peer.
        return "excluded";
    }

    /// <summary>Sender stammt von einem Multi-Peer?</summary>
    public (string Instance, string Channel)? SourceOf(LiveTvChannel channel)
    {
        // A match from the channel path wins outright; only otherwise are the peers' M3U prefixes
        // tried.
        if (MultiLiveTv.SourceOfPath(channel.Path) is { } p)
        {
            return p;
        }
        // Uses the same peer filter as ForeignPrefixes, so the same prefixes are recognised.
        foreach (var inst in MultiStore.Read(_paths).Instances.Where(i => i.LiveTunerId.Length > 0 || i.ImportLiveTv))
        {
            var prefix = "m3u_" + FileOf(inst.Id, ".m3u").GetMD5().ToString("N");
            var external = channel.ExternalId;
            if (external is { Length: > 0 } && external.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // A prefix match alone is not enough. The peer's own channel id is recovered from
                // its received list by exact name and number. If that fails, the loop goes on to
                // the next peer.
                var received = Received(inst.Id).Find(c =>
                    c.Name == (channel.Name ?? string.Empty)
                    && c.Number == (channel.Number ?? string.Empty));
                if (received is not null)
                {
                    return (inst.Id, received.Id);
                }
            }
        }
        // Null when no path and no peer claims the channel.
        return null;
    }

    // Grenze gegen versehentlich riesige Cover — Sender-Logos sind Kleinbilder.
    private const long MaxImageBytes = 6 * 1024 * 1024;

    // Lokale Datei des Senderlogos; null, wenn es keine gibt.
    private static string? LocalImage(BaseItem item)
    {
        // Only the first primary image is considered, and only when it is a local file that
        // exists. Remote images give null, which is also what sets Logo to false in Local. The
        // listed exceptions are turned into null as well.
        try
        {
            var info = item.GetImageInfo(ImageType.Primary, 0);
            var path = info is { IsLocalFile: true } ? info.Path : null;
            return path is { Length: > 0 } && File.Exists(path) ? path : null;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Bilddatei eines Senders oder einer Sendung für einen Peer — nur bei Sendern,
    /// die mit ihm geteilt sind; null, wenn nicht geteilt, nicht vorhanden oder zu groß.</summary>
    public string? ImageFile(MultiInstance peer, string id)
    {
        // The id must parse as a Guid and resolve to a library item; anything else gives null.
        if (!Guid.TryParse(id, out var guid)
            || _library.GetItemById(guid) is not BaseItem item)
        {
            return null;
        }
        // A program is judged by its channel. Any other item type maps to Guid.Empty and is
        // refused below.
        var channel = item switch
        {
            LiveTvChannel c => c.Id,
            LiveTvProgram p => p.ChannelId,
            _ => Guid.Empty,
        };
        var shared = SharedWith(peer);
        // The comparison uses "N" format because MultiLiveChannel ids are stored that way.
        if (channel == Guid.Empty || !shared.Exists(c => c.Id == channel.ToString("N")))
        {
            return null;
        }
        var path = LocalImage(item);
        // Null covers three cases: no local image, a file larger than MaxImageBytes, or, from the
        // checks above, a channel not shared with this peer.
        return path is null || new FileInfo(path).Length > MaxImageBytes ? null : path;
    }

    /// <summary>Programm der geteilten Sender in den nächsten vier Tagen.</summary>
    public string GuideFor(MultiInstance peer)
    {
        // The shared channels are computed once and used both for the program query and for the
        // channel part of the XML.
        var channels = SharedWith(peer);
        // Ids that do not parse are dropped. If none remain, the query is skipped and the guide
        // lists the channels with no programs.
        var ids = channels
            .Select(c => Guid.TryParse(c.Id, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .ToArray();
        var programs = new List<MultiLiveProgram>();
        if (ids.Length > 0)
        {
            var now = DateTime.UtcNow;
            // The window holds programs that end after now and start before now plus four days. At
            // 12:00, a show running 11:30–12:30 is included, while one ending at 11:59 is not. At
            // most 80,000 items are returned.
            var query = new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.LiveTvProgram],
                ChannelIds = ids,
                MinEndDate = now,
                MaxStartDate = now.AddDays(4),
                Limit = 80000,
                DtoOptions = new DtoOptions(false),
            };
            // Programs are emitted in start order.
            foreach (var program in _library.GetItemList(query).OfType<LiveTvProgram>().OrderBy(p => p.StartDate))
            {
                // A program without an end date cannot be placed in the guide and is skipped.
                if (program.EndDate is not { } end)
                {
                    continue;
                }
                // Genres are extended with the names of the set flags. These names match the
                // MovieCategories, SportsCategories, NewsCategories and KidsCategories that
                // FetchGuide configures on the receiving side, so the flags survive the round
                // trip.
                var categories = (program.Genres ?? Array.Empty<string>()).ToList();
                if (program.IsMovie)
                {
                    categories.Add("Movie");
                }
                if (program.IsSports)
                {
                    categories.Add("Sports");
                }
                if (program.IsNews)
                {
                    categories.Add("News");
                }
                if (program.IsKids)
                {
                    categories.Add("Kids");
                }
                programs.Add(new MultiLiveProgram
                {
                    Channel = program.ChannelId.ToString("N"),
                    Start = program.StartDate,
                    End = end,
                    Title = program.Name ?? string.Empty,
                    Episode = program.EpisodeTitle ?? string.Empty,
                    Overview = program.Overview ?? string.Empty,
                    Categories = categories,
                    Year = program.ProductionYear,
                    Season = program.ParentIndexNumber,
                    Number = program.IndexNumber,
                    Rating = program.OfficialRating ?? string.Empty,
                    Image = ProgramImage(program),
                    Series = program.IsSeries,
                    Repeat = program.IsRepeat,
                    Premiere = program.IsPremiere,
                    Live = program.IsLive,
                });
            }
        }
        // GuideXml renders the shared channels together with the collected programs.
        return MultiLiveTv.GuideXml(channels, programs);
    }

    // Bild einer Sendung. Lokale Datei wird gespiegelt ("bjimg://<itemid>"); fremde URLs
    // bleiben — der Browser holt sie von dort selbst.
    private static string ProgramImage(LiveTvProgram program)
    {
        try
        {
            var info = program.GetImageInfo(ImageType.Primary, 0);
            // A missing image info or an empty path yields an empty string, as do the caught
            // exceptions.
            if (info?.Path is not { Length: > 0 } path)
            {
                return string.Empty;
            }
            return info.IsLocalFile
                ? File.Exists(path) ? "bjimg://" + program.Id.ToString("N") : string.Empty
                : path;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
        {
            return string.Empty;
        }
    }

    // Holt die XMLTV des Peers auf Platte, trägt sie als Programm-Anbieter ein und stößt
    // Jellyfins Programm-Aktualisierung an. Gibt die Zahl der Sendungen zurück; null, wenn
    // nichts übernommen wurde.
    private async Task<int?> FetchGuide(
        MultiData data,
        MultiInstance inst,
        string tuner,
        string name,
        string baseUrl,
        string key,
        CancellationToken token)
    {
        // The download goes to a .tmp file first, and the real file is replaced only after it has
        // passed the checks.
        var path = FileOf(inst.Id, ".xml");
        var tmp = path + ".tmp";
        try
        {
            // Requests the peer's guide from "/BetterJellyfin/Multi/Peer/LiveGuide".
            using var response = await MultiClient.OpenStreamAsync(
                    _paths, data, inst, HttpMethod.Get, "/BetterJellyfin/Multi/Peer/LiveGuide", string.Empty, token)
                .ConfigureAwait(false);
            // Rejects a null response, a failure status, or a declared length over 64 MiB
            // (67,108,864 bytes). A missing Content-Length compares false here and is caught by
            // the streaming check instead.
            if (response is null || !response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 64L * 1024 * 1024)
            {
                return null;
            }
            // The running byte count enforces the same 64 MiB cap while streaming, whatever the
            // header claimed. Returning null leaves the partial .tmp for the finally block to
            // delete.
            long bytes = 0;
            var incoming = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            await using (incoming.ConfigureAwait(false))
            {
                await using var target = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                int read;
                while ((read = await incoming.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    bytes += read;
                    if (bytes > 64L * 1024 * 1024)
                    {
                        return null;
                    }
                    await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                }
            }
            // Counts "programme" elements. The first element must be "tv", otherwise the file is
            // rejected, so a document whose root is "html" fails at its first element. DTDs are
            // prohibited and no resolver is set.
            var count = 0;
            using (var reader = XmlReader.Create(tmp, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                var inTv = false;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    if (!inTv)
                    {
                        if (reader.Name != "tv")
                        {
                            return null;
                        }
                        inTv = true;
                    }
                    else if (reader.Name == "programme")
                    {
                        count++;
                    }
                }
            }
            var text = await File.ReadAllTextAsync(tmp, token).ConfigureAwait(false);
            if (text.Contains("bjimg://", StringComparison.Ordinal))
            {
                await File.WriteAllTextAsync(
                        tmp,
                        MultiLiveTv.LocalizeImages(text, baseUrl, inst.Id, MultiLiveTv.ImageSecret(key, inst.Id)),
                        new System.Text.UTF8Encoding(false),
                        token)
                    .ConfigureAwait(false);
            }
            // The file counts as changed if there is no previous file, if the lengths differ, or
            // if the bytes differ. The comparison runs after the image rewrite, so it compares
            // like with like.
            var changed = !File.Exists(path)
                || new FileInfo(path).Length != new FileInfo(tmp).Length
                || !(await File.ReadAllBytesAsync(path, token).ConfigureAwait(false)).SequenceEqual(await File.ReadAllBytesAsync(tmp, token).ConfigureAwait(false));
            // Overwrites the previous guide. After this the .tmp no longer exists, and the delete
            // in finally has nothing to remove.
            File.Move(tmp, path, true);
            // Den Anbieter nur anlegen, wenn es ihn noch nicht gibt; neu eingelesen wird das
            // Programm nur bei geänderter Datei oder neuem Anbieter.
            var id = inst.LiveGuideId;
            // The stored provider id counts only if it is non-empty and still present in the
            // "livetv" configuration. A provider that was removed there is therefore created
            // again.
            var exists = id.Length > 0
                && _config.GetConfiguration<LiveTvOptions>("livetv").ListingProviders.Any(p => p.Id == id);
            if (!exists)
            {
                // The new provider reads the XMLTV file at the path above, applies to this peer's
                // tuner only, and uses the category names that GuideFor emits.
                var provider = await _listings.SaveListingProvider(new ListingsProviderInfo
                {
                    Type = "xmltv",
                    Path = path,
                    EnableAllTuners = false,
                    EnabledTuners = [tuner],
                    MovieCategories = ["Movie"],
                    SportsCategories = ["Sports"],
                    NewsCategories = ["News"],
                    KidsCategories = ["Kids"],
                }, false, false).ConfigureAwait(false);
                id = provider.Id;
                MultiAudit.Add(
                    "livetv.guide",
                    inst.Domain,
                    "Peer/LiveGuide",
                    "ok",
                    $"Programm-Anbieter für {name} angelegt, {count} Sendungen");
            }
            // The instance is looked up again by id inside the update, and an instance that is no
            // longer present is ignored.
            MultiStore.Update(_paths, d =>
            {
                var target = d.Instances.Find(i => i.Id == inst.Id);
                if (target is not null)
                {
                    target.LiveGuideId = id;
                    target.LiveGuideCount = count;
                }
                return 0;
            });
            // The "RefreshGuide" task is queued only when the file changed or a provider was just
            // created. If no task with that key exists, nothing is queued.
            if (changed || !exists)
            {
                var job = _tasks.ScheduledTasks.FirstOrDefault(t => t.ScheduledTask.Key == "RefreshGuide");
                if (job is not null)
                {
                    _tasks.QueueScheduledTask(job.ScheduledTask, new TaskOptions());
                }
            }
            // The program count is returned even when the file was unchanged.
            return count;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException
            or XmlException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception types are logged and mapped to null; others, including
            // cancellation, propagate to the caller.
            _logger.LogWarning(ex, "Better-Jellyfin: Fernsehprogramm von {Name} konnte nicht übernommen werden", name);
            return null;
        }
        finally
        {
            try
            {
                // Removes the .tmp on every path. The listed IO and access errors are ignored.
                File.Delete(tmp);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Geteilte Sender für genau einen Peer. Gespiegelte Sender kommen nicht in
    /// Betracht: ihre Vergabe liegt beim Besitzer.</summary>
    public List<MultiLiveChannel> SharedWith(MultiInstance peer)
    {
        // Built on Own, so mirrored channels never reach a peer. With sharing off, the result is
        // empty whatever the share mode.
        var data = MultiStore.Read(_paths);
        if (!peer.ShareLiveTv)
        {
            return [];
        }
        // Own is filtered by the global share mode and channel list, then by this peer's
        // exclusions together with the global block list.
        return MultiLiveTv.Visible(
            MultiLiveTv.ByShareMode(Own(), data.LiveShareMode, data.LiveShareChannels),
            peer.ShareExclude.Concat(data.BlockItems));
    }

    /// <summary>Sender-Baum für die Auswahl: ein Token je eigenem Sender.</summary>
    public List<MultiShareNode> OwnTree()
    {
        // Titles read "number · name", so number "3" and name "Arte" give "3 · Arte"; an empty
        // number leaves just the name.
        return Own().Select(c => new MultiShareNode
        {
            Token = MultiLiveTv.Token(c.Id),
            Title = (c.Number.Length > 0 ? c.Number + " · " : string.Empty) + c.Name,
        }).ToList();
    }

    private List<MultiLiveChannel> Received(string instance)
    {
        try
        {
            // A missing file raises an IOException and yields an empty list, as do unreadable JSON
            // and access errors. The deserialized list is passed through Clean before use.
            return MultiLiveTv.Clean(JsonSerializer.Deserialize<List<MultiLiveChannel>>(
                File.ReadAllText(FileOf(instance, ".json")), Json));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Sender-Baum für die Anzeige: was der Peer uns übergibt (incoming),
    /// oder was wir ihm anbieten — eigene Sender, kein Spiegel.</summary>
    public List<MultiShareNode> Tree(MultiInstance inst, bool incoming)
    {
        // The outgoing view shows all of Own when sharing is on. Unlike SharedWith, it applies
        // neither the share mode nor exclusions.
        var channels = incoming ? Received(inst.Id) : (inst.ShareLiveTv ? Own() : []);
        return channels.Select(c => new MultiShareNode
        {
            Token = MultiLiveTv.Token(c.Id),
            Title = (c.Number.Length > 0 ? c.Number + " · " : string.Empty) + c.Name,
        }).ToList();
    }

    /// <summary>Abgleich des Fernsehempfangs mit allen Peers.</summary>
    public async Task SyncAsync(CancellationToken token)
    {
        var data = MultiStore.Read(_paths);
        // Nothing is synced when the store is unreadable, when the feature is disabled, or in
        // "backbone" mode.
        if (data.Unreadable || !data.Enabled || data.Mode == "backbone")
        {
            return;
        }
        // Peers ohne Empfang werden aufgeräumt, solche in Wartung übersprungen.
        foreach (var inst in data.Instances.Where(i => i.ImportLiveTv || i.LiveTunerId.Length > 0))
        {
            // A peer that still has a tuner but lost the import flag, its pairing, its enabled
            // state, or was revoked is torn down here.
            if (!inst.ImportLiveTv || !inst.Paired || !inst.Enabled || inst.Revoked)
            {
                await Remove(inst).ConfigureAwait(false);
                continue;
            }
            // A peer in maintenance keeps its existing tuner and guide untouched.
            if (MultiAlerts.InMaintenance(inst, DateTime.UtcNow))
            {
                continue;
            }
            // Peers are fetched one after another, not in parallel.
            await Fetch(data, inst, token).ConfigureAwait(false);
        }
    }

    // Peer nicht mehr vorhanden/freigegeben, Empfang aus.
    private async Task Remove(MultiInstance inst)
    {
        // Tuner and provider are removed first. The stored guide fields are cleared only when a
        // provider id was set.
        if (inst.LiveTunerId.Length > 0)
        {
            _tuners.DeleteTunerHost(inst.LiveTunerId);
        }
        if (inst.LiveGuideId.Length > 0)
        {
            _listings.DeleteListingsProvider(inst.LiveGuideId);
            MultiStore.Update(_paths, d =>
            {
                var target = d.Instances.Find(i => i.Id == inst.Id);
                if (target is not null)
                {
                    target.LiveGuideId = string.Empty;
                    target.LiveGuideCount = 0;
                }
                return 0;
            });
        }
        // File.Delete does not throw for a missing file, so each of the three files may already be
        // gone.
        File.Delete(FileOf(inst.Id, ".xml"));
        File.Delete(FileOf(inst.Id, ".m3u"));
        File.Delete(FileOf(inst.Id, ".json"));
        // Passing string.Empty rather than null clears the tuner id, because Note keeps the old
        // value only on null.
        Note(inst.Id, string.Empty, string.Empty, 0);
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// A null tuner or count keeps the stored value, while the error is always overwritten.
    /// Note(id, null, "x", null) changes only the error.
    /// </summary>
    private void Note(string id, string? tuner, string? error, int? count) => MultiStore.Update(_paths, d =>
    {
        var target = d.Instances.Find(i => i.Id == id);
        if (target is not null)
        {
            target.LiveTunerId = tuner ?? target.LiveTunerId;
            target.LiveError = error;
            target.LiveCount = count ?? target.LiveCount;
        }
        return 0;
    });

    // Schlüssel für die Sender-Adressen; wird beim ersten Bedarf erzeugt.
    private string EnsureStreamKey(MultiData data)
    {
        // The key is set only on the passed data object; this method does not write the store
        // itself.
        if (data.StreamKey.Length == 0)
        {
            data.StreamKey = MultiSecrets.Protect(_paths, MultiSecrets.NewToken());
        }
        return data.StreamKey;
    }

    /// <summary>Reicht einen geteilten Sender als MPEG-TS an den Peer durch. Gibt einen
    /// Fehlerstatus zurück, oder null, wenn die Antwort bereits geschrieben ist.</summary>
    public async Task<int?> ServeAsync(HttpContext context, MultiInstance peer, string id)
    {
        // Cancelled when the peer disconnects, which ends the pump and any pending open.
        var token = context.RequestAborted;
        var data = MultiStore.Read(_paths);
        // Fast checks before any library lookup: a valid Guid, sharing on, and the channel token
        // neither excluded for this peer nor on the global block list. Each failure is audited and
        // answered with 404.
        if (!Guid.TryParse(id, out var guid)
            || !peer.ShareLiveTv
            || peer.ShareExclude.Contains(MultiLiveTv.Token(guid.ToString("N")))
            || data.BlockItems.Contains(MultiLiveTv.Token(guid.ToString("N"))))
        {
            MultiAudit.Add("media.denied", peer.Id, "Peer/LiveStream", "blockiert", id);
            return 404;
        }
        var channel = _library.GetItemById(guid) as LiveTvChannel;
        // The full SharedWith check also applies the share mode and removes mirrored channels.
        if (channel is null || !SharedWith(peer).Exists(c => c.Id == guid.ToString("N")))
        {
            MultiAudit.Add("media.denied", peer.Id, "Peer/LiveStream", "blockiert", id);
            return 404;
        }
        // HEAD-Anfragen bekommen nur den Inhaltstyp.
        if (Microsoft.AspNetCore.Http.HttpMethods.IsHead(context.Request.Method))
        {
            context.Response.ContentType = "video/mp2t";
            return null;
        }
        // Holds the live stream id once opening has succeeded, so that finally closes exactly the
        // streams that were opened.
        string? opened = null;
        try
        {
            // Only the first playback source is used; if there is none, the peer gets 502.
            var sources = await _media.GetPlaybackMediaSources(channel, null, false, false, token).ConfigureAwait(false);
            var source = sources.FirstOrDefault();
            if (source is null)
            {
                return 502;
            }
            var opening = await _media.OpenLiveStream(new LiveStreamRequest
            {
                ItemId = channel.Id,
                OpenToken = source.OpenToken,
                EnableDirectPlay = true,
                EnableDirectStream = true,
            }, token).ConfigureAwait(false);
            opened = opening.MediaSource.LiveStreamId;
            MultiAudit.Add("stream.start", peer.Id, "Peer/LiveStream", "ok", channel.Name);
            // The stream is disposed when the try block ends, before finally closes the live
            // stream.
            await using var stream = _media.GetLiveStreamInfo(opened).GetStream();
            context.Response.ContentType = "video/mp2t";
            context.Response.Headers.CacheControl = "no-store";
            // Disabling buffering lets TS packets reach the peer as they are produced.
            context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
            await MultiLiveTv.PumpAsync(stream, context.Response.Body, MultiLiveTv.LiveIdle, token, 60).ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException)
        {
            // A cancelled request writes nothing further, and the live stream is still closed in
            // finally.
            return null;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            _logger.LogWarning(ex, "Better-Jellyfin: Sender konnte nicht geöffnet werden");
            MultiAudit.Add("stream.failed", peer.Id, "Peer/LiveStream", "fehler", channel.Name);
            // Once headers are sent the status can no longer change, so the connection is aborted
            // instead of returning 502.
            if (context.Response.HasStarted)
            {
                context.Abort();
                return null;
            }
            return 502;
        }
        finally
        {
            if (opened is not null)
            {
                // Runs on success, failure and cancellation alike, so a live stream is never left
                // open after it was opened here.
                await _media.CloseLiveStream(opened).ConfigureAwait(false);
            }
        }
    }
}
