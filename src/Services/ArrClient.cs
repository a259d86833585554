using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Simplified view of a Radarr movie or Sonarr series the UI can render.</summary>
public sealed record ArrTitle(
    int Id,
    string Title,
    int? Year,
    bool Monitored,
    bool HasFile,
    bool IsAvailable,
    DateTime? ReleaseDate,
    string MinimumAvailability,
    int ProfileId,
    string? Tmdb,
    string? Tvdb,
    IReadOnlyList<ArrSeason> Seasons);

/// <summary>Single event recorded in the Arr services' history feeds.</summary>
public sealed record ArrEvent(
    DateTime At,
    string Type,
    string? Source,
    string? Message,
    string? Reason);

/// <summary>A health warning reported by an Arr service.</summary>
public sealed record ArrHealth(
    string Level,
    string Source,
    string Message);

/// <summary>Activity entry for a single Arr title.</summary>
public sealed record ArrActivity(
    DateTime At,
    string Type,
    string? Title,
    string? Source,
    string? Note);

/// <summary>Per-episode snapshot for a Sonarr series.</summary>
public sealed record ArrEpisode(
    int Season,
    int Number,
    bool HasFile,
    string? Title);
