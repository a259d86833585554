using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// One renderable row of the merged Command Board. Produced server-side by three different
/// planes (Sonarr/Radarr, Lidarr, seerr) but shaped identically so the client never branches on
/// which plane an item came from, and so the SAME resolver serves every consumer (board, badges,
/// search markers). <see cref="Stage"/> is the server-decided progress stage that drives the
/// colour and the single-glance state; nothing computes that client-side.
/// </summary>
public sealed record BoardItem(
    string Key,
    string Title,
    int? Year,
    string Type, // movie | tv | music
    string Kind, // import | request | download
    string InstanceId,
    string InstanceName,
    int? ArrId,
    int? QueueId,
    string? DownloadId,
    string? Mbid, // Lidarr artist or recording MBID, whichever this row is about
    int? RequestId,
    string? User,
    IReadOnlyList<int> Seasons,
    bool Is4k,
    int Stage,
    string Level, // queued | moving | waiting | missing | downloading
    string Headline,
    string Detail,
    double? Percent,
    DateTime? Eta,
    string? Release,
    string? Profile,
    IReadOnlyList<string> Actions)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so a row built without an initializer still
    /// enumerates safely; being init-only, it is set at construction alongside the positional
    /// fields.
    /// </summary>
    public IReadOnlyList<string> Facts { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Optional and init-only; stays null unless the producing plane assigns it, so consumers must
    /// handle its absence.
    /// </summary>
    public string? WishKey { get; init; }

    /// <summary>Art und Server-Kennung in einem, z. B. „sonarr2".</summary>
    public string Instance => Kind + InstanceId;
}
