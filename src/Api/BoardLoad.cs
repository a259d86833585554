/*
 * Bundles the data gathered for one board load, pairing service settings with their error text,
 * alongside the board items.
 */
using System.Collections.Generic;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Model.Querying;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Each Sab tuple keeps one configuration together with its own status and error.
/// </summary>
internal sealed record BoardLoad(
    SeerrSettings Seerr,
    string SeerrError,
    ArrSettings Arr,
    (SabSettings cfg, SabStatus Status, string Error)[] Sab,
    Dictionary<string, SabItem> SabItems,
    List<BoardItem> Items,
    HashSet<string> Claimed,
    Dictionary<string, string> Errors);
