using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

/// <summary>
/// A requested title on its way: searching → downloading → available.
/// </summary>
public class MonitorStep
{
    /// <summary>When the step happened (UTC).</summary>
    public DateTime At { get; set; }

    /// <summary>The state being ENTERED.</summary>
    public string State { get; set; } = string.Empty;

    /// <summary>What ended the step: what was seen, or why the plugin moved on.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One requested title being tracked. State holds where it is now, and Steps holds how it got
/// there. Each new instance gets a fresh Id in the 32-hex "N" form unless a value is assigned.
/// </summary>
public class MonitorEntry
{
    /// <summary>Stable id for dismissing a row.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>sonarr | radarr | lidarr</summary>
    public string App { get; set; } = string.Empty;

    /// <summary>The app's own SERVER id.</summary>
    public string Instance { get; set; } = string.Empty;

    /// <summary>Movie | Series | Artist | Album.</summary>
    public string Type { get; set; } = string.Empty;

    public int ArrId { get; set; }

    public int? Year { get; set; }

    public int? Season { get; set; }

    public string? Tmdb { get; set; }

    public string? Tvdb { get; set; }

    public string? Mbid { get; set; }

    public string Title { get; set; } = string.Empty;

    public string? Poster { get; set; }

    /// <summary>
    /// Set once, when the title was requested. Since moves with each state change.
    /// </summary>
    public DateTime Created { get; set; }

    public string CreatedBy { get; set; } = string.Empty;

    /// <summary>searching | downloading | available | failed.</summary>
    public string State { get; set; } = "searching";

    /// <summary>The plugin's search log — when it searched, what it found.</summary>
    public DateTime? FirstSearch { get; set; }

    public DateTime? LastSearch { get; set; }

    /// <summary>When the next search runs.</summary>
    public DateTime? NextSearch { get; set; }

    public int Searches { get; set; }

    /// <summary>
    /// Null means no search result has been recorded, which is different from a search that found
    /// 0.
    /// </summary>
    public int? Found { get; set; }

    /// <summary>
    /// The entry's current note. Each transition keeps its own note in its step.
    /// </summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>The transition log: when the title moved from one state to the
    /// next and what was seen.</summary>
    public List<MonitorStep> Steps { get; set; } = new();

    /// <summary>The CURRENT wait state started (UTC) — NOT the request (Created).
    /// Left null on rows monitored before this field existed.</summary>
    public DateTime? Since { get; set; }

    /// <summary>When the title is, or comes up, AVAILABLE. Left null on rows
    /// from before this field existed.</summary>
    public DateTime? ReleaseDate { get; set; }

    /// <summary>The "not released yet" warning was SENT — the request was
    /// premature and the user knows.</summary>
    public bool Warned { get; set; }

    /// <summary>The "still waiting after N days" notice was sent.</summary>
    public bool LongNotified { get; set; }

    /// <summary>Last poll of the app for the title's facts. Left null on rows
    /// from before the field.</summary>
    public DateTime? CheckedAt { get; set; }

    /// <summary>Since when the admin has ended the monitoring; null while it runs.</summary>
    public DateTime? Hold { get; set; }
}

/// <summary>A title's facts from the app. `InJellyfin`: the app has the file
/// AND removed it from the download client — imported.</summary>
public sealed record MonitorFacts(
    bool Exists, bool Complete, bool Downloading, bool InJellyfin, DateTime? ReleaseDate);
