using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>One movie in a TMDB collection, normalized from Seerr's document.</summary>
public sealed record SeerrPart(
    string Tmdb,
    string Title,
    int? Year,
    string? ReleaseDate,
    bool Released,
    string? PosterPath,
    string? Overview,
    string? State);

/// <summary>A TMDB franchise - the parts Seerr knows for one collection, ordered
/// by release date and deduplicated.</summary>
public sealed record SeerrCollection(
    int Id,
    string Name,
    string? Overview,
    string? PosterPath,
    string? BackdropPath,
    List<SeerrPart> Parts)
{
    /// <summary>For a person's filmography: the person's TMDB id; null for a collection.</summary>
    public int? PersonId { get; init; }
}
