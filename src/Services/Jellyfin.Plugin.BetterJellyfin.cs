using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// A request the background tracker is following, and the latest state it has recorded for it.
/// </summary>
public sealed record BoardWish(
    string? Type, string? Title, int? Year, string? Tmdb, string? Tvdb,
    string State,
    int? RequestId, bool Is4k, bool NoServer,
    IReadOnlyList<int> Seasons, string? User,
    double? Percent, DateTime? Eta,
    string? Mbid = null);

/// <summary>
/// One title with everything known about it: the tracked request, the arr lookup and queue
/// rows, the downloader items, and whether the library already has it.
/// </summary>
public sealed record BoardCase(
    BoardWish Wish,
    string Kind,
    bool ArrReady, string? ArrError, ArrTitle? Title, IReadOnlyList<ArrQueueRow> Rows,
    IReadOnlyList<ArrEvent> Events,
    IReadOnlyDictionary<string, SabItem> Sab,
    bool SabPaused,
    bool InJellyfin,
    int? JellyfinEpisodes,
    string? Profile,
    string? InstanceId = null,
    string? InstanceName = null,
    IReadOnlyList<string>? Missing = null);
