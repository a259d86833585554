/*
 * Records for peer items held offline, plus a state with offline, partial and down collections.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Ein Artikel vom Gegenüber, der offline vorgehalten wird.
/// </summary>
public sealed record MultiOfflineItem(string Id, string Kind, string Origin, string? Primary = null, string? Season = null, string? Series = null);

public sealed record MultiOfflineState(
    Dictionary<string, string> Offline,
    Dictionary<string, string> Partial,
    List<string> Down)
{
    /// <summary>
    /// A new, empty instance built once and shared by every user of Empty.
    /// </summary>
    public static readonly MultiOfflineState Empty = new([], [], []);
}
