using System;
using System.Collections.Generic;
using System.Linq;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>The state of a temporary guest access: a normal user plus this profile, limited in time or plays.</summary>
public class TempProfile
{
    public string UserId { get; set; } = string.Empty;

    public string Note { get; set; } = string.Empty;

    public DateTime Created { get; set; }

    /// <summary>Expiry in UTC, null = no time limit.</summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>0 = unlimited. What counts as a play and what does not: <see cref="TempRules.CountStart"/>.</summary>
    public int MaxPlays { get; set; }

    /// <summary>Exactly one title is released.</summary>
    public bool SingleItem { get; set; }

    public bool Exclusive { get; set; } = true;

    public List<string> Items { get; set; } = [];

    public List<string> Parents { get; set; } = [];

    public List<string> Libraries { get; set; } = [];

    public bool AutoDisable { get; set; }

    /// <summary>False switches the access off.</summary>
    public bool Enabled { get; set; } = true;

    public string? EndedReason { get; set; }

    public DateTime? DeleteAt { get; set; }

    /// <summary>item id → start date and time (UTC), so a restart in the middle of a movie is not counted twice.</summary>
    public Dictionary<string, DateTime> LastStarts { get; set; } = [];

    /// <summary>Finished items.</summary>
    public List<string> Completed { get; set; } = [];

    public int Plays { get; set; }
}

/// <summary>The complete profile file of the temporary guest accesses (tempusers.json in the plugin folder).</summary>
public class TempData
{
    public Dictionary<string, TempProfile> Profiles { get; set; } = [];
}

/// <summary>What the rules need to know about one library item.</summary>
public sealed record TempItemFacts(
    string Id,
    IReadOnlyCollection<string> Ancestors,
    IReadOnlyCollection<string> Libraries,
    string? Primary);

/// <summary>The pure rules of a temporary access. Which state an item shows, how plays count, how the delete timer
/// works, which part of an item search a profile may see and how a new profile is checked. No Jellyfin inside,
/// so every case runs as a fast unit test.</summary>
public static class TempRules
{
    /// <summary>A resume of the same item within this time is not a new play.</summary>
    public static readonly TimeSpan ResumeWindow = TimeSpan.FromHours(4);

    /// <summary>After everything is watched the profile is removed after this time; enough for watching on.</summary>
    public static readonly TimeSpan DeleteDelay = TimeSpan.FromHours(1);

    /// <summary>State on the state column; a restriction wins over "active".</summary>
    public static string Status(TempProfile p, DateTime now)
    {
        // A set EndedReason wins over expiry and Enabled and is returned as it is.
        if (p.EndedReason is { } reason)
        {
            return reason;
        }

        // Expiry exactly at now already counts as expired, matching Validate, which rejects end <=
        // now.
        if (p.ExpiresAt is { } end && end <= now)
        {
            return "expired";
        }

        return p.Enabled ? "active" : "disabled";
    }

    public static bool Active(TempProfile p, DateTime now) => Status(p, now) == "active";

    /// <summary>The same item was started shortly before, e.g. a resume in the player.</summary>
    public static bool InResumeWindow(TempProfile p, string itemId, DateTime now)
        => p.LastStarts.TryGetValue(itemId, out var at) && now - at < ResumeWindow;

    /// <summary>A play may start: unlimited, still below the limit, or a resume within the window.</summary>
    public static bool CanPlay(TempProfile p, string itemId, DateTime now)
        => p.MaxPlays <= 0 || p.Plays < p.MaxPlays || InResumeWindow(p, itemId, now);

    /// <summary>Remembers a play start: a resume of the same item shortly after the last play does not count
    /// again; every entry also refreshes the marker.</summary>
    public static void CountStart(TempProfile p, string itemId, DateTime now)
    {
        // Example: a start at 20:00 and a resume at 23:59 count once; a start at 00:01, 4h01
        // later, counts again.
        if (!InResumeWindow(p, itemId, now))
        {
            p.Plays++;
        }

        // Every start refreshes the marker, so resuming at least every four hours keeps the window
        // open. PlaysUsedUp stays false while any start is still inside it.
        p.LastStarts[itemId] = now;
    }

