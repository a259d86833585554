/*
 * Bundles in one record what a board load gathers: Seerr, Arr and SAB settings with their errors,
 * SAB items, board items, claimed strings and errors.
 */
using System.Collections.Generic;
using System.Net.Http;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

internal sealed record BoardLoad(
    SeerrSettings Seerr,
    string? SeerrError,
    ArrSettings Arr,
    (SabSettings Settings, SabStatus Status, string? Error)[] Sab,
    Dictionary<string, SabItem> SabItems,
    List<BoardItem> Items,
    HashSet<string> Claimed,
    Dictionary<string, string?> Errors);
