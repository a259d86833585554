/*
 * Declares four immutable records for search hits, tracked titles with their seasons, timeline
 * events and health messages. They hold data only, and other code constructs and reads them
 * directly.
 */
using System;
using System.Collections.Generic;

#pragma warning disable SA1402 // FileMayOnlyContainASingleType — the arr response models below are
// small related records used together; splitting them into their own files would just scatter a single concern.

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Record equality compares the Seasons list by reference, so two hits with equal contents but
/// separate list instances are not equal.
/// </summary>
public sealed record ArrHit(int Id, string Title, int? Year, string? Tmdb, string? Tvdb, string? Mbid,
    string? Poster, string? Overview, bool Monitored, bool HasFile, string Status,
    IReadOnlyList<int> Seasons, string? Artist);

public sealed record ArrTitle(int Id, string? Title, int? Year, bool Monitored, bool HasFile, bool IsAvailable,
    DateTime? ReleaseDate, string? MinimumAvailability, int ProfileId, string? Tmdb, string? Tvdb,
    IReadOnlyList<ArrSeason> Seasons);

/// <summary>
/// Season defaults to null, so events can be created without it.
/// </summary>
public sealed record ArrEvent(DateTime At, string Type, string Source, string? Message, string? Reason, int? Season = null);

public sealed record ArrHealth(string Level, string Source, string Message);
