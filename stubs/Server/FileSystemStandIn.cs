// Stand-in of the server's IFileSystem for the example host: only the members the plugin calls (none yet); any
// other member throws NotSupportedException through StandIn<T>.
namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class FileSystemStandIn
{
}
