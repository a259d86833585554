// Stand-in of the server's IListingsManager for the example host: listing providers kept in the "livetv"
// configuration. Only the members the plugin calls; any other member throws NotSupportedException through StandIn<T>.
using MediaBrowser.Model.LiveTv;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class ListingsManagerStandIn(ServerConfigurationManagerStandIn config)
{
    public Task<ListingsProviderInfo> SaveListingProvider(ListingsProviderInfo info, bool validateLogin, bool validateListings)
    {
        info.Id = string.IsNullOrEmpty(info.Id) ? Guid.NewGuid().ToString("N") : info.Id;
        config.LiveTv.ListingProviders = config.LiveTv.ListingProviders.Where(p => p.Id != info.Id).Append(info).ToArray();
        return Task.FromResult(info);
    }

    public void DeleteListingsProvider(string? id)
        => config.LiveTv.ListingProviders = config.LiveTv.ListingProviders.Where(p => p.Id != id).ToArray();
}
