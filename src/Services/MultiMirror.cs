/*
 * Data shapes for mirroring catalog entries between instances. They cover catalog items, paged
 * results and the request for a page, plus mirror entries with their sources and pins. Duplicate
 * reports, the stored state and a plan being built are also defined here. MultiMirrorEntry holds
 * the only logic: a media key belongs to an entry either as its own key or through a pin, and a
 * pin narrows the entry's sources to one instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jellyfin.Data.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// String fields default to empty rather than null. The numeric fields are nullable, so a missing
/// year, season, episode or runtime stays distinct from zero.
/// </summary>
public class MultiCatalogItem
{
    public string Id { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Imdb { get; set; } = string.Empty;

    public string Tmdb { get; set; } = string.Empty;

    public string Tvdb { get; set; } = string.Empty;

    public int? Year { get; set; }

    public string SeriesTitle { get; set; } = string.Empty;

    public string SeriesImdb { get; set; } = string.Empty;

    public string SeriesTmdb { get; set; } = string.Empty;

    public string SeriesTvdb { get; set; } = string.Empty;

    public int? SeriesYear { get; set; }

    public int? Season { get; set; }

    public int? Episode { get; set; }

    public long? RunTimeTicks { get; set; }

    public string Group { get; set; } = string.Empty;

    public string Library { get; set; } = string.Empty;
}

/// <summary>
/// Total is set apart from Items, so it need not equal Items.Count.
/// </summary>
public class MultiCatalogPage
{
    public int Total { get; set; }

    public List<MultiCatalogItem> Items { get; set; } = new();
}

public class MultiCatalogRequest
{
    public int Start { get; set; }

    public List<string> Groups { get; set; } = new();
}

public class MultiMirrorSource
{
    public string Instance { get; set; } = string.Empty;

    public string ItemId { get; set; } = string.Empty;

    public string Library { get; set; } = string.Empty;
}

/// <summary>
/// Sources and Pins start as empty lists, so Owns and SourcesFor work on a fresh entry without any
/// setup.
/// </summary>
public class MultiMirrorEntry
{
    public bool Local { get; set; }

    public string Key { get; set; } = string.Empty;

    public string MediaKey { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public List<MultiMirrorSource> Sources { get; set; } = new();

    public List<MultiMirrorPin> Pins { get; set; } = new();

    /// <summary>Ob der Schlüssel der eigene des Eintrags ist oder zu einem seiner Pins gehört.</summary>
    public bool Owns(string mediaKey) => MediaKey == mediaKey || Pins.Exists(p => p.MediaKey == mediaKey);

    /// <summary>Die Instanz des Pins unter diesem Schlüssel, <c>null</c> ohne Pin.</summary>
    public string PinnedTo(string mediaKey) => Pins.Find(p => p.MediaKey == mediaKey)?.Instance;

    /// <summary>Die Quellen unter diesem Schlüssel: bei einem Pin nur die der gepinnten Instanz, sonst alle.</summary>
    public List<MultiMirrorSource> SourcesFor(string mediaKey)
    {
        // With a pin on key "b" to instance "x" and sources on "x" and "y", only the "x" source is
        // returned. If no source has that instance, the result is empty, and with several pins on
        // one key Find uses the first.
        if (PinnedTo(mediaKey) is { } pinInstance)
        {
            return Sources.Where(s => s.Instance == pinInstance).ToList();
        }

        // Without a pin the entry's own list is returned, not a copy, so a caller's changes reach
        // the entry; the pinned branch returns a new list.
        return Sources;
    }
}

public class MultiMirrorPin
{
    public string Instance { get; set; } = string.Empty;

    public string MediaKey { get; set; } = string.Empty;
}

public class MultiMirrorDuplicate
{
    public string Title { get; set; } = string.Empty;

    public string Instance { get; set; } = string.Empty;

    public string Kind { get; set; } = string.Empty;
}

public class MultiMirrorState
{
    public List<MultiMirrorEntry> Entries { get; set; } = new();

    public int LocalDuplicates { get; set; }

    public int RemoteDuplicates { get; set; }

    public int NoIdentity { get; set; }

    public List<MultiMirrorDuplicate> Duplicates { get; set; } = new();

    public List<string> Files { get; set; } = new();

    /// <summary>
    /// Stays null unless a time is set.
    /// </summary>
    public DateTime? BuiltAt { get; set; }
}

public sealed class MultiMirrorPlan
{
    /// <summary>
    /// File keys compare ordinally, so names that differ only in case are separate entries.
    /// </summary>
    public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The collections are get-only and start empty: callers fill them in place but cannot replace
    /// them.
    /// </summary>
    public List<MultiMirrorEntry> Entries { get; } = new();

    public int LocalDuplicates { get; set; }

    public int RemoteDuplicates { get; set; }

    public int NoIdentity { get; set; }

    public List<MultiMirrorDuplicate> Duplicates { get; } = new();
}
