/*
 * Keeps a newest-first JSON log of write actions, capped at Keep entries, in the media store
 * directory. Add holds the shared lock while it reads the whole list, puts the new entry first,
 * trims the list and writes it back through a temp file. Read returns an empty list when the file
 * is missing, holds JSON null, or is malformed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

/// <summary>Was unser Medien bei den Mitnutzern tut – fürs Protokoll.</summary>
public sealed record MediaActivity(
    DateTime At,
    string User,      // wer den Auftrag ausgelöst hat (leer = Hintergrund)
    string Action,   // was es tat, z. B. "Serie gelöscht", "Suche: Dune"
    string Target,   // woran, z. B. der Name der Serie
    bool Ok,
    string Result);

/// <summary>Kleines, nicht-kritisches Protokoll aller schreibenden Aktionen.</summary>
public static class MediaActivityLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// With 501 entries after an insert, RemoveRange(500, 1) drops the oldest one.
    /// </summary>
    private const int Keep = 500;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static string FileOf(IApplicationPaths paths)
        => Path.Combine(MediaStore.Dir(paths), "media-activity.json");

    public static List<MediaActivity> Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            var file = FileOf(paths);
            try
            {
                return File.Exists(file)
                    ? JsonSerializer.Deserialize<List<MediaActivity>>(File.ReadAllText(file), Json)
                        ?? new List<MediaActivity>()
                    : new List<MediaActivity>();
            }
            catch (JsonException) { return new List<MediaActivity>(); }
        }
    }

    public static void Add(IApplicationPaths paths,
        string user, string action, string target, bool ok, string result)
    {
        // Add calls Read while holding Gate; a C# lock can be re-entered by the same thread, so
        // this does not deadlock.
        lock (Gate)
        {
            var items = Read(paths);
            // Result text longer than 300 characters is cut to its first 300.
            items.Insert(0, new MediaActivity(DateTime.UtcNow, user, action, target,
                ok, result.Length > 300 ? result[..300] : result));
            if (items.Count > Keep) items.RemoveRange(Keep, items.Count - Keep);

            var file = FileOf(paths);
            Directory.CreateDirectory(MediaStore.Dir(paths));
            // The new list is written in full to the temp file and restricted before it is moved
            // over the log, so the log file is not left half-written.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(items, Json));
            MultiSecrets.Restrict(tmp);
            File.Move(tmp, file, overwrite: true);
        }
    }
}
