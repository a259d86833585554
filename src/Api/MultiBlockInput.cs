/*
 * Groups optional settings for live sharing, features, libraries and directory exclusion; nullable
 * members stay null unless set.
 */
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class MultiBlockInput {
    public string? LiveShareMode { get; set; }
    public List<string>? LiveShareChannels { get; set; }
    public List<string>? Features { get; set; }
    public List<string>? Libraries { get; set; }
    public bool? DirectoryExcludeShared { get; set; }
    public List<string>? DirectoryExclude { get; set; }
    public bool? DirectoryOptOut { get; set; }
    /// <summary>
    /// Starts true when not set, unlike the nullable members.
    /// </summary>
    public bool OwnMediaOnly { get; set; } = true;
}
