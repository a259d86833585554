using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// What is wrong with a title that is already there — the other half of the wishlist.
/// <para>
/// A wish asks for something that is <em>not</em> in the library yet; an issue complains about
/// something that <em>is</em>: a video that will not play, dead subtitles, a broken title. The two
/// live in separate stores because they age differently — wishes wait to be fulfilled and are done
/// when the item shows up, issues wait to be worked on.
/// </para>
/// </summary>
public class WishIssue
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string UserId { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// The affected Jellyfin item, hex without dashes (Guid "N" format). May be empty.
    /// </summary>
    public string ItemId { get; set; } = string.Empty;

    /// <summary>Jellyfin item whose poster represents the title, hex without dashes.</summary>
    public string PosterId { get; set; } = string.Empty;

    /// <summary>Title at the time of reporting — what is left once the item is deleted.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Jellyfin item type ("Movie", "Series", …) for opening the title later.</summary>
    public string Type { get; set; } = "Movie";

    public string Kind { get; set; } = "other";

    /// <summary>What is wrong, in the user's own words.</summary>
    public string Message { get; set; } = string.Empty;

    public string Status { get; set; } = "open";

    public DateTime Created { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// What was done about the title when the issue was handled. Empty = nothing automatic was done.
    /// </summary>
    public string Action
    {
        get;
        set;
    }

    /// <summary>
    /// Made visible to everyone on the server?
    /// </summary>
    public bool Shared
    {
        get;
        set;
    }

    /// <summary>
    /// The messages exchanged about the issue.
    /// </summary>
    public List<WishMessage> Messages
    {
        get;
        set;
    } = [];

    /// <summary>
    /// Last change.
    /// </summary>
    public DateTime? Updated
    {
        get;
        set;
    }
}

/// <summary>
/// The issue list on disk, next to the other plugin settings.
/// </summary>
public static class WishIssueStore
{
    /// <summary>
    /// This is a soft limit: open and working issues are never dropped, so the list may grow past
    /// it.
    /// </summary>
    public const int MaxIssues = 2000;

    /// <summary>
    /// The kinds are a closed set on purpose: the client renders one icon and one label per kind.
    /// </summary>
    public static readonly string[] Kinds =
    [
        "video", // picture
        "audio", // sound
        "subtitle", // dead, missing or mid-stream subtitles
        "other",
    ];

    /// <summary>
    /// Where an issue stands. <c>open</c> is where it starts; the rest is progress and the outcome.
    /// </summary>
    public static readonly string[] States = ["open", "working", "fixed", "rejected"];

    /// <summary>
    /// One process-wide lock covers every read and write of the file, whatever the paths instance.
    /// </summary>
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public static List<WishIssue> Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            return Load(paths);
        }
    }

    /// <summary>
    /// Runs <paramref name="change"/> against the stored list and writes it back, all under one
    /// lock, so concurrent reports can never overwrite each other's additions.
    /// </summary>
    public static T Update<T>(IApplicationPaths paths, Func<List<WishIssue>, T> change)
    {
        lock (Gate)
        {
            // Unlike Read, a file that cannot be read or parsed throws here rather than being
            // replaced with an empty list.
            var issues = Parse(paths);
            var result = change(issues);
            // The change still runs and its result is returned, but nothing is written to disk.
            if (Uninstaller.Running)
            {
                // Nothing gets persisted after the plugin is gone — a late writer must not recreate
                // the folder the uninstaller just removed.
                return result;
            }

            // Only decided issues age out — they are history, not a to-do list.
            while (issues.Count > MaxIssues)
            {
                // The oldest decided issue in list order is removed first; once none are left, the
                // loop stops even above the limit.
                var index = issues.FindIndex(i => i.Status is "fixed" or "rejected");
                if (index < 0)
                {
                    break;
                }

                issues.RemoveAt(index);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(File(paths))!);
            // The whole list is rewritten on every update; readers wait on the same lock, so they
            // never see a half-written file.
            System.IO.File.WriteAllText(File(paths), JsonSerializer.Serialize(issues, Json));
            return result;
        }
    }

    private static string File(IApplicationPaths paths)
    {
        return Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "issues.json");
    }

    private static List<WishIssue> Load(IApplicationPaths paths)
    {
        try
        {
            return Parse(paths);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static List<WishIssue> Parse(IApplicationPaths paths)
    {
        var file = File(paths);
        // A file holding the JSON literal null yields an empty list rather than null.
        return System.IO.File.Exists(file)
            ? JsonSerializer.Deserialize<List<WishIssue>>(System.IO.File.ReadAllText(file), Json) ?? []
            : [];
    }
}
