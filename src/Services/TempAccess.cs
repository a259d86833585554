using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// One grant of temporary access: which account it applies to, what it
/// may show, and when it runs out.
///
/// A profile holds only limits and title ids — never a token.
/// </summary>
public class TempProfile
{
    /// <summary>The account that stands in. It works for this long, not forever.</summary>
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Enabled only matters once neither EndedReason nor an expiry decides the status.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public DateTime Created { get; set; }
    public string Note { get; set; } = string.Empty;

    // ---- what may be shown ----
    /// <summary>Only the listed titles — Items is then the whole answer.</summary>
    public bool Exclusive { get; set; } = true;
    /// <summary>Title ids: films, series, seasons or episodes.</summary>
    public List<string> Items { get; set; } = new();
    /// <summary>Container ids — a series, a season or a whole library.</summary>
    public List<string> Parents { get; set; } = new();
    public List<string> Libraries { get; set; } = new();
    /// <summary>Exactly one title.</summary>
    public bool SingleItem { get; set; }

    // ---- when it ends ----
    public DateTime? ExpiresAt { get; set; }
    /// <summary>0 = no limit.</summary>
    public int MaxPlays { get; set; }
    /// <summary>
    /// Counts distinct starts outside the resume window, not every request.
    /// </summary>
    public int Plays { get; set; }
    /// <summary>Play start per item, so re-opening a title within the resume
    /// window does not spend another play.</summary>
    public Dictionary<string, DateTime> LastStarts { get; set; } = new();
    /// <summary>Delete the profile once everything permitted has been watched in full.</summary>
    public bool AutoDisable { get; set; }
    /// <summary>Item ids watched in full.</summary>
    public List<string> Completed { get; set; } = new();
    /// <summary>Why the profile no longer runs: expired | exhausted | watched.</summary>
    public string? EndedReason { get; set; }
    /// <summary>When a fully watched, self-deleting profile is removed.</summary>
    public DateTime? DeleteAt { get; set; }
}

public class TempData
{
    public Dictionary<string, TempProfile> Profiles { get; set; } = new();
}

/// <summary>
/// tempusers.json beside the plugin configuration. Not part of the plugin
/// configuration itself, because this file changes at most once per play.
/// </summary>
public static class TempStore
{
    private static readonly object Gate = new();
    private static TempData? _cached;
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private static string FileOf(IApplicationPaths paths) =>
        Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "tempusers.json");

    public static TempData Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            // The first read caches for the process lifetime; edits made to the file from outside
            // are only seen after the next Update.
            return _cached ??= Load(paths);
        }
    }

    public static T Update<T>(IApplicationPaths paths, Func<TempData, T> change)
    {
        lock (Gate)
        {
            // Load, not the cache, is the base, so the change applies to what is on disk.
            var data = Load(paths);          // re-read so the change applies to what is on disk
            var result = change(data);
            var path = FileOf(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write to a temp file and move over the target, so a crash mid-write leaves the old
            // file intact rather than a half-written one.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
            if (!OperatingSystem.IsWindows())
            {
                // Permissions are set before the move so the final file is never readable by
                // others, even briefly.
                File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);   // 0600
            }
            File.Move(tmp, path, overwrite: true);
            _cached = data;
            return result;
        }
    }

    private static TempData Load(IApplicationPaths paths)
    {
        var path = FileOf(paths);
        // A missing file or a JSON "null" both yield an empty store, but malformed JSON throws to
        // the caller.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<TempData>(File.ReadAllText(path), Json) ?? new TempData()
            : new TempData();
    }
}

/// <summary>What a filter needs to know about one title, already resolved.</summary>
public sealed record TempItemFacts(string Id, IReadOnlyCollection<string> Ancestors, IReadOnlyCollection<string> Libraries, string? Primary);

/// <summary>
/// Which titles a profile may show, and whether it is still running.
/// Pure — no I/O — so the unit tests can pin every rule on their own.
/// </summary>
public static class TempRules
{
    public static readonly TimeSpan ResumeWindow = TimeSpan.FromHours(4);
    public static readonly TimeSpan DeleteDelay = TimeSpan.FromHours(1);

    public static string Status(TempProfile p, DateTime now)
    {
        // A recorded end reason outranks everything, so an ended profile stays ended even if
        // re-enabled.
        if (p.EndedReason is { } ended)
        {
            return ended;
        }
        // Expiry counts at the exact instant: ExpiresAt equal to now is already expired.
        if (p.ExpiresAt is { } expires && expires <= now)
        {
            return "expired";
        }
        return p.Enabled ? "active" : "disabled";
    }

