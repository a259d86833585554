/*
 * Two request bodies: an on/off flag, and a key with a profile id.
 */
namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class AutoDownloadBody
{
    public bool On { get; set; }
}

public class ProgressProfileBody
{
    public string Key { get; set; }

    public int ProfileId { get; set; }
}
