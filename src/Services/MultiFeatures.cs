using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Die Fähigkeiten eines Hosts, aus den lokal eingerichteten Werkzeugen ermittelt.</summary>
public static class MultiFeatures
{
    /// <summary>Die Fähigkeiten, die dieser Host anbietet.</summary>
    public static List<string> Local(IApplicationPaths paths)
    {
        // "wishlist" is always offered. Everything else depends on a tool being configured and
        // Ready.
        var list = new List<string> { "wishlist" };
        var settings = ArrStore.Read(paths);
        // A single Ready Radarr, Sonarr or Lidarr entry is enough to offer "downloads".
        if (settings.Radarr.Concat(settings.Sonarr).Concat(settings.Lidarr).Any(s => s.Ready))
        {
            list.Add("downloads");
        }
        if (SeerrStore.Read(paths).Ready)
        {
            list.Add("requests");
        }
        if (MailStore.Read(paths).Ready)
        {
            list.Add("notifications");
        }
        return list;
    }

    /// <summary>Der Hallo-Umschlag dieses Hosts.</summary>
    /// <param name="peer">Die bekannte Gegenseite, falls vorhanden.</param>
    public static object Hello(IApplicationPaths paths, MultiData data, MultiInstance? peer = null) => new
    {
        instanceId = data.InstanceId,
        name = data.DisplayName,
        version = typeof(MultiFeatures).Assembly.GetName().Version?.ToString() ?? string.Empty,
        contract = 1,
        mode = data.Mode,
        features = MultiWishRules.Offered(Local(paths), peer, data.BlockFeatures),
    };
}
