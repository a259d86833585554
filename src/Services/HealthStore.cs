/*
 * Persists library health data (findings, ignored list, settings and last-scan figures) as one
 * camel-case JSON file under the plugin configurations folder. Read and Update take the same
 * static lock, so within the process a reader never overlaps a write. Update loads the current
 * data, lets the caller mutate that object, saves it and returns whatever the callback produced. A
 * missing, unreadable or malformed file yields a fresh empty HealthData instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Library health: findings of the background scan, dismissal list and settings. Kept in one JSON file under
/// the plugin configurations folder.
/// </summary>
public static class HealthStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Resolves to a BetterJellyfin subfolder of the plugin configurations path; Update creates
    /// that folder on its first write.
    /// </summary>
    private static string FileOf(IApplicationPaths paths) => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "health.json");

    public static HealthData Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            return Load(paths);
        }
    }

    /// <summary>Atomic read-modify-write so the scheduled scan and an admin's ignore/config call cannot lose each other.</summary>
    public static T Update<T>(IApplicationPaths paths, Func<HealthData, T> change)
    {
        lock (Gate)
        {
            var data = Load(paths);
            var outcome = change(data);
            var file = FileOf(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writing to a .tmp sibling and then moving it over the target means an interrupted
            // write leaves the previous file in place instead of a truncated one.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(data, Json));
            File.Move(file + ".tmp", file, overwrite: true);
            return outcome;
        }
    }

    private static HealthData Load(IApplicationPaths paths)
    {
        try
        {
            var file = FileOf(paths);
            // A file holding a JSON null deserializes to null, which also falls back to empty
            // data.
            return File.Exists(file) ? JsonSerializer.Deserialize<HealthData>(File.ReadAllText(file), Json) ?? new HealthData() : new HealthData();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Other exception types still propagate to the caller.
            return new HealthData();
        }
    }
}

public class HealthData
{
    public List<HealthFinding> Findings { get; set; } = new();

    public List<string> Ignored { get; set; } = new();

    public HealthSettings Settings { get; set; } = new();

    public DateTime? Scanned { get; set; }

    public int Seconds { get; set; }

    public int Checked { get; set; }
}

public class HealthFinding
{
    public string ItemId { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string Level { get; set; } = "info";

    public string Text { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Type { get; set; } = "Movie";

    public string Library { get; set; } = string.Empty;

    public string PosterId { get; set; } = string.Empty;

    public long Size { get; set; }

    public List<string> Others { get; set; } = new();
}

public class HealthSettings
{
    public int EveryDays { get; set; } = 7;

    public string Language { get; set; } = "de";

    public List<string> Off { get; set; } = new();

    public List<string> SkipLibraries { get; set; } = new();
}
