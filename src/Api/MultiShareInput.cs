using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

// Input for the share toggles.
public class MultiShareInput {
    /// <summary>
    /// This is non-nullable, so an omitted value binds as false.
    /// </summary>
    public bool Import { get; set; }

    public List<string>? ShareOut { get; set; }

    // Per-instance identity: the name this server shows remote content under,
    // whether that name is displayed, and whether LiveTV is shared out / imported.
    public string? Label { get; set; }
    /// <summary>
    /// These are nullable, unlike Import, so null can mean the field was not sent.
    /// </summary>
    public bool? ShowLabel { get; set; }
    public bool? ShareLiveTv { get; set; }
    public bool? ImportLiveTv { get; set; }
}
