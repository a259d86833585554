// Stand-in of the server's IProviderManager for the example host: a queued refresh reads the item's file again
// (runtime and streams with ffprobe) and raises ItemUpdated, as the server's refresh does; an image is written to
// its path; a remote search (TMDb and the like, not reached from here) answers from the catalogue file
// remote-catalog.json in the data folder, which a test writes. Only the members the plugin calls; any other member
// throws NotSupportedException through StandIn<T>.
using System.Text.Json;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Providers;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class ProviderManagerStandIn(LibraryManagerStandIn library, ServerPaths paths)
{
    /// <summary>A title as the remote providers know it: Type is Movie or Series.</summary>
    public sealed record RemoteTitle(string Type, string Name, int? Year, Dictionary<string, string> ProviderIds, string? ImageUrl);

    public void QueueRefresh(Guid itemId, MetadataRefreshOptions options, RefreshPriority priority)
    {
        if (library.GetItemById(itemId) is not { } item)
        {
            return;
        }

        if (item is Video video && File.Exists(video.Path) && !video.Path.EndsWith(".strm", StringComparison.OrdinalIgnoreCase))
        {
            video.RunTimeTicks = MediaSourceManagerStandIn.Probe(video.Path).Ticks;
        }

        library.UpdateItemAsync(item, item.GetParent(), ItemUpdateType.MetadataImport, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>A refresh of one item: a .strm video with remote probing has the address it names read with
    /// ffprobe, another video its file; then ItemUpdated is raised.</summary>
    public async Task<ItemUpdateType> RefreshSingleItem(BaseItem item, MetadataRefreshOptions options, CancellationToken cancellationToken)
    {
        if (item is Video video && File.Exists(video.Path))
        {
            if (video.Path.EndsWith(".strm", StringComparison.OrdinalIgnoreCase))
            {
                if (options.EnableRemoteContentProbe)
                {
                    var (ticks, streams) = MediaSourceManagerStandIn.Probe(File.ReadAllText(video.Path).Trim());
                    MediaSourceManagerStandIn.Remote[video.Id] = streams;
                    video.RunTimeTicks = ticks ?? video.RunTimeTicks;
                }
            }
            else
            {
                video.RunTimeTicks = MediaSourceManagerStandIn.Probe(video.Path).Ticks;
            }
        }

        await library.UpdateItemAsync(item, item.GetParent(), ItemUpdateType.MetadataImport, cancellationToken).ConfigureAwait(false);
        return ItemUpdateType.MetadataImport;
    }

    /// <summary>Writes the image to the path, its folder made first, as the server's image saver does.</summary>
    public async Task SaveImage(Stream source, string mimeType, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var file = File.Create(path);
        await source.CopyToAsync(file).ConfigureAwait(false);
    }

    /// <summary>The titles of the kind asked for in the catalogue file (none without it): with provider ids in the
    /// query those carrying one of them, as the providers look a title up by id; else those whose name holds the
    /// query's name, of its year when it has one, as the providers' search goes.</summary>
    public async Task<IEnumerable<RemoteSearchResult>> GetRemoteSearchResults<TItemType, TLookupType>(RemoteSearchQuery<TLookupType> searchInfo, CancellationToken cancellationToken)
        where TItemType : BaseItem, new()
        where TLookupType : ItemLookupInfo
    {
        var file = Path.Combine(paths.ProgramDataPath, "remote-catalog.json");
        if (!File.Exists(file))
        {
            return [];
        }

        var info = searchInfo.SearchInfo;
        var ids = info.ProviderIds.Where(p => !string.IsNullOrEmpty(p.Value)).ToList();
        var titles = JsonSerializer.Deserialize<List<RemoteTitle>>(await File.ReadAllTextAsync(file, cancellationToken), JsonSerializerOptions.Web)!
            .Where(t => t.Type == typeof(TItemType).Name);
        return titles.Where(t => ids.Count > 0
                ? ids.Any(p => string.Equals(t.ProviderIds.GetValueOrDefault(p.Key), p.Value, StringComparison.OrdinalIgnoreCase))
                : !string.IsNullOrEmpty(info.Name) && t.Name.Contains(info.Name, StringComparison.OrdinalIgnoreCase) && (info.Year is null || t.Year == info.Year))
            .Select(t => new RemoteSearchResult { Name = t.Name, ProductionYear = t.Year, ProviderIds = new(t.ProviderIds), ImageUrl = t.ImageUrl })
            .ToList();
    }
}
