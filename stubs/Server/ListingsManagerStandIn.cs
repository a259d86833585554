// Stand-in of the server's IListingsManager for the example host: listing providers kept in the "livetv"
// configuration; an XMLTV provider's programmes become programme items of the channels whose tvg-id, number (or id)
// the programme names (its <icon src> as the primary image), as the server's guide refresh makes them. Only the members
// the plugin calls; any other member throws NotSupportedException through StandIn<T>.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.LiveTv;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class ListingsManagerStandIn(ServerConfigurationManagerStandIn config, LibraryManagerStandIn library)
{
    public Task<ListingsProviderInfo> SaveListingProvider(ListingsProviderInfo info, bool validateLogin, bool validateListings)
    {
        info.Id = string.IsNullOrEmpty(info.Id) ? Guid.NewGuid().ToString("N") : info.Id;
        config.LiveTv.ListingProviders = config.LiveTv.ListingProviders.Where(p => p.Id != info.Id).Append(info).ToArray();
        if (info.Type == "xmltv" && File.Exists(info.Path))
        {
            var channels = library.GetItemList(new MediaBrowser.Controller.Entities.InternalItemsQuery { IncludeItemTypes = [Jellyfin.Data.Enums.BaseItemKind.LiveTvChannel] }).OfType<LiveTvChannel>().ToList();
            foreach (var programme in XDocument.Load(info.Path).Root!.Elements("programme"))
            {
                var on = (string?)programme.Attribute("channel");
                if (channels.Find(c => c.Number == on || c.Id.ToString("N") == on || c.GetProviderId("tvg-id") == on) is { } channel)
                {
                    var start = Time((string)programme.Attribute("start")!);
                    library.CreateItem(
                        new LiveTvProgram
                        {
                            Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(info.Id + "|" + on + "|" + start.Ticks))),
                            Name = (string?)programme.Element("title"),
                            ChannelId = channel.Id,
                            StartDate = start,
                            EndDate = Time((string)programme.Attribute("stop")!),
                            ImageInfos = programme.Elements("icon").Select(i => (string?)i.Attribute("src")).OfType<string>().Take(1)
                                .Select(src => new MediaBrowser.Controller.Entities.ItemImageInfo { Path = src, Type = ImageType.Primary }).ToArray(),
                        },
                        null);
                }
            }
        }

        return Task.FromResult(info);
    }

    public void DeleteListingsProvider(string? id)
        => config.LiveTv.ListingProviders = config.LiveTv.ListingProviders.Where(p => p.Id != id).ToArray();

    private static DateTime Time(string value)
        => DateTime.ParseExact(value, "yyyyMMddHHmmss zzz", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
}
