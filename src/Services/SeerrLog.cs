/*
 * Keeps a diagnostic log for Seerr as JSON in the plugin's configuration folder, newest entry
 * first and capped at 200. Add loads the whole list through Read, puts the new entry at the front
 * and rewrites the file through a temporary copy. Both methods share one static lock, so calls
 * within this process run one at a time. A missing, unreadable or malformed file reads as an empty
 * list, so the next Add starts a new log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>One entry in Seerr's diagnostic log.</summary>
public sealed record SeerrLogEntry(DateTime At, string Level, string Title, string Message);

/// <summary>The persisted, capped Seerr log.</summary>
public static class SeerrLog
{
    /// <summary>
    /// The cap is applied on every write: with 200 entries stored, an Add saves the new entry plus
    /// the 199 newest older ones.
    /// </summary>
    private const int Keep = 200;
    private static readonly object Gate = new();

    private static string FileOf(IApplicationPaths paths) =>
        Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "seerr-log.json");

    public static List<SeerrLogEntry> Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            try
            {
                var path = FileOf(paths);
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<List<SeerrLogEntry>>(File.ReadAllText(path)) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // Not worth crashing a log viewer over.
                return new();
            }
        }
    }

    public static void Add(IApplicationPaths paths, string level, string title, string message)
    {
        lock (Gate)
        {
            // Read takes Gate again; C# locks are reentrant on the same thread, so this does not
            // deadlock.
            var entries = Read(paths);
            entries.Insert(0, new SeerrLogEntry(DateTime.UtcNow, level, title, message));
            try
            {
                var path = FileOf(paths);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Write-then-rename: no half-written log survives a crash
                // or a second save landing meanwhile.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(entries.Take(Keep)));
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging must never break the thing it is logging.
            }
        }
    }
}
