// Stand-in of the server's IProviderManager for the example host: only the members the plugin calls; any
// other member throws NotSupportedException through StandIn<T>.
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Providers;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class ProviderManagerStandIn
{
    /// <summary>The remote metadata providers (TMDb and the like) are not reached from here: none answers, so a
    /// search finds nothing, as on a server whose providers are offline.</summary>
    public Task<IEnumerable<RemoteSearchResult>> GetRemoteSearchResults<TItemType, TLookupType>(RemoteSearchQuery<TLookupType> searchInfo, CancellationToken cancellationToken)
        where TItemType : BaseItem, new()
        where TLookupType : ItemLookupInfo
        => Task.FromResult(Enumerable.Empty<RemoteSearchResult>());
}
