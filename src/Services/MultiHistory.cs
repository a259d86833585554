/*
 * Keeps a JSON file of the titles that accounts from other instances played here. Repeat plays of
 * the same item by the same account within six hours are merged into one entry with a count. Every
 * Note and every Read loads the whole file under one lock. Note rewrites the file in full through
 * a temporary file and keeps at most 5000 entries.
 */
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Was Konten anderer Instanzen von hier abgespielt haben (über Peer/Media).</summary>
public sealed class MultiHistoryEntry
{
    public string Instance { get; set; } = string.Empty;

    public string User { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Item { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Kind { get; set; } = string.Empty;

    public DateTime Start { get; set; }

    public DateTime Last { get; set; }

    public int Count { get; set; }
}

/// <summary>Ablage des Abrufverlaufs, neueste zuerst, höchstens 5000 Einträge.</summary>
public static class MultiHistory
{
    /// <summary>
    /// Applied when writing. The list is ordered newest-first by first sighting, so trimming drops
    /// the entries first seen longest ago.
    /// </summary>
    private const int Max = 5000;

    /// <summary>Abrufe desselben Titels durch dasselbe Konto innerhalb dieser Zeit zählen als einer.</summary>
    private static readonly TimeSpan Same = TimeSpan.FromHours(6);

    /// <summary>
    /// One lock for the process keeps a Note's load, change and write from interleaving with
    /// another Note or with a Read.
    /// </summary>
    private static readonly object Gate = new();

    private static string File(IApplicationPaths paths) =>
        Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "multi-history.json");

    private static List<MultiHistoryEntry> Load(IApplicationPaths paths)
    {
        try
        {
            // A missing file yields an empty list, as does a file whose JSON is literally null.
            return System.IO.File.Exists(File(paths))
                ? JsonSerializer.Deserialize<List<MultiHistoryEntry>>(System.IO.File.ReadAllText(File(paths))) ?? new()
                : new();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // An unreadable or unparsable file also yields an empty list, and the next Note then
            // writes that fresh list over it.
            return new();
        }
    }

    /// <summary>Merkt einen Abruf; derselbe Titel desselben Kontos wird hochgezählt.</summary>
    public static void Note(IApplicationPaths paths, MultiHistoryEntry seen)
    {
        lock (Gate)
        {
            var list = Load(paths);
            // Matches on instance, account and item, plus a gap of under six hours. With an entry
            // last seen at 10:00, a play at 15:59 is counted into it and a play at 16:00 starts a
            // new entry. A play older than the entry also matches, because a negative gap is below
            // six hours. Find takes the first match in list order.
            var had = list.Find(e => e.Instance == seen.Instance && e.User == seen.User && e.Item == seen.Item && seen.Last - e.Last < Same);
            if (had is null)
            {
                // A new entry opens its own window: Start equals Last and Count is 1, whatever
                // values the caller passed.
                seen.Start = seen.Last;
                seen.Count = 1;
                list.Insert(0, seen);
            }
            else
            {
                had.Last = seen.Last;
                // The entry stays where it is in the list even though its Last time moves forward.
                had.Count++;
            }

            var file = File(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The list is written to a .tmp file and then moved over the target with overwrite, so
            // a reader never sees a half-written file.
            System.IO.File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(list.Take(Max)));
            System.IO.File.Move(file + ".tmp", file, true);
        }
    }

    /// <summary>Die letzten Abrufe, wahlweise einer Instanz und eines Kontos.</summary>
    public static List<MultiHistoryEntry> Read(IApplicationPaths paths, string? instance, string? user, int limit)
    {
        lock (Gate)
        {
            // A null or empty instance or user turns that filter off. Results are sorted by Last,
            // not by list order, before limit is applied.
            return Load(paths)
                .Where(e => string.IsNullOrEmpty(instance) || e.Instance == instance)
                .Where(e => string.IsNullOrEmpty(user) || e.User == user)
                .OrderByDescending(e => e.Last)
                .Take(limit)
                .ToList();
        }
    }
}
