// Stand-in of the server's IPluginManager for the example host: the installed plugins, as the installation
// stand-in adds them. Only the members the plugin calls; any other member throws NotSupportedException through
// StandIn<T>.
using MediaBrowser.Common.Plugins;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class PluginManagerStandIn
{
    public List<LocalPlugin> Plugins { get; } = new();
}
