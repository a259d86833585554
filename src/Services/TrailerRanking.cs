using System;
using System.Linq;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Wie gut ein Titel als Trailer vor einem Film passt: gemeinsame Genres, nahes Jahr, gleiche Studios.</summary>
public sealed record TrailerScore(int Genres, int Year, int Studios)
{
    public int Total => Genres + Year + Studios;
}

public static class TrailerRanking
{
    public static TrailerScore Score(Movie movie, BaseItem candidate)
    {
        // Jedes gemeinsame Genre zählt 3, jedes gemeinsame Studio 1; das Jahr bis zu 2 (gleiches Jahrzehnt: 1).
        var genres = candidate.Genres.Count(g => movie.Genres.Contains(g, StringComparer.OrdinalIgnoreCase)) * 3;
        var studios = candidate.Studios.Count(s => movie.Studios.Contains(s, StringComparer.OrdinalIgnoreCase));
        var year = movie.ProductionYear is int a && candidate.ProductionYear is int b
            ? Math.Abs(a - b) <= 2 ? 2 : Math.Abs(a - b) <= 10 ? 1 : 0
            : 0;
        return new TrailerScore(genres, year, studios);
    }
}
