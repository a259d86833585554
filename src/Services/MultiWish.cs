/*
 * Plain data shapes for wishes exchanged between instances: a forwarded wish with its provider
 * ids, display text, format preferences and seasons; a status update with an optional reply; and a
 * forwarded message with author, time, text and an optional note. Strings start empty or null and
 * lists start as new empty lists, so a fresh object has no null list.
 */
using System.Collections.Generic;
using System;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public class MultiWishForward
{
    public string Id { get; set; } = string.Empty;
    public int? Year { get; set; }
    public string Type { get; set; } = "Movie";
    public string Title { get; set; } = string.Empty;
    public string? Imdb { get; set; }
    public string? Tmdb { get; set; }
    public string? Tvdb { get; set; }
    public string? Mbid { get; set; }
    public string? Artist { get; set; }
    public string? Poster { get; set; }
    public string? Overview { get; set; }
    public string? Note { get; set; }
    public List<string> Languages { get; set; } = new();
    public List<string> Audio { get; set; } = new();
    public List<string> Video { get; set; } = new();
    public List<string> MusicFormats { get; set; } = new();
    public string? Quality { get; set; }
    public bool Upgrade { get; set; }
    public bool AddSeasons { get; set; }
    public List<int> Seasons { get; set; } = new();
    public string UserName { get; set; } = string.Empty;
}

public class MultiWishStatus
{
    public string Id { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Reply { get; set; }
}

public class MultiWishMessageForward
{
    public string Id { get; set; } = string.Empty;
    public string? MessageId { get; set; }
    public DateTime? At { get; set; }
    public string? Author { get; set; }
    public bool FromAdmin { get; set; }
    public string? Text { get; set; }
    public bool NoteChanged { get; set; }
    public string? Note { get; set; }
}
