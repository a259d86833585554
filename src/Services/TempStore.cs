using System;
using System.IO;
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>JSON file behind the profiles; writes go atomically through a temporary file beside it.</summary>
public static class TempStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// One static lock for the whole process serialises cache access and all file writes.
    /// </summary>
    private static readonly object Gate = new();
    private static TempData? _cached;

    private static string FileOf(IApplicationPaths paths) => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "tempusers.json");

    /// <summary>Cached read-only view. Reads never write back.</summary>
    public static TempData Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            // The first call loads from disk; later calls return the same shared instance. A
            // missing file gives an empty TempData.
            return _cached ?? (_cached = Load(paths));
        }
    }

    /// <summary>Read, change, write atomically under a process-wide lock.</summary>
    public static T Update<T>(IApplicationPaths paths, Func<TempData, T> change)
    {
        lock (Gate)
        {
            // This loads fresh from disk rather than using the cache. If change throws, nothing is
            // written and the cache stays as it was.
            var data = Load(paths);
            var result = change(data);
            var file = FileOf(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writing to .tmp and then moving it with overwrite means readers see either the old
            // file or the new one, never a half-written one.
            var partial = file + ".tmp";
            File.WriteAllText(partial, JsonSerializer.Serialize(data, Json));
            if (!OperatingSystem.IsWindows())
            {
                // before the rename: File.Move carries the mode over, afterwards the profile file might
                // stay group or world readable.
                File.SetUnixFileMode(partial, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            File.Move(partial, file, true);
            // The cache is replaced only after the move succeeded.
            _cached = data;
            return result;
        }
    }

    private static TempData Load(IApplicationPaths paths)
    {
        var file = FileOf(paths);
        // A file holding JSON null gives an empty TempData; malformed JSON throws out of Read and
        // Update.
        return File.Exists(file)
            ? JsonSerializer.Deserialize<TempData>(File.ReadAllText(file), Json) ?? new TempData()
            : new TempData();
    }
}
