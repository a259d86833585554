using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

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
