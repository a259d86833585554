/*
 * Shares this server's live TV with paired peer servers and imports the live TV that peers share
 * back. On the sending side, Own drops channels that came from peers and SharedWith narrows the
 * rest by share mode and exclusions; GuideFor, ImageFile and ServeAsync answer a peer's guide,
 * image and stream requests from that list. On the receiving side, SyncAsync walks the instances
 * and calls Fetch, which writes a per-peer JSON channel list and M3U playlist, registers an m3u
 * tuner host, then calls FetchGuide to store the XMLTV guide and its images and register an xmltv
 * listing provider. Remove undoes all of this. Imported channels are recognised by an ExternalId
 * prefix of "m3u_" plus the MD5 of the playlist path, built the same way in ForeignPrefixes,
 * SourceOf and HasPrograms, so changing FileOf changes that link.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Jellyfin.Data.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.MediaInfo;
using MediaBrowser.Model.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public sealed partial class MultiLiveTvService
{
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly IMediaSourceManager _media;
    private readonly ITunerHostManager _tuners;

    private readonly IServerConfigurationManager _config;
    private readonly ILogger<MultiLiveTvService> _logger;

    private readonly IListingsManager _listings;

    private readonly ITaskManager _tasks;
    // Obergrenze je Prüflauf. Wer mehr an Kanallogos hat, bekommt den Rest im
    // nächsten Lauf: vom ersten Lauf an bleibt das Aufschalten schnell, und der
    // Zulauf gegen den Spitzenserver bleibt auch bei großen Sendergruppen unter
    // der Schwelle, ab der er Abfragen einzeln drosselt.
    public const int MaxImageDownloads = 400;
    /// <summary>
    /// KeepGuideFresh queues a guide refresh only when no program on an own channel ends later than
    /// now plus this reserve.
    /// </summary>
    public static readonly TimeSpan GuideReserve = TimeSpan.FromHours(6);
    /// <summary>
    /// Minimum gap between two refreshes that KeepGuideFresh queues itself.
    /// </summary>
    public static readonly TimeSpan GuideKickPause = TimeSpan.FromHours(2);
    // Unveränderte Logos werden nicht bei jedem Prüflauf erneut angefordert.
    public static readonly TimeSpan ImageMaxAge = TimeSpan.FromDays(7);
    /// <summary>
    /// Per-peer minimum gap between two repair re-imports in FetchGuide, so a guide that Jellyfin
    /// keeps failing to load does not queue a refresh on every sync.
    /// </summary>
    public static readonly TimeSpan GuideRepairPause = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Holds the time of the last repair re-import for each instance id, read and written only in
    /// FetchGuide.
    /// </summary>
    private readonly ConcurrentDictionary<string,DateTime> _guideRepaired =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Used both for parsing the channel list a peer sends and for writing and re-reading the
    /// stored JSON file, so both use camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Both start at MinValue so the first KeepGuideFresh call passes both throttles.
    /// </summary>
    private DateTime _guideChecked = DateTime.MinValue;
    private DateTime _guideKicked = DateTime.MinValue;

    public MultiLiveTvService(IApplicationPaths paths, ILibraryManager library,
        IMediaSourceManager media, ITunerHostManager tuners,
        IServerConfigurationManager config, ILogger<MultiLiveTvService> logger,
        IListingsManager listings, ITaskManager tasks)
    {
        _listings = listings;
        _tasks = tasks;
        _paths = paths;
        _library = library;
        _media = media;
        _tuners = tuners;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// One file per peer and extension: ".json" is the received channel list, ".m3u" the playlist
    /// for the tuner, and ".xml" the guide for the listing provider. The ".m3u" path also feeds the
    /// MD5 ExternalId prefix.
    /// </summary>
    private string FileOf(string instance, string extension)
        => Path.Combine(_paths.PluginConfigurationsPath, "BetterJellyfin",
            "livetv-" + MultiMapping.MediaKey(instance) + extension);

    // Alle Livekanäle dieser Anlage.
    public List<MultiLiveChannel> Local()
        => _library.GetItemList(new InternalItemsQuery { IncludeItemTypes = [BaseItemKind.LiveTvChannel], Recursive = true })
            .OfType<LiveTvChannel>()
            .Select(c => new MultiLiveChannel
            {
                Id = c.Id.ToString("N"),
                Name = c.Name ?? string.Empty,
                Number = c.Number ?? string.Empty,
                Logo = LocalImage(c) is not null,
            })
            .OrderBy(c => double.TryParse(c.Number, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                ? n : double.MaxValue)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    // Fremde Kanäle erkennt man auf zwei Wegen: an der ExternalId mit dem
    // Präfix des M3U-Tuners einer Gegenstelle (“m3u_<Kennung>…”) oder an Name
    // und Nummer eines von einer Gegenstelle empfangenen Kanals.
    private List<string> ForeignPrefixes(MultiData data)
        => data.Instances.Where(i => i.LiveTunerId.Length > 0 || i.ImportLiveTv)
            .Select(i => "m3u_" + FileOf(i.Id, ".m3u").GetMD5().ToString("N")).ToList();

    /// <summary>
    /// A channel is foreign if its ExternalId starts with any peer prefix, ignoring case, or if its
    /// "Name|Number" key appears in a received list. For example, name "News" and number "5" give
    /// the key "News|5", so an own channel with exactly that name and number is also treated as
    /// foreign.
    /// </summary>
    private bool Foreign(LiveTvChannel channel, IReadOnlyCollection<string> prefixes,
        IReadOnlyCollection<string> names)
    {
        var external = channel.ExternalId;
        if (external is { Length: > 0 }
            && prefixes.Any(p => external.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return true;
        // Null name or number become empty strings, matching how the keys in Own are joined.
        return names.Contains((channel.Name ?? string.Empty) + "|" + (channel.Number ?? string.Empty));
    }

    // Die eigenen, ohne die übernommenen: sonst käme jede Leitung doppelt herum.
    public List<MultiLiveChannel> Own()
    {
        var data = MultiStore.Read(_paths);
        var prefixes = ForeignPrefixes(data);
        // Keys come from every instance's stored list, whether or not the instance is still
        // importing.
        var names = data.Instances.SelectMany(i => Received(i.Id))
            .Select(c => c.Name + "|" + c.Number).ToHashSet(StringComparer.Ordinal);
        // The foreign set is built from library ids in "N" format, the same format Local uses, so
        // the comparison below matches.
        var foreign = _library.GetItemList(new InternalItemsQuery { IncludeItemTypes = [BaseItemKind.LiveTvChannel], Recursive = true })
            .OfType<LiveTvChannel>().Where(c => Foreign(c, prefixes, names))
            .Select(c => c.Id.ToString("N")).ToHashSet(StringComparer.Ordinal);
        return Local().Where(c => !foreign.Contains(c.Id)).ToList();
    }

    /// <summary>
    /// Returns a short code for why a peer sees no channels: "off" when sharing is disabled for it,
    /// "excluded" when own channels exist, "foreign" when only imported channels exist, and "none"
    /// when there are no live channels at all.
    /// </summary>
    public string EmptyReason(MultiInstance peer)
    {
        MultiStore.Read(_paths);
        if (!peer.ShareLiveTv)
            return "off";
        if (Own().Count > 0)
            return "excluded";
        return Local().Count > 0 ? "foreign" : "none";
    }

    public (string Instance, string Id)? SourceOf(LiveTvChannel channel)
    {
        // Der Pfad ist maßgeblich.
        if (MultiLiveTv.SourceOfPath(channel.Path) is { } found)
            return found;

        // Only instances that import or still hold a tuner id can own a playlist, so only their
        // prefixes are checked.
        var prefixes = new List<(string Instance, string Prefix)>();
        foreach (var inst in MultiStore.Read(_paths).Instances
            .Where(i => i.LiveTunerId.Length > 0 || i.ImportLiveTv))
        {
            prefixes.Add((inst.Id, "m3u_" + FileOf(inst.Id, ".m3u").GetMD5().ToString("N")));
        }

        // The ExternalId prefix picks the peer, and the name and number then pick the peer's
        // channel id from that peer's stored list. The first instance with a match wins.
        foreach (var (instance, prefix) in prefixes)
        {
            var external = channel.ExternalId;
            if (external is not { Length: > 0 } || !external.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            // Name and number must match exactly and case-sensitively. A missing name or number
            // counts as empty.
            var match = Received(instance).Find(c => c.Name == (channel.Name ?? string.Empty) && c.Number == (channel.Number ?? string.Empty));
            if (match is not null)
            {
                return (instance, match.Id);
            }
        }
        // Null when neither the path nor any prefix and name match ties the channel to a peer.
        return null;
    }

    /// <summary>
    /// Returns the primary image path only when it is a local file that exists. A remote URL, a
    /// missing file or one of the caught errors all give null.
    /// </summary>
    private static string? LocalImage(BaseItem item)
    {
        try
        {
            var info = item.GetImageInfo(ImageType.Primary, 0);
            var path = info is { IsLocalFile: true } ? info.Path : null;
            return path is { Length: > 0 } && File.Exists(path) ? path : null;
        }
        catch (Exception err) when (err is IOException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    // Welches Logo die Gegenstelle bekommen darf: ein Kanallogo nur für einen
    // geteilten Kanal, ein Sendungslogo nur, wenn die Sendung auf einem geteilten
    // Kanal läuft, und ein Serien- oder Filmlogo nur, wenn der Titel auf einem
    // geteilten Kanal ausgestrahlt wird.
    public string? ImageFile(MultiInstance peer, string id)
    {
        // An id that is not a Guid or not a library item gives null.
        if (!Guid.TryParse(id, out var guid) || _library.GetItemById(guid) is not { } item)
            return null;
        var channels = SharedWith(peer);
        // Channels use their own id and programs use the channel they air on. Every other item
        // gets Guid.Empty and goes through the series or movie check below.
        var channel = item switch
        {
            LiveTvChannel c => c.Id,
            LiveTvProgram p => p.ChannelId,
            _ => Guid.Empty,
        };
        if (channel == Guid.Empty)
        {
            // Shared channel ids that do not parse as a Guid are dropped.
            var owned = channels.Select(c => Guid.TryParse(c.Id, out var g) ? g : Guid.Empty)
                .Where(g => g != Guid.Empty).ToArray();
            // Only a named Series or Movie can pass, and only when at least one channel is shared.
            if (item is not (Series or Movie) || owned.Length == 0 || string.IsNullOrEmpty(item.Name))
                return null;
            // Limit 1 because only existence matters: the poster is served if any program with the
            // same name is on a shared channel.
            var airs = _library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.LiveTvProgram],
                ChannelIds = owned,
                Name = item.Name,
                Limit = 1,
                DtoOptions = new DtoOptions(false),
            });
            if (airs.Count == 0)
                return null;
        }
        else if (!channels.Exists(c => c.Id == channel.ToString("N")))
        {
            // A channel or program whose channel is not shared with this peer gives null.
            return null;
        }
        var file = LocalImage(item);
        // Even an allowed image is withheld when the file is larger than MultiLiveTv.MaxImageBytes
        // at the time of the call.
        return file is not null && new FileInfo(file).Length <= MultiLiveTv.MaxImageBytes ? file : null;
    }

    public string GuideFor(MultiInstance peer)
    {
        var channels = SharedWith(peer);
        // Channel ids that are not Guids are dropped. With none left, the guide is built from the
        // channels and no programs.
        var owned = channels.Select(c => Guid.TryParse(c.Id, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty).ToArray();
        var programs = new List<MultiLiveProgram>();
        if (owned.Length > 0)
        {
            // The window holds programs that have not ended yet and start within
            // MultiLiveTv.GuideDays, capped at MultiLiveTv.MaxGuidePrograms items.
            var now = DateTime.UtcNow;
            var query = new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.LiveTvProgram],
                ChannelIds = owned,
                MinEndDate = now,
                MaxStartDate = now.AddDays(MultiLiveTv.GuideDays),
                Limit = MultiLiveTv.MaxGuidePrograms,
                DtoOptions = new DtoOptions(false),
            };
            // Poster lookups are cached for this one call, so a title that airs many times costs
            // one library query.
            var posters = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in _library.GetItemList(query).OfType<LiveTvProgram>().OrderBy(p => p.StartDate))
            {
                // Programs without an end date are left out.
                if (p.EndDate is not { } end)
                    continue;
                // The added "Movie", "Sports", "News" and "Kids" entries are the same names
                // FetchGuide sets as category lists on the receiving listing provider, so the
                // flags survive the trip through XMLTV.
                var categories = (p.Genres ?? []).ToList();
                if (p.IsMovie) categories.Add("Movie");
                if (p.IsSports) categories.Add("Sports");
                if (p.IsNews) categories.Add("News");
                if (p.IsKids) categories.Add("Kids");
                programs.Add(new MultiLiveProgram
                {
                    Channel = p.ChannelId.ToString("N"),
                    Start = p.StartDate,
                    End = end,
                    Title = p.Name ?? string.Empty,
                    Episode = p.EpisodeTitle ?? string.Empty,
                    Overview = p.Overview ?? string.Empty,
                    Categories = categories,
                    Year = p.ProductionYear,
                    Season = p.ParentIndexNumber,
                    Number = p.IndexNumber,
                    Rating = p.OfficialRating ?? string.Empty,
                    Image = ProgramImage(p, posters),
                    Series = p.IsSeries,
                    Repeat = p.IsRepeat,
                    Premiere = p.IsPremiere,
                    Live = p.IsLive,
                });
            }
        }
        // The channels are passed even when no programs were found.
        return MultiLiveTv.GuideXml(channels, programs);
    }

    /// <summary>
    /// Returns an image reference for one program, or an empty string when there is none.
    /// </summary>
    private string ProgramImage(LiveTvProgram program, Dictionary<string,string> posters)
    {
        try
        {
            if (program.GetImageInfo(ImageType.Primary, 0) is { Path: { Length: > 0 } } exact)
            {
                return exact.IsLocalFile
                    ? File.Exists(exact.Path) ? "bjimg://" + program.Id.ToString("N") : string.Empty
                    : exact.Path;
            }
            // Without a title there is no series or movie to borrow a poster from.
            if ((program.Name ?? string.Empty) is not { Length: > 0 } name)
            {
                return string.Empty;
            }
            // The "m|" or "s|" prefix keeps a movie and a series with the same title apart in the
            // cache.
            var key = (program.IsMovie ? "m|" : "s|") + name;
            if (!posters.TryGetValue(key, out var cached))
            {
                var kind = program.IsMovie ? BaseItemKind.Movie : BaseItemKind.Series;
                // Up to five items with that exact name are fetched, and the first one with a
                // local image is used.
                var match = _library.GetItemList(new InternalItemsQuery
                {
                    IncludeItemTypes = [kind], Name = name, Recursive = true,
                    Limit = 5, DtoOptions = new DtoOptions(false),
                })
                    .FirstOrDefault(i => LocalImage(i) is not null);
                // Misses are cached as empty too, so a title without a poster is not queried again
                // in the same guide.
                posters[key] = cached = match is null ? string.Empty : "bjimg://" + match.Id.ToString("N");
            }
            return cached;
        }
        catch (Exception err) when (err is IOException or ArgumentException or InvalidOperationException)
        {
            // Any of the caught errors means no image for this program, not a failed guide.
            return string.Empty;
        }
    }

    /// <summary>
    /// Images sit under DataPath rather than the plugin configuration folder, one subfolder per
    /// peer.
    /// </summary>
    private string ImageDir(string instance)
        => Path.Combine(_paths.DataPath, "betterjellyfin-liveimages", MultiMapping.MediaKey(instance));

    // Logos der Gegenstelle für ihr Programm ablegen. Frische Dateien bleiben,
    // ältere werden erneuert; was nicht mehr gebraucht wird, fällt nach drei Tagen weg.
    private async Task<Dictionary<string, string>> StoreImagesAsync(MultiData data, MultiInstance inst,
        List<string> ids, CancellationToken token)
    {
        // Maps each image id to a stored file. Ids with no file are left out, and FetchGuide
        // passes the map to LocalizeImages.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var dir = ImageDir(inst.Id);
        try
        {
            Directory.CreateDirectory(dir);
            // Files are keyed by name without extension, because the extension depends on the
            // content type of the download. Unfinished ".tmp" files are ignored, and if one id has
            // several extensions the first file found is kept.
            var existing = Directory.EnumerateFiles(dir)
                .Where(f => !f.EndsWith(".tmp", StringComparison.Ordinal))
                .GroupBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var wanted = ids.ToHashSet(StringComparer.Ordinal);
            var now = DateTime.UtcNow;
            // Counts download attempts, not successes, so failed downloads also use up the
            // MaxImageDownloads budget.
            var fetched = 0;
            foreach (var id in ids)
            {
                existing.TryGetValue(id, out var have);
                // A file younger than ImageMaxAge is reused without any request.
                if (have is not null && now - File.GetLastWriteTimeUtc(have) < ImageMaxAge)
                {
                    result[id] = have;
                    continue;
                }
                string? file = null;
                // Once the budget is spent, further ids keep their old file if they have one and
                // are otherwise left out until a later run.
                if (fetched < MaxImageDownloads)
                {
                    fetched++;
                    file = await DownloadImageAsync(data, inst, id, dir, token).ConfigureAwait(false);
                }
                if (file is not null)
                {
                    // A new file with a different extension replaces the old one. For example,
                    // "x.png" is deleted when the new download is saved as "x.jpg".
                    if (have is not null && !string.Equals(have, file, StringComparison.Ordinal))
                        File.Delete(have);
                    result[id] = file;
                }
                else if (have is not null)
                {
                    // A failed download keeps the stale file rather than dropping the image.
                    result[id] = have;
                }
            }
            // Files whose id was not asked for this time are deleted only after three days without
            // being rewritten.
            foreach (var (id, file) in existing)
            {
                if (!wanted.Contains(id) && now - File.GetLastWriteTimeUtc(file) > TimeSpan.FromDays(3))
                    File.Delete(file);
            }
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            // An error ends the loop early and the ids stored so far are still returned.
            _logger.LogWarning(err, "Better-Jellyfin: Bilder des Fernsehprogramms konnten nicht gespeichert werden");
        }
        return result;
    }

    /// <summary>
    /// Returns the saved file path, or null when the peer gives no usable image.
    /// </summary>
    private async Task<string?> DownloadImageAsync(MultiData data, MultiInstance inst, string id, string dir,
        CancellationToken token)
    {
        using var upstream = await MultiClient.OpenStreamAsync(_paths, data, inst, HttpMethod.Get,
            "/BetterJellyfin/Multi/Peer/LiveImage/" + id, string.Empty, token, null).ConfigureAwait(false);
        // Rejects no response, a non-success status, a declared length over
        // MultiLiveTv.MaxImageBytes, or a content type that MultiLiveTv.ImageExtension does not
        // map to an extension.
        if (upstream is null || !upstream.IsSuccessStatusCode
            || upstream.Content.Headers.ContentLength > MultiLiveTv.MaxImageBytes
            || MultiLiveTv.ImageExtension(upstream.Content.Headers.ContentType?.MediaType) is not { } extension)
            return null;
        var file = Path.Combine(dir, id + extension);
        // Writing to ".tmp" first keeps a partial download out of the final name, and
        // StoreImagesAsync skips ".tmp" files.
        var temp = file + ".tmp";
        long total = 0;
        await using (var from = await upstream.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        await using (var to = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var chunk = new byte[81920];
            int read;
            while ((read = await from.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
            {
                total += read;
                // The size is also checked while reading, because a response may not declare its
                // length.
                if (total > MultiLiveTv.MaxImageBytes)
                    break;
                await to.WriteAsync(chunk.AsMemory(0, read), token).ConfigureAwait(false);
            }
        }
        // An empty body or one over the limit discards the temp file.
        if (total == 0 || total > MultiLiveTv.MaxImageBytes)
        {
            File.Delete(temp);
            return null;
        }
        // The move overwrites a file with the same name from an earlier download.
        File.Move(temp, file, true);
        return file;
    }

    /// <summary>
    /// Deletes the files in CachePath/xmltv whose names start with the provider id, so the next
    /// guide refresh cannot use a cached copy of the old guide.
    /// </summary>
    private void DropGuideCache(string providerId)
    {
        // An empty id would turn the pattern into "*" and delete every file in the folder.
        if (providerId.Length == 0)
            return;
        try
        {
            var dir = Path.Combine(_paths.CachePath, "xmltv");
            if (!Directory.Exists(dir))
                return;
            foreach (var file in Directory.EnumerateFiles(dir, providerId + "*"))
                File.Delete(file);
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogDebug(err, "Better-Jellyfin: Programm-Cache konnte nicht gelöscht werden");
        }
    }

    // Ob die übernommenen Kanäle einer Gegenstelle in Jellyfin noch Sendungen haben.
    private bool HasPrograms(MultiInstance inst)
    {
        // Same prefix as in ForeignPrefixes, so it picks out exactly this peer's imported
        // channels.
        var prefix = "m3u_" + FileOf(inst.Id, ".m3u").GetMD5().ToString("N");
        var channels = _library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [BaseItemKind.LiveTvChannel],
            Recursive = true,
            DtoOptions = new DtoOptions(false),
        })
            .OfType<LiveTvChannel>()
            .Where(c => c.ExternalId is { Length: > 0 } external
                && external.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Id).ToArray();
        // With no imported channels there is nothing to repair, so this counts as having programs.
        if (channels.Length == 0)
            return true;
        // True if at least one imported program has not yet ended.
        return _library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [BaseItemKind.LiveTvProgram],
            ChannelIds = channels,
            MinEndDate = DateTime.UtcNow,
            Limit = 1,
            DtoOptions = new DtoOptions(false),
        }).Count > 0;
    }

    // Holt das Programm der Gegenstelle, legt bei Bedarf den Programmanbieter an
    // und stößt das Einlesen an, wenn sich etwas geändert hat oder Sendungen fehlen.
    private async Task<int?> FetchGuide(MultiData data, MultiInstance inst, string tuner, string name,
        string baseUrl, string key, CancellationToken token)
    {
        // The download goes to ".tmp" first and only replaces the stored guide once it has been
        // read and checked.
        var file = FileOf(inst.Id, ".xml");
        var temp = file + ".tmp";
        try
        {
            using var upstream = await MultiClient.OpenStreamAsync(_paths, data, inst, HttpMethod.Get,
                "/BetterJellyfin/Multi/Peer/LiveGuide", string.Empty, token, null).ConfigureAwait(false);
            // Over-size responses are rejected early when they declare their length.
            if (upstream is null || !upstream.IsSuccessStatusCode
                || upstream.Content.Headers.ContentLength > MultiLiveTv.MaxGuideBytes)
                return null;
            long total = 0;
            await using (var from = await upstream.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var to = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var chunk = new byte[81920];
                int read;
                while ((read = await from.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // Returning here leaves the stored guide untouched, and the finally block
                    // removes the partial temp file.
                    if (total > MultiLiveTv.MaxGuideBytes)
                        return null;
                    await to.WriteAsync(chunk.AsMemory(0, read), token).ConfigureAwait(false);
                }
            }

            var count = 0;
            // DTDs are refused and no external resolver is used while the peer's XML is parsed.
            using (var reader = XmlReader.Create(temp,
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                var root = false;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                        continue;
                    // The first element must be "tv", otherwise the whole guide is rejected.
                    if (!root)
                    {
                        if (reader.Name != "tv")
                            return null;
                        root = true;
                    }
                    else if (reader.Name == "programme")
                    {
                        // Counts every "programme" element below the root, at any depth.
                        count++;
                    }
                }
            }

            var xml = await File.ReadAllTextAsync(temp, token).ConfigureAwait(false);
            // References are rewritten only when the guide contains any. The rewritten text is
            // written back to the temp file as UTF-8 without a byte order mark.
            if (xml.Contains("bjimg://", StringComparison.Ordinal))
            {
                var images = await StoreImagesAsync(data, inst, MultiLiveTv.ImageIds(xml), token).ConfigureAwait(false);
                await File.WriteAllTextAsync(temp,
                    MultiLiveTv.LocalizeImages(xml, baseUrl, inst.Id, MultiLiveTv.ImageSecret(key, inst.Id), images),
                    new UTF8Encoding(false), token).ConfigureAwait(false);
            }

            // Sizes are compared first, and the bytes only when sizes match. The comparison runs
            // after the image references are rewritten, so a changed image map also counts as a
            // change.
            var changed = !File.Exists(file) || new FileInfo(file).Length != new FileInfo(temp).Length;
            if (!changed)
            {
                var old = await File.ReadAllBytesAsync(file, token).ConfigureAwait(false);
                var fresh = await File.ReadAllBytesAsync(temp, token).ConfigureAwait(false);
                changed = !old.AsSpan().SequenceEqual(fresh);
            }
            File.Move(temp, file, true);

            // The stored provider id counts only while it is still in the "livetv" configuration.
            // Otherwise a new provider is created.
            var id = inst.LiveGuideId;
            var known = id.Length > 0
                && _config.GetConfiguration<LiveTvOptions>("livetv").ListingProviders.Any(p => p.Id == id);
            if (!known)
            {
                // The new provider reads the stored file, applies only to this peer's tuner, and
                // maps the category names GuideFor adds to movie, sports, news and kids.
                var saved = await _listings.SaveListingProvider(new ListingsProviderInfo
                {
                    Type = "xmltv",
                    Path = file,
                    EnableAllTuners = false,
                    EnabledTuners = [tuner],
                    MovieCategories = ["Movie"],
                    SportsCategories = ["Sports"],
                    NewsCategories = ["News"],
                    KidsCategories = ["Kids"],
                }, false, false).ConfigureAwait(false);
                id = saved.Id;
                MultiAudit.Add("livetv.guide", inst.Domain, "Peer/LiveGuide", "ok",
                    $"Programm-Anbieter für {name} angelegt, {count} Sendungen");
            }
            // Saves the provider id and programme count on the instance in the store. The lambda
            // returns 0 only because Update expects a result.
            MultiStore.Update(_paths, d =>
            {
                var item = d.Instances.Find(i => i.Id == inst.Id);
                if (item is not null) { item.LiveGuideId = id; item.LiveGuideCount = count; }
                return 0;
            });

            var now = DateTime.UtcNow;
            // A repair runs only when the guide is unchanged, the provider is known, the guide
            // holds programmes, the pause has passed, and Jellyfin has no current programs on the
            // imported channels. For example, with the last repair 20 minutes ago, the 30-minute
            // pause blocks another one.
            var repair = !changed && known && count > 0
                && (!_guideRepaired.TryGetValue(inst.Id, out var last) || now - last > GuideRepairPause)
                && !HasPrograms(inst);
            if (repair)
            {
                // The time is recorded before queueing, so the next sync within GuideRepairPause
                // skips the repair.
                _guideRepaired[inst.Id] = now;
                _logger.LogInformation("Better-Jellyfin: Programm von {Name} liegt vor ({Count} Sendungen), fehlt aber in Jellyfin – wird neu eingelesen", name, count);
            }
            // A change, a new provider or a repair drops the cached copy and queues "RefreshGuide"
            // if that task is registered.
            if (changed || !known || repair)
            {
                DropGuideCache(id);
                var task = _tasks.ScheduledTasks.FirstOrDefault(t => t.ScheduledTask.Key == "RefreshGuide");
                if (task is not null)
                    _tasks.QueueScheduledTask(task.ScheduledTask, new TaskOptions());
            }
            // The count is returned even when nothing changed. Null means the guide could not be
            // taken over.
            return count;
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException or HttpRequestException
            or XmlException or ArgumentException or InvalidOperationException)
        {
            _logger.LogWarning(err, "Better-Jellyfin: Fernsehprogramm von {Name} konnte nicht übernommen werden", name);
            return null;
        }
        finally
        {
            // Runs on every exit, including the early returns. The temp file may already have been
            // moved, and File.Delete does not throw for a missing file.
            try
            {
                File.Delete(temp);
            }
            catch (Exception err) when (err is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Returns true only when it actually queued a guide refresh.
    /// </summary>
    public bool KeepGuideFresh()
    {
        var now = DateTime.UtcNow;
        // Checks run at most every 15 minutes, and not at all for GuideKickPause after a refresh
        // was queued.
        if (now - _guideChecked < TimeSpan.FromMinutes(15) || now - _guideKicked < GuideKickPause)
            return false;
        // Set before the remaining checks, so a call that finds nothing to do also waits 15
        // minutes.
        _guideChecked = now;
        if (_config.GetConfiguration<LiveTvOptions>("livetv").ListingProviders.Length == 0)
            return false;
        // Only own channels count. Imported channels get their refresh through FetchGuide.
        var ids = Own().Select(c => Guid.TryParse(c.Id, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty).ToArray();
        if (ids.Length == 0)
            return false;
        // Any program ending after now plus GuideReserve means the guide lasts long enough. For
        // example, at 12:00 a program ending at 19:00 stops here, while one ending at 17:00 does
        // not.
        if (_library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [BaseItemKind.LiveTvProgram],
            ChannelIds = ids,
            MinEndDate = now.Add(GuideReserve),
            Limit = 1,
            DtoOptions = new DtoOptions(false),
        }).Count > 0)
            return false;
        var task = _tasks.ScheduledTasks.FirstOrDefault(t => t.ScheduledTask.Key == "RefreshGuide");
        // A refresh that is already running or queued is not queued again.
        if (task is null || task.State != TaskState.Idle)
            return false;
        _guideKicked = now;
        _tasks.QueueScheduledTask(task.ScheduledTask, new TaskOptions());
        MultiAudit.Add("livetv.guide", "system", "Programm", "ok",
            $"Fernsehprogramm reicht keine {GuideReserve.TotalHours} Stunden mehr, Aktualisierung angestoßen");
        _logger.LogInformation("Better-Jellyfin: Fernsehprogramm läuft aus, Aktualisierung angestoßen");
        return true;
    }

    /// <summary>
    /// Builds the list a peer may see: no channels when sharing is off for it, otherwise own
    /// channels narrowed by the global share mode and channel list, then minus the peer's
    /// exclusions and the global block list.
    /// </summary>
    public List<MultiLiveChannel> SharedWith(MultiInstance peer)
    {
        var data = MultiStore.Read(_paths);
        if (!peer.ShareLiveTv)
            return [];
        return MultiLiveTv.Visible(
            MultiLiveTv.ByShareMode(Own(), data.LiveShareMode, data.LiveShareChannels),
            peer.ShareExclude.Concat(data.BlockItems));
    }

    /// <summary>
    /// Title is "Number · Name", or just the name when there is no number. For example, "5" and
    /// "News" give "5 · News".
    /// </summary>
    public List<MultiShareNode> OwnTree()
        => Own().Select(c => new MultiShareNode
        {
            Token = MultiLiveTv.Token(c.Id),
            Title = (c.Number.Length > 0 ? c.Number + " · " : string.Empty) + c.Name,
        }).ToList();

    /// <summary>
    /// Reads the stored list for one peer. A missing or unreadable file gives an empty list.
    /// </summary>
    private List<MultiLiveChannel> Received(string instance)
    {
        try
        {
            var raw = File.ReadAllText(FileOf(instance, ".json"));
            return MultiLiveTv.Clean(JsonSerializer.Deserialize<List<MultiLiveChannel>>(raw, Json));
        }
        catch (Exception err) when (err is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// The outgoing tree lists all own channels, not the SharedWith result, so channels hidden by
    /// share mode or exclusions still appear in it.
    /// </summary>
    public List<MultiShareNode> Tree(MultiInstance inst, bool incoming)
    {
        return (incoming ? Received(inst.Id) : inst.ShareLiveTv ? Own() : [])
            .Select(c => new MultiShareNode
            {
                Token = MultiLiveTv.Token(c.Id),
                Title = (c.Number.Length > 0 ? c.Number + " · " : string.Empty) + c.Name,
            }).ToList();
    }

    public async Task SyncAsync(CancellationToken token)
    {
        var data = MultiStore.Read(_paths);
        // Nothing runs when the store is unreadable, when the feature is disabled, or in
        // "backbone" mode.
        if (data.Unreadable || !data.Enabled || data.Mode == "backbone")
            return;
        // Instances that no longer import but still hold a tuner id are included so their
        // leftovers get removed.
        foreach (var inst in data.Instances.Where(i => i.ImportLiveTv || i.LiveTunerId.Length > 0))
        {
            // Importing switched off, not paired, disabled or revoked: everything imported from
            // this peer is torn down.
            if (!inst.ImportLiveTv || !inst.Paired || !inst.Enabled || inst.Revoked)
            {
                await Remove(inst).ConfigureAwait(false);
            }
            else if (!MultiAlerts.InMaintenance(inst, DateTime.UtcNow))
            {
                // A peer in maintenance is neither fetched nor removed, so its previous import
                // stays as it is.
                await Fetch(data, inst, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Holt die Sender der Gegenstelle, legt Senderliste und Tuner an und übernimmt ihr Programm.</summary>
    private async Task Fetch(MultiData data, MultiInstance inst, CancellationToken token)
    {
        // The label is preferred over the name for the tuner and in messages.
        var name = inst.Label.Length > 0 ? inst.Label : inst.Name;
        var result = await MultiClient.SendAsync(_paths, data, inst, HttpMethod.Get, "/BetterJellyfin/Multi/Peer/LiveChannels", null, token).ConfigureAwait(false);
        if (!result.Ok)
        {
            // A failed request records the error but keeps the previous tuner id and channel
            // count, because Note leaves null values unchanged.
            Note(inst.Id, null, result.Error, null);
            return;
        }

        List<MultiLiveChannel> channels;
        try
        {
            // A JSON null body becomes an empty list.
            channels = MultiLiveTv.Clean(JsonSerializer.Deserialize<List<MultiLiveChannel>>(result.Body, Json) ?? []);
        }
        catch (JsonException)
        {
            Note(inst.Id, null, "Die Gegenseite schickt keine lesbare Senderliste.", null);
            return;
        }

        // Ausgeschlossene Sender dieser Seite kommen gar nicht erst in die Liste.
        channels = channels.Where(c => !inst.ImportIgnore.Contains(MultiLiveTv.Token(c.Id))).ToList();
        // EnsureStreamKey runs inside the store update, so a missing key is created and kept
        // there. The stored value is protected and is unprotected here, with an empty string if
        // that fails.
        var key = MultiSecrets.Unprotect(_paths, MultiStore.Update(_paths, d => EnsureStreamKey(d))) ?? string.Empty;
        var network = _config.GetConfiguration<MediaBrowser.Common.Net.NetworkConfiguration>("network");
        // The local base URL comes from the internal HTTP port and base URL, and is used for the
        // playlist and for the rewritten guide image references.
        var baseUrl = MultiMapping.LocalBase(network.InternalHttpPort, network.BaseUrl);
        Directory.CreateDirectory(Path.GetDirectoryName(FileOf(inst.Id, ".json"))!);
        // The JSON list is written before the playlist, and Received, Own and SourceOf read it
        // back later.
        await File.WriteAllTextAsync(FileOf(inst.Id, ".json"), JsonSerializer.Serialize(channels, Json), token).ConfigureAwait(false);
        await File.WriteAllTextAsync(FileOf(inst.Id, ".m3u"), MultiLiveTv.Playlist(channels, name, baseUrl, inst.Id, key), new UTF8Encoding(false), token).ConfigureAwait(false);

        var tuner = inst.LiveTunerId;
        // The tuner is created again when no id is stored or the stored id is no longer in the
        // "livetv" configuration.
        if (tuner.Length == 0 || !_config.GetConfiguration<LiveTvOptions>("livetv").TunerHosts.Any(t => t.Id == tuner))
        {
            var saved = await _tuners.SaveTunerHost(new TunerHostInfo
            {
                Type = "m3u",
                Url = FileOf(inst.Id, ".m3u"),
                FriendlyName = name,
                Source = "BetterJellyfin",
                AllowStreamSharing = true,
            }, true).ConfigureAwait(false);
            tuner = saved.Id;
            MultiAudit.Add("livetv.tuner", inst.Domain, "Peer/LiveChannels", "ok", $"Tuner für {name} angelegt, {channels.Count} Sender");
        }

        // Clears the error and records tuner and channel count before the guide is fetched, so a
        // guide failure below does not hide that the channels arrived.
        Note(inst.Id, tuner, string.Empty, channels.Count);
        var count = await FetchGuide(data, inst, tuner, name, baseUrl, key, token).ConfigureAwait(false);
        // A failed guide only adds an error. The channels and tuner stay in place.
        if (count is null)
        {
            Note(inst.Id, tuner, "Das Programm der Gegenseite ließ sich nicht übernehmen.", channels.Count);
        }
    }

    /// <summary>
    /// Undoes an import: tuner, listing provider, stored files and images, then clears the
    /// instance's live fields.
    /// </summary>
    private async Task Remove(MultiInstance inst)
    {
        if (inst.LiveTunerId.Length > 0)
            _tuners.DeleteTunerHost(inst.LiveTunerId);
        if (inst.LiveGuideId.Length > 0)
        {
            _listings.DeleteListingsProvider(inst.LiveGuideId);
            MultiStore.Update(_paths, d =>
            {
                var item = d.Instances.Find(i => i.Id == inst.Id);
                if (item is not null) { item.LiveGuideId = string.Empty; item.LiveGuideCount = 0; }
                return 0;
            });
        }
        // These deletes need no existence check, since File.Delete does not throw for a missing
        // file.
        File.Delete(FileOf(inst.Id, ".xml"));
        File.Delete(FileOf(inst.Id, ".m3u"));
        File.Delete(FileOf(inst.Id, ".json"));
        try
        {
            if (Directory.Exists(ImageDir(inst.Id)))
                Directory.Delete(ImageDir(inst.Id), true);
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(err, "Better-Jellyfin: Bilder des Fernsehprogramms konnten nicht gelöscht werden");
        }
        // An empty tuner string, unlike null, overwrites the stored id, and the count is set to 0.
        Note(inst.Id, string.Empty, string.Empty, 0);
        // Awaiting a completed task only keeps the method async. All work above is synchronous.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Null tuner or count keep the stored values, while the error is always overwritten, so
    /// passing an empty string clears it.
    /// </summary>
    private void Note(string id, string? tuner, string error, int? count)
        => MultiStore.Update(_paths, d =>
        {
            var item = d.Instances.Find(i => i.Id == id);
            if (item is not null)
            {
                item.LiveTunerId = tuner ?? item.LiveTunerId;
                item.LiveError = error;
                item.LiveCount = count ?? item.LiveCount;
            }
            return 0;
        });

    /// <summary>
    /// Returns a status code for the caller to send, or null when the response has already been
    /// handled or written.
    /// </summary>
    public async Task<int?> ServeAsync(HttpContext context, MultiInstance peer, string id)
    {
        var token = context.RequestAborted;
        var data = MultiStore.Read(_paths);

        // Checks that the id is a Guid, sharing is on, the channel is excluded neither for this
        // peer nor globally, the item is a live channel, and it is in SharedWith for this peer.
        if (!Guid.TryParse(id, out var guid) || !peer.ShareLiveTv
            || peer.ShareExclude.Contains(MultiLiveTv.Token(guid.ToString("N")))
            || data.BlockItems.Contains(MultiLiveTv.Token(guid.ToString("N")))
            || _library.GetItemById(guid) is not LiveTvChannel channel
            || !SharedWith(peer).Exists(c => c.Id == guid.ToString("N")))
        {
            // A denied channel is logged and answered like a missing one.
            MultiAudit.Add("media.denied", peer.Id, "Peer/LiveStream", "blockiert", id);
            return 404;
        }

        // A HEAD request gets only the content type, without opening the channel.
        if (HttpMethods.IsHead(context.Request.Method))
        {
            context.Response.ContentType = "video/mp2t";
            return null;
        }

        // Holds the opened stream id so the finally block can close it whatever happens.
        string? stream = null;
        try
        {
            var sources = await _media.GetPlaybackMediaSources(channel, null, false, false, token).ConfigureAwait(false);
            var source = sources.FirstOrDefault();
            // A channel with no playback source gives 502.
            if (source is null)
                return 502;
            var opened = await _media.OpenLiveStream(new LiveStreamRequest
            {
                ItemId = channel.Id,
                OpenToken = source.OpenToken,
                EnableDirectPlay = true,
                EnableDirectStream = true
            }, token).ConfigureAwait(false);
            stream = opened.MediaSource.LiveStreamId;
            MultiAudit.Add("stream.start", peer.Id, "Peer/LiveStream", "ok", channel.Name);

            await using (var sink = _media.GetLiveStreamInfo(stream).GetStream())
            {
                context.Response.ContentType = "video/mp2t";
                context.Response.Headers.CacheControl = "no-store";
                // Response buffering is turned off so data reaches the peer as it is read.
                context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
                await MultiLiveTv.PumpAsync(sink, context.Response.Body, MultiLiveTv.LiveIdle, token, 60).ConfigureAwait(false);
            }
            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the peer's request was aborted, so no status is returned.
            return null;
        }
        catch (Exception err) when (err is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // Once headers are sent the status can no longer change, so the connection is aborted.
            // Otherwise 502 is returned.
            _logger.LogWarning(err, "Better-Jellyfin: Sender konnte nicht geöffnet werden");
            MultiAudit.Add("stream.failed", peer.Id, "Peer/LiveStream", "fehler", channel.Name);
            if (context.Response.HasStarted)
            {
                context.Abort();
                return null;
            }
            return 502;
        }
        finally
        {
            // Closes the live stream only if it was opened.
            if (stream is not null)
                await _media.CloseLiveStream(stream).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Creates a key only when none is stored, and returns the stored protected form.
    /// </summary>
    private string EnsureStreamKey(MultiData data)
    {
        if (data.StreamKey.Length == 0)
            data.StreamKey = MultiSecrets.Protect(_paths, MultiSecrets.NewToken());
        return data.StreamKey;
    }
}
