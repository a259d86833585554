// Stand-in of the server's IProviderManager for the example host: a queued refresh reads the item's file again
// (runtime and streams with ffprobe) and raises ItemUpdated, as the server's refresh does; an image is written to
// its path; a remote search finds nothing, as the providers are not reached from here. Only the members the plugin
// calls; any other member throws NotSupportedException through StandIn<T>.
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Providers;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class ProviderManagerStandIn(LibraryManagerStandIn library)
{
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

    /// <summary>The remote metadata providers (TMDb and the like) are not reached from here: none answers, so a
    /// search finds nothing, as on a server whose providers are offline.</summary>
    public Task<IEnumerable<RemoteSearchResult>> GetRemoteSearchResults<TItemType, TLookupType>(RemoteSearchQuery<TLookupType> searchInfo, CancellationToken cancellationToken)
        where TItemType : BaseItem, new()
        where TLookupType : ItemLookupInfo
        => Task.FromResult(Enumerable.Empty<RemoteSearchResult>());
}