    public static bool Active(TempProfile p, DateTime now) => Status(p, now) == "active";

    /// <summary>Was this title started recently enough to count as a resume?</summary>
    public static bool InResumeWindow(TempProfile p, string itemId, DateTime now) =>
        p.LastStarts.TryGetValue(itemId, out var at) && now - at < ResumeWindow;

    /// <summary>May this title start now? A title started within the resume window
    /// still opens when the profile has no plays left.</summary>
    public static bool CanPlay(TempProfile p, string itemId, DateTime now) =>
        p.MaxPlays <= 0 || p.Plays < p.MaxPlays || InResumeWindow(p, itemId, now);

    /// <summary>Called once per reported start. Re-opening a title inside the window is free.</summary>
    public static void CountStart(TempProfile p, string itemId, DateTime now)
    {
        if (!InResumeWindow(p, itemId, now))
        {
            p.Plays++;
        }
        // The start time is refreshed even on a free resume, so each re-open extends that title's
        // window by another 4 hours.
        p.LastStarts[itemId] = now;
    }

    /// <summary>Spent, and nothing left to come back to.</summary>
    public static bool PlaysUsedUp(TempProfile p, DateTime now) =>
        p.MaxPlays > 0 && p.Plays >= p.MaxPlays && !p.LastStarts.Values.Any(at => now - at < ResumeWindow);

    public static bool WatchedEverything(TempProfile p, IReadOnlyCollection<string> leaves) =>
        p.AutoDisable && leaves.Count > 0 && leaves.All(p.Completed.Contains);

    /// <summary>Records the completion and, the first time, when the profile goes away.</summary>
    public static bool MarkWatched(TempProfile p, IReadOnlyCollection<string> leaves, DateTime now)
    {
        if (!WatchedEverything(p, leaves))
        {
            return false;
        }
        // ??= keeps the first deadline, so later completions do not push deletion back past one
        // hour.
        p.DeleteAt ??= now + DeleteDelay;
        return true;
    }

    public static bool ShouldDelete(TempProfile p, DateTime now) =>
        p.AutoDisable && p.DeleteAt is { } at && at <= now;

    /// <summary>A title is in when its own id was named, or when it sits inside
    /// a named title — a season inside a named series — or, when the profile is not
    /// exclusive, inside a named library.</summary>
    public static bool Allowed(TempProfile p, TempItemFacts item)
    {
        // Parents are matched only by the item's own id, while Items also cover the primary and
        // any ancestor; a season under a listed series passes through Ancestors.
        if (p.Items.Contains(item.Id) || p.Parents.Contains(item.Id)
            || item.Primary is { } primary && p.Items.Contains(primary)
            || item.Ancestors.Any(p.Items.Contains))
        {
            return true;
        }
        // Library membership counts only for non-exclusive profiles; an exclusive one ignores
        // Libraries entirely.
        return !p.Exclusive && item.Libraries.Any(p.Libraries.Contains);
    }

    /// <summary>What is wrong with the profile as saved — or null if it is safe to save.</summary>
    public static string? Validate(TempProfile p, DateTime now)
    {
        if (p.SingleItem && p.Items.Count != 1)
        {
            return "Bei „Nur ein Titel“ muss genau ein Titel freigegeben sein.";
        }
        if (p.Exclusive || p.SingleItem)
        {
            if (p.Items.Count == 0)
            {
                return "Bitte gib mindestens einen Film, eine Serie oder eine Staffel frei.";
            }
        }
        else if (p.Items.Count == 0 && p.Libraries.Count == 0)
        {
            return "Bitte gib mindestens einen Titel oder eine Bibliothek frei.";
        }
        // Every profile must have some end, so none can stay open forever.
        if (p.ExpiresAt == null && p.MaxPlays <= 0 && !p.AutoDisable)
        {
            return "Ein temporärer Zugang braucht ein Ende: Ablauf, maximale Wiedergaben oder Löschen nach dem Ansehen.";
        }
        if (p.ExpiresAt is { } expires && expires <= now)
        {
            return "Der Ablauf liegt in der Vergangenheit.";
        }
        // AutoDisable needs named titles, because watching a whole library can never complete.
        if (p.AutoDisable && p.Items.Count == 0)
        {
            return "„Nach dem Ansehen löschen“ braucht einzeln freigegebene Titel.";
        }
        return null;
    }
}