    /// <summary>Play limit reached and no play still within its resume window.</summary>
    public static bool PlaysUsedUp(TempProfile p, DateTime now)
        => p.MaxPlays > 0 && p.Plays >= p.MaxPlays && !p.LastStarts.Values.Any(at => now - at < ResumeWindow);

    /// <summary>With delete after watching: everything that counts is finished. Without leaves (nothing freed)
    /// the rule does nothing.</summary>
    public static bool WatchedEverything(TempProfile p, IReadOnlyCollection<string> leaves)
        => p.AutoDisable && leaves.Count > 0 && leaves.All(p.Completed.Contains);

    /// <summary>Remembers "everything seen" the first time (UTC) and gives the last player a delay;
    /// a delete date already set stays untouched.</summary>
    public static bool MarkWatched(TempProfile p, IReadOnlyCollection<string> leaves, DateTime now)
    {
        if (!WatchedEverything(p, leaves))
        {
            return false;
        }

        // ??= keeps the first date. If everything is finished at 21:00, DeleteAt is 22:00 even
        // when this runs again at 21:30.
        p.DeleteAt ??= now + DeleteDelay;
        // The result is also true when the date was already set earlier.
        return true;
    }

    /// <summary>The delete date set after watching has passed.</summary>
    public static bool ShouldDelete(TempProfile p, DateTime now)
        => p.AutoDisable && p.DeleteAt is { } at && at <= now;

    /// <summary>May one library item appear in a search or on its detail page?</summary>
    public static bool Allowed(TempProfile p, TempItemFacts item)
    {
        bool Has(string id) => p.Items.Contains(id);

        // An item is visible if its own id or Primary is released, if it is a released parent, or
        // if any of its Ancestors is released.
        var available = Has(item.Id) || p.Parents.Contains(item.Id) ||
            (item.Primary is not null && Has(item.Primary)) ||
            item.Ancestors.Any(Has);
        // Release by library only applies to non-exclusive profiles; exclusive ones see only
        // released titles and parents.
        return available || (!p.Exclusive && item.Libraries.Any(p.Libraries.Contains));
    }

    /// <summary>Checks a new profile: which fields must be filled and whether there is still an end.</summary>
    public static string? Validate(TempProfile p, DateTime now)
    {
        // Checked first so that this message wins over the more general ones below.
        if (p.SingleItem && p.Items.Count != 1)
        {
            return "Bei „Nur ein Titel“ muss genau ein Titel freigegeben sein.";
        }

        if ((p.Exclusive || p.SingleItem) && p.Items.Count == 0)
        {
            return "Bitte gib mindestens einen Film, eine Serie oder eine Staffel frei.";
        }

        // A non-exclusive profile may release only libraries.
        if (!p.Exclusive && !p.SingleItem && p.Items.Count == 0 && p.Libraries.Count == 0)
        {
            return "Bitte gib mindestens einen Titel oder eine Bibliothek frei.";
        }

        if (p.ExpiresAt is null && p.MaxPlays <= 0 && !p.AutoDisable)
        {
            return "Ein temporärer Zugang braucht ein Ende: Ablauf, maximale Wiedergaben oder Löschen nach dem Ansehen.";
        }

        if (p.ExpiresAt is { } end && end <= now)
        {
            return "Der Ablauf liegt in der Vergangenheit.";
        }

        // WatchedEverything never fires on an empty leaf list, so without single titles the
        // profile would never be deleted.
        return p.AutoDisable && p.Items.Count == 0 ? "„Nach dem Ansehen löschen“ braucht einzeln freigegebene Titel." : null;
    }
}
