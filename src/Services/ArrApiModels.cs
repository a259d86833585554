using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Immutable snapshot of a Sonarr/Radarr release candidate.</summary>
public sealed record ArrRelease(
    string? Guid,
    int IndexerId,
    string? Title,
    string? Indexer,
    double Size,
    string? Quality,
    IReadOnlyList<string> Languages,
    bool Rejected,
    IReadOnlyList<string> Rejections,
    int Age,
    int? Seeders,
    string? Protocol,
    int Score);

/// <summary>Immutable snapshot of one download queue row.</summary>
public sealed record ArrQueueRow(
    int Id,
    int? TitleId,
    int? ParentId,
    int? Season,
    int? Episode,
    string? Release,
    string? Status,
    string? TrackedStatus,
    string? TrackedState,
    IReadOnlyList<string> Messages,
    double Size,
    double SizeLeft,
    DateTime? Eta,
    string? DownloadId,
    string? Name,
    int? Year);

/// <summary>Immutable snapshot of one season aggregate, including monitoring status, files and episode counts.</summary>
public sealed record ArrSeason(
    int Number,
    bool Monitored,
    int Files,
    int Episodes);
