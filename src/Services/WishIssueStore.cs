/*
 * Keeps the issue list in one compact camelCase JSON file, issues.json, under the plugin
 * configuration folder, and runs every access under one shared lock. Read returns the stored list,
 * or an empty one when the file is missing or cannot be read or parsed. Update loads the list,
 * passes it to the caller's change, then trims it, writes it back and returns the change's result.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public static class WishIssueStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private static string File(IApplicationPaths paths)
        => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "issues.json");

    public static readonly string[] Kinds = ["video", "audio", "subtitle", "other"];
    public static readonly string[] States = ["open", "working", "fixed", "rejected"];

    public const int MaxIssues = 2000;

    public static List<WishIssue> Read(IApplicationPaths paths)
    {
        lock (Gate) return Load(paths);
    }

    private static List<WishIssue> Load(IApplicationPaths paths)
    {
        try
        {
            return File(paths) is { } path && System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<List<WishIssue>>(System.IO.File.ReadAllText(path), Json) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public static T Update<T>(IApplicationPaths paths, Func<List<WishIssue>, T> change)
    {
        lock (Gate)
        {
            var path = File(paths);
            var issues = System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<List<WishIssue>>(System.IO.File.ReadAllText(path), Json) ?? []
                : [];
            var result = change(issues);
            // While Uninstaller.Running is set, the change still runs but nothing is written, so
            // the file is neither created nor changed.
            if (Uninstaller.Running)
                return result;
            // Drops the earliest fixed or rejected entries in list order. With 2003 entries, the
            // first three closed ones go. If too few are closed, the list stays above MaxIssues.
            while (issues.Count > MaxIssues)
            {
                var old = issues.FindIndex(i => i.Status is "fixed" or "rejected");
                if (old < 0)
                    break;
                issues.RemoveAt(old);
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File(paths))!);
            System.IO.File.WriteAllText(File(paths), JsonSerializer.Serialize(issues, Json));
            return result;
        }
    }
}
