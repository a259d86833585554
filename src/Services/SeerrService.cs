using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>A Seerr/Overseerr/Jellyseerr server.</summary>
public sealed record SeerrService(int Id, string Name, bool Is4k, bool IsDefault, int? ActiveProfile, List<SeerrProfile> Profiles);

/// <summary>One request, shaped like Seerr's media-request record.</summary>
public sealed record SeerrRequest(int Id, int Status, string Kind, string? Tmdb, string? Tvdb, bool Is4k, string State, List<int> Seasons, DateTime? Created, int? UserId, string? JellyfinId, List<string> Names);
