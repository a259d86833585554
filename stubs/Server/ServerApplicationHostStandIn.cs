// Stand-in of the server's IServerApplicationHost for the example host: its name and addresses.
namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class ServerApplicationHostStandIn
{
    /// <summary>
    /// Fixed here; the server uses its configured server name, else the machine name.
    /// </summary>
    public string FriendlyName => "Example host";

    public bool CoreStartupHasCompleted => true;

    public string ApplicationVersionString => "12.1.0";

    public int HttpPort { get; set; } = 8096;

    public int HttpsPort { get; set; } = 8920;

    public bool ListenWithHttps => false;

    public string GetSmartApiUrl(Microsoft.AspNetCore.Http.HttpRequest request) => $"{request.Scheme}://{request.Host}";

    public string GetLocalApiUrl(string hostname, string? scheme = null, int? port = null) => $"{scheme ?? "http"}://{hostname}:{port ?? HttpPort}";
}
