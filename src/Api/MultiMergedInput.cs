namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>One input the merged-jellyfin image mounts in.</summary>
public class MultiMergedInput
{
    /// <summary>Mounted at /mounts/&lt;name&gt;.</summary>
    public string Name { get; set; }

    /// <summary>hostpath or volume.</summary>
    public string Type { get; set; }
}
