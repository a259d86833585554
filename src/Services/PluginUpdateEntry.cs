using System;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// One remembered plugin update/install/downgrade decision.
/// </summary>
public class PluginUpdateEntry
{
    public DateTime Time { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// The plugin's id, Guid.Empty when never set.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Versions before and after; null where the decision had no such side, such as From on an
    /// install.
    /// </summary>
    public string? From { get; set; }

    public string? To { get; set; }

    /// <summary>Error text when the change failed.</summary>
    public string? Error { get; set; }
}
