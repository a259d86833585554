// Stand-in of the server's IServerConfigurationManager: the server's configuration in memory.
using MediaBrowser.Controller;
using MediaBrowser.Model.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class ServerConfigurationManagerStandIn
{
    public ServerConfigurationManagerStandIn(ServerPaths paths)
    {
        ApplicationPaths = paths;
        CommonApplicationPaths = paths;
    }

    public IServerApplicationPaths ApplicationPaths { get; }

    public MediaBrowser.Common.Configuration.IApplicationPaths CommonApplicationPaths { get; }

    public ServerConfiguration Configuration { get; } = new();

    public MediaBrowser.Model.Configuration.BaseApplicationConfiguration CommonConfiguration => Configuration;

    /// <summary>The named configurations the plugin reads ("network", "livetv").</summary>
    public MediaBrowser.Common.Net.NetworkConfiguration Network { get; } = new();

    public MediaBrowser.Model.LiveTv.LiveTvOptions LiveTv { get; } = new();

    public object GetConfiguration(string key) => key switch
    {
        "network" => Network,
        "livetv" => LiveTv,
        _ => throw new ArgumentException("Unknown configuration " + key),
    };

    /// <summary>
    /// Does nothing here, so changed settings stay in memory only; the server's manager writes its
    /// configuration to file.
    /// </summary>
    public void SaveConfiguration()
    {
    }
}
