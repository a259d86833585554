/*
 * Builds this server's profile for paired servers, fetches theirs, and maintains local group
 * libraries for jointly shared libraries. Profile, Offers, Stats and LibraryImageFile answer a
 * peer with the part that is shared with it. PullAsync, OffersFrom and ApplyImage call a peer
 * through MultiClient on fixed paths and validate or cap what comes back. Logos pulled from peers
 * are cached as files in the plugin configuration folder, one per instance. EnsureMergedAsync,
 * RemoveContribution and LeaveAsync find a group library by its folder under the mirror root, so
 * that folder path, not the library name, links a joined library to its virtual folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using MediaBrowser.Controller.Session;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Das Profil eines Servers für gekoppelte Server: Name, Logo, Server-Zahlen und Bilder der
/// geteilten Bibliotheken.
/// </summary>
public sealed class MultiProfileService
{
    /// <summary>
    /// Paths requested on the peer; ImagePath has the library id appended to it.
    /// </summary>
    private const string ProfilePath = "/BetterJellyfin/Multi/Peer/Profile";
    private const string MergedPath = "/BetterJellyfin/Multi/Peer/Merged";
    private const string ImagePath = "/BetterJellyfin/Multi/Peer/LibraryImage/";
    /// <summary>
    /// Upper bound for a downloaded library image, checked against the declared Content-Length and
    /// again while reading.
    /// </summary>
    private const int MaxImageBytes = 5_000_000;

    /// <summary>
    /// Writes camelCase names and reads names in any case, so both sides of a pairing use the same
    /// JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly IUserManager _users;
    private readonly ISessionManager _sessions;
    private readonly ILogger<MultiProfileService> _logger;

    /// <summary>Initializes a new instance of the <see cref="MultiProfileService"/> class.</summary>
    public MultiProfileService(
        IApplicationPaths paths,
        ILibraryManager library,
        IUserManager users,
        ISessionManager sessions,
        ILogger<MultiProfileService> logger)
    {
        _paths = paths;
        _library = library;
        _users = users;
        _sessions = sessions;
        _logger = logger;
    }

    /// <summary>
    /// Holds the cached peer logos and is the fallback target for downloaded library images.
    /// </summary>
    private string Dir() => Path.Combine(_paths.PluginConfigurationsPath, "BetterJellyfin");

    /// <summary>
    /// The file always ends in .img; it holds either decoded image bytes or the text returned by
    /// MultiMerged.DefaultIcon.
    /// </summary>
    private string LogoFile(string instance) => Path.Combine(Dir(), "instance-logo-" + MultiMapping.MediaKey(instance) + ".img");

    /// <summary>Liefert das geholte Logo eines Servers oder null.</summary>
    public byte[]? ReadLogo(string instance) => File.Exists(LogoFile(instance)) ? File.ReadAllBytes(LogoFile(instance)) : null;

    /// <summary>Gibt an, ob ein Server ein geholtes Logo hat.</summary>
    public bool HasLogo(string instance) => File.Exists(LogoFile(instance));

    /// <summary>
    /// Counts items of one kind across the whole library tree, leaving out virtual items.
    /// </summary>
    private int Count(BaseItemKind kind) => _library.GetCount(new InternalItemsQuery
    {
        IncludeItemTypes = [kind],
        Recursive = true,
        IsVirtualItem = false,
    });

    /// <summary>Berechnet die Video-Zahlen dieses Servers neu — nie aus einem Zahlenwert von früher.</summary>
    public MultiServerStats Stats(bool names)
    {
        // Volumes are keyed by the pair (total size, free space), so locations whose drives report
        // the same pair are grouped as one volume listing every library stored on it.
        var volumes = new Dictionary<(long, long), (MultiVolume Info, List<string> Libraries)>();
        foreach (var folder in _library.GetVirtualFolders())
        {
            foreach (var location in folder.Locations)
            {
                try
                {
                    // A location that cannot be opened as a drive throws; that location is logged
                    // at debug level and skipped, and the other locations are still counted.
                    var drive = new DriveInfo(location);
                    var key = (drive.TotalSize, drive.AvailableFreeSpace);
                    if (!volumes.TryGetValue(key, out var volume))
                    {
                        volume = (new MultiVolume { Total = drive.TotalSize, Free = drive.AvailableFreeSpace }, []);
                        volumes[key] = volume;
                    }

                    // A library with several locations on one volume is listed only once for that
                    // volume.
                    if (!volume.Libraries.Contains(folder.Name))
                    {
                        volume.Libraries.Add(folder.Name);
                    }
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
                {
                    _logger.LogDebug(ex, "Better-Jellyfin: Datenträger nicht lesbar");
                }
            }
        }

        // The counter is captured by the Select below and rises as ToList walks the sorted
        // volumes, so numbers follow descending size: with 4 TB and 1 TB drives, the 4 TB one
        // becomes "Datenträger 1".
        var number = 0;
        return new MultiServerStats
        {
            Movies = Count(BaseItemKind.Movie),
            Series = Count(BaseItemKind.Series),
            Episodes = Count(BaseItemKind.Episode),
            Users = _users.GetUsers().Count(),
            Playing = _sessions.Sessions.Count(s => s.NowPlayingItem is not null),
            Volumes = volumes.Values
                .OrderByDescending(v => v.Info.Total)
                .Select(v =>
                {
                    number++;
                    // With names false, library names are replaced by a running number; Profile
                    // passes false, so a peer never sees local library names.
                    v.Info.Label = names ? string.Join(", ", v.Libraries) : "Datenträger " + number.ToString(CultureInfo.InvariantCulture);
                    return v.Info;
                })
                .ToList(),
        };
    }

    /// <summary>
    /// An id that is not a GUID yields null without a library lookup.
    /// </summary>
    private BaseItem? Library(string id) => Guid.TryParse(id, out var guid) ? _library.GetItemById(guid) : null;

    /// <summary>
    /// Liefert die Bilddatei einer Bibliothek — aber nur, wenn sie mit <paramref name="peer"/> geteilt
    /// oder Teil einer gemeinsamen Bibliothek ist und die Datei vorhanden ist.
    /// </summary>
    public string? LibraryImageFile(MultiData data, MultiInstance peer, string id)
    {
        // An id counts as shared when the peer's ShareOut lists it or when any joined library
        // lists it, ignoring case.
        var shared = peer.ShareOut.Contains(id, StringComparer.OrdinalIgnoreCase) ||
            data.Joined.SelectMany(j => j.Libraries).Contains(id, StringComparer.OrdinalIgnoreCase);
        var library = shared ? Library(id) : null;
        var path = library is not null && library.HasImage(ImageType.Primary)
            ? library.GetImagePath(ImageType.Primary, 0)
            : null;
        // Returns a path only when the library is shared, has a primary image and that file exists
        // on disk; otherwise null.
        return path is not null && File.Exists(path) ? path : null;
    }

    /// <summary>Stellt das Profil für <paramref name="peer"/> zusammen — nur der geteilte Teil.</summary>
    public MultiProfileData Profile(MultiData data, MultiInstance peer)
    {
        // Only virtual folders shared out to this peer are described.
        var shared = _library.GetVirtualFolders()
            .Where(f => peer.ShareOut.Contains(f.ItemId, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // With no custom logo and the default logo enabled, three theme colors are sent instead so
        // the peer can build an icon; otherwise the color list is empty.
        var logo = MultiMerged.LogoBytes(Plugin.Instance?.Configuration.LogoData);
        return new MultiProfileData
        {
            Name = data.DisplayName,
            Logo = logo is null ? string.Empty : Convert.ToBase64String(logo),
            LogoColors = logo == null && Plugin.Instance?.Configuration is { UseDefaultLogo: true } config
                ? [config.AccentColor, config.AccentLightColor, config.ButtonColor]
                : [],
            Stats = peer.ShareStats ? Stats(false) : null,
            Images = shared
                .Where(f => Library(f.ItemId) is { } library && library.HasImage(ImageType.Primary))
                .Select(f => new MultiProfileImage { Id = f.ItemId, Type = f.CollectionType?.ToString() ?? string.Empty })
                .ToList(),
        };
    }

    /// <summary>
    /// Stellt die zusammengeführten Bibliotheken als Angebot dar, jeweils mit der ersten beteiligten
    /// Bibliothek dieses Servers, die ein Bild hat.
    /// </summary>
    public List<MultiMergedOffer> Offers(MultiData data) => data.Merged.Select(m => new MultiMergedOffer
    {
        Id = m.Id,
        Name = m.Name,
        Type = m.Type,
        ImageLibrary = data.Joined.Find(j => j.Id == m.Id)?.Libraries.Find(l => Library(l) is { } library && library.HasImage(ImageType.Primary)) ?? string.Empty,
    }).ToList();

    /// <summary>Holt das Profil eines Servers und legt sein Logo ab.</summary>
    public async Task<MultiProfileData?> PullAsync(MultiData data, MultiInstance inst, CancellationToken token)
    {
        var result = await MultiClient.SendAsync(_paths, data, inst, HttpMethod.Get, ProfilePath, null, token).ConfigureAwait(false);
        // Any failed request returns null and leaves the cached logo untouched.
        if (!result.Ok)
        {
            return null;
        }

        MultiProfileData? profile;
        try
        {
            profile = JsonSerializer.Deserialize<MultiProfileData>(result.Body, Json);
        }
        catch (JsonException)
        {
            return null;
        }

        if (profile is null)
        {
            return null;
        }

        // The peer sends bare base64, so it is wrapped in a data-URL prefix before being passed to
        // LogoBytes.
        var logo = profile.Logo.Length > 0 ? MultiMerged.LogoBytes("data:image/x;base64," + profile.Logo) : null;
        // Three outcomes: a decodable logo is stored; an empty logo with usable colors stores the
        // generated icon text; an empty logo without an icon deletes the cache. A non-empty logo
        // that fails to decode keeps the old file.
        if (logo is not null)
        {
            await File.WriteAllBytesAsync(LogoFile(inst.Id), logo, token).ConfigureAwait(false);
        }
        else if (profile.Logo.Length == 0 && MultiMerged.DefaultIcon(profile.LogoColors) is { } icon)
        {
            await File.WriteAllTextAsync(LogoFile(inst.Id), icon, new UTF8Encoding(false), token).ConfigureAwait(false);
        }
        else if (profile.Logo.Length == 0)
        {
            File.Delete(LogoFile(inst.Id));
        }

        return profile;
    }

    // Sucht die Bibliothek, zu der ein Ordner gehört.
    private string? FolderWith(string path, out string name)
    {
        // Picks the first virtual folder with a location matching the path under
        // MultiMapping.SameFolder; name is empty when none matches.
        var folder = _library.GetVirtualFolders().Find(f => f.Locations.Any(l => MultiMapping.SameFolder(l, path)));
        name = folder?.Name ?? string.Empty;
        return folder?.ItemId;
    }

    private async Task ApplyImage(MultiData data, MultiInstance inst, string libraryId, string targetId, CancellationToken token)
    {
        var target = Library(targetId);
        // An existing primary image is never replaced, and the library id must pass ValidItemId
        // before it is put into the request path.
        if (target is null || target.HasImage(ImageType.Primary) || !MultiStreamToken.ValidItemId(libraryId))
        {
            return;
        }

        using var response = await MultiClient.OpenStreamAsync(_paths, data, inst, HttpMethod.Get, ImagePath + libraryId, string.Empty, token).ConfigureAwait(false);
        // A missing Content-Length passes here; the loop below enforces the size limit in that
        // case.
        if (response is null || !response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > MaxImageBytes)
        {
            return;
        }

        await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var chunk = new byte[81_920];
        int read;
        while ((read = await source.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
        {
            // Stops as soon as the total would exceed the limit, e.g. 4,990,000 bytes read plus a
            // 20,000-byte chunk; nothing is written.
            if (memory.Length + read > MaxImageBytes)
            {
                return;
            }

            memory.Write(chunk, 0, read);
        }

        var bytes = memory.ToArray();
        // The detected format decides the file extension; bytes of unrecognised format are
        // dropped.
        var extension = MailImages.Detect(bytes);
        if (extension is null)
        {
            return;
        }

        // The image goes into the library's own folder when it exists on disk, otherwise into the
        // plugin folder.
        var file = Path.Combine(Directory.Exists(target.Path) ? target.Path : Dir(), "folder." + extension);
        await File.WriteAllBytesAsync(file, bytes, token).ConfigureAwait(false);
        target.SetImage(new ItemImageInfo
        {
            Path = file,
            Type = ImageType.Primary,
            DateModified = File.GetLastWriteTimeUtc(file),
        }, 0);
        // Persists the new image reference so the change survives beyond this item instance.
        await target.UpdateToRepositoryAsync(ItemUpdateType.ImageUpdate, token).ConfigureAwait(false);
    }

    /// <summary>Legt je gemeinsamer Bibliothek eine Bibliothek unter <c>Groups/</c> an und ergänzt die eigenen Ordner darin.</summary>
    public async Task EnsureMergedAsync()
    {
        // Stored pairing data is read fresh on each call.
        var data = MultiStore.Read(_paths);
        var root = MultiCatalogStore.MirrorRoot(_paths);
        foreach (var joined in data.Joined)
        {
            // Each joined library gets its own folder named by its id; CreateDirectory does
            // nothing if it already exists.
            var folderRoot = Path.Combine(root, "Groups", joined.Id);
            Directory.CreateDirectory(folderRoot);
            // Collects every location of the local libraries taking part in this joined library,
            // without duplicates.
            var own = _library.GetVirtualFolders()
                .Where(f => joined.Libraries.Contains(f.ItemId, StringComparer.OrdinalIgnoreCase))
                .SelectMany(f => f.Locations).Distinct().ToList();

            // A group library is created only when no virtual folder already contains this path;
            // an existing one keeps its current name.
            if (FolderWith(folderRoot, out var name) is null)
            {
                var folders = _library.GetVirtualFolders();
                name = joined.Name;
                var suffix = 2;
                // On a name clash a number is appended starting at 2: if "Filme" and "Filme 2"
                // exist, the new library becomes "Filme 3".
                while (folders.Exists(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    name = joined.Name + " " + suffix.ToString(CultureInfo.InvariantCulture);
                    suffix++;
                }

                // Turns off realtime monitoring, chapter image extraction and local metadata
                // saving for the group library.
                var options = new MediaBrowser.Model.Configuration.LibraryOptions
                {
                    PathInfos = [new MediaBrowser.Model.Configuration.MediaPathInfo(folderRoot)],
                    EnableRealtimeMonitor = false,
                    EnableChapterImageExtraction = false,
                    ExtractChapterImagesDuringLibraryScan = false,
                    SaveLocalMetadata = false,
                    MetadataSavers = [],
                };
                // The type "tvshows" creates a TV library; any other type creates a movie library.
                await _library.AddVirtualFolder(name, joined.Type == "tvshows" ? CollectionTypeOptions.tvshows : CollectionTypeOptions.movies, options, true).ConfigureAwait(false);
                MultiAudit.Add("library.created", "system", "Shared", "ok", name);
            }

            // Looked up again so a freshly created library is found; if it is still not found, no
            // paths are added.
            var folder = _library.GetVirtualFolders().Find(f => f.Name == name);
            // Adds only local locations not already present in the group library.
            foreach (var location in own.Where(l => folder is not null && !folder.Locations.Any(x => MultiMapping.SameFolder(x, l))))
            {
                _library.AddMediaPath(name, new MediaBrowser.Model.Configuration.MediaPathInfo(location));
            }
        }
    }

    /// <summary>Nimmt die Ordner der genannten Bibliotheken aus einer gemeinsamen Bibliothek, soweit sie nicht weiter beteiligt sind.</summary>
    public void RemoveContribution(MultiJoinedLibrary joined, IEnumerable<string> libraries)
    {
        var folderRoot = Path.Combine(MultiCatalogStore.MirrorRoot(_paths), "Groups", joined.Id);
        if (FolderWith(folderRoot, out var name) is null)
        {
            return;
        }

        var folders = _library.GetVirtualFolders();
        var folder = folders.Find(f => f.Name == name);
        // Locations of libraries still listed in joined.Libraries are kept, so the named ids must
        // be removed from that list beforehand, or their locations land in keep and nothing is
        // removed.
        var keep = folders
            .Where(f => joined.Libraries.Contains(f.ItemId, StringComparer.OrdinalIgnoreCase))
            .SelectMany(f => f.Locations).ToList();
        foreach (var location in folders
            .Where(f => libraries.Contains(f.ItemId, StringComparer.OrdinalIgnoreCase))
            .SelectMany(f => f.Locations)
            .Where(l => folder!.Locations.Contains(l) && !keep.Contains(l)))
        {
            _library.RemoveMediaPath(name, location);
        }
    }

    /// <summary>Entfernt die angelegte Bibliothek einer gemeinsamen Bibliothek.</summary>
    public async Task LeaveAsync(MultiJoinedLibrary joined)
    {
        var folderRoot = Path.Combine(MultiCatalogStore.MirrorRoot(_paths), "Groups", joined.Id);
        // Does nothing when no virtual folder contains the group folder.
        if (FolderWith(folderRoot, out var name) is not null)
        {
            await _library.RemoveVirtualFolder(name, true).ConfigureAwait(false);
        }
    }

    /// <summary>Holt die geteilten Bibliotheken eines anderen Servers und begrenzt ihre Zahl hart.</summary>
    public async Task<List<MultiMergedOffer>?> OffersFrom(MultiData data, MultiInstance inst, CancellationToken token)
    {
        var result = await MultiClient.SendAsync(_paths, data, inst, HttpMethod.Get, MergedPath, null, token).ConfigureAwait(false);
        if (!result.Ok)
        {
            return null;
        }

        try
        {
            // Drops offers with a non-GUID id, an invalid type or an empty cleaned name, and then
            // keeps at most the first 100 valid ones; a JSON body of null also yields null.
            return JsonSerializer.Deserialize<List<MultiMergedOffer>>(result.Body, Json)?
                .Where(o => Guid.TryParse(o.Id, out _) && MultiMerged.ValidType(o.Type) && MultiMerged.CleanName(o.Name).Length > 0)
                .Take(100)
                .ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
