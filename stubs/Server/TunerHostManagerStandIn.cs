// Stand-in of the server's ITunerHostManager for the example host: tuners kept in the "livetv" configuration; an
// M3U tuner's channels become channel items in the library, as the server's guide refresh makes them (name and
// number from #EXTINF, its tvg-logo as the channel's primary image, its tvg-id kept as the "tvg-id" provider id for
// the guide, the stream address as the channel's path). Only the members the plugin calls; any other member throws
// NotSupportedException through StandIn<T>.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.LiveTv;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public partial class TunerHostManagerStandIn(ServerConfigurationManagerStandIn config, LibraryManagerStandIn library)
{
    private readonly Dictionary<string, List<LiveTvChannel>> _channels = new();

    public Task<TunerHostInfo> SaveTunerHost(TunerHostInfo info, bool dataSourceChanged)
    {
        info.Id = string.IsNullOrEmpty(info.Id) ? Guid.NewGuid().ToString("N") : info.Id;
        Drop(info.Id);
        config.LiveTv.TunerHosts = config.LiveTv.TunerHosts.Append(info).ToArray();
        var lines = File.Exists(info.Url) ? File.ReadAllLines(info.Url) : [];
        var prefix = "m3u_" + info.Url.GetMD5().ToString("N");
        for (var i = 0; i + 1 < lines.Length; i++)
        {
            if (Extinf().Match(lines[i]) is { Success: true } m)
            {
                var url = lines[i + 1].Trim();
                var channel = new LiveTvChannel
                {
                    Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(info.Id + "|" + url))),
                    Name = m.Groups[2].Value.Trim(),
                    Number = m.Groups[1].Value,
                    ExternalId = prefix + "_" + i,
                    Path = url,
                    ChannelType = MediaBrowser.Model.LiveTv.ChannelType.TV,
                    ProviderIds = TvgId().Match(lines[i]) is { Success: true } tvg ? new() { ["tvg-id"] = tvg.Groups[1].Value } : new(),
                    ImageInfos = Logo().Match(lines[i]) is { Success: true } logo ? [new ItemImageInfo { Path = logo.Groups[1].Value, Type = ImageType.Primary }] : [],
                };
                library.CreateItem(channel, null);
                _channels.TryAdd(info.Id, new());
                _channels[info.Id].Add(channel);
            }
        }

        return Task.FromResult(info);
    }

    public void DeleteTunerHost(string? id)
    {
        Drop(id);
    }

    private void Drop(string? id)
    {
        config.LiveTv.TunerHosts = config.LiveTv.TunerHosts.Where(t => t.Id != id).ToArray();
        if (id != null && _channels.Remove(id, out var channels))
        {
            channels.ForEach(c => library.DeleteItem(c, new MediaBrowser.Controller.Library.DeleteOptions()));
        }
    }

    [GeneratedRegex(@"^#EXTINF:[^,]*?(?:tvg-chno=""([^""]*)""[^,]*)?,(.*)$")]
    private static partial Regex Extinf();

    [GeneratedRegex(@"tvg-logo=""([^""]+)""")]
    private static partial Regex Logo();

    [GeneratedRegex(@"tvg-id=""([^""]+)""")]
    private static partial Regex TvgId();
}
