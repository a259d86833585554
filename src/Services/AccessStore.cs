/*
 * Stores a per-user access profile in access.json inside the plugin's configuration folder and
 * decides whether an item may be seen. AccessStore serves reads from a cached copy. Update reloads
 * the file under a lock, applies the caller's change, writes the file atomically and clears
 * AccessCache. AccessCache keeps the view expanded from a profile per user for ten minutes.
 * AccessRules.Allowed then checks one item's facts against that view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Gezielte Nutzergruppen: Zugriffsprofil je UserId (access.json, Plugin-Ordner BetterJellyfin/).
/// Werte: off = Jellyfin-Standard, allow = nur Freigabenliste
/// (Einzelstücke, Bibliotheken), block = alles AUSSER der Liste.
/// </summary>
public class AccessProfile
{
    public string Mode { get; set; } = "off";
    public List<string> Libraries { get; set; } = new();
    public List<string> Items { get; set; } = new();
    public bool? PrevAllFolders { get; set; }
    public List<string> PrevFolders { get; set; } = new();
    public DateTime Changed { get; set; }
}

public class AccessData
{
    /// <summary>
    /// Keyed by user id string with the default, case-sensitive comparer.
    /// </summary>
    public Dictionary<string, AccessProfile> Users { get; set; } = new();
}

public static class AccessStore
{
    /// <summary>
    /// One lock covers both Read and Update, so within this process two updates cannot interleave
    /// their load, change and write steps.
    /// </summary>
    private static readonly object Gate = new();
    private static AccessData? _cached;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string FileOf(IApplicationPaths paths) => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "access.json");

    public static AccessData Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            // Only the first call reads the disk. Later calls return the same cached object, so
            // edits made to access.json by other means are not seen until the next Update.
            return _cached ??= Load(paths);
        }
    }

    public static T Update<T>(IApplicationPaths paths, Func<AccessData, T> change)
    {
        lock (Gate)
        {
            // Loads from disk rather than the cache, so the change is applied to the file's
            // current contents.
            var data = Load(paths);
            var result = change(data);
            var file = FileOf(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var tmp = file + ".tmp";
            // The data is written to a .tmp file and then moved over the target with overwrite. If
            // writing fails, the old file stays intact and the cache is not replaced.
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
            File.Move(tmp, file, true);
            _cached = data;
            AccessCache.Clear();
            return result;
        }
    }

    private static AccessData Load(IApplicationPaths paths)
    {
        var file = FileOf(paths);
        if (!File.Exists(file))
        {
            return new AccessData();
        }

        // A file containing the JSON literal null yields empty data, while malformed JSON throws.
        return JsonSerializer.Deserialize<AccessData>(File.ReadAllText(file), Json) ?? new AccessData();
    }

    /// <summary>Aktiv = eine Richtung gesetzt (allow oder block).</summary>
    public static bool Active(AccessProfile p) => p != null && (p.Mode == "allow" || p.Mode == "block");
}

/// <summary>
/// Was ein Eintrag für die Zugriffsentscheidung ist: Id, Vorfahren,
/// Bibliotheken, Primär-Eintrag und Künstler.
/// </summary>
public sealed record AccessFacts(string Id, IReadOnlyCollection<string> Ancestors, IReadOnlyCollection<string> Libraries, string? Primary, IReadOnlyCollection<string> Artists);

/// <summary>Aufgelöste Regelsicht eines Zugriffsprofils.</summary>
public sealed class AccessView
{
    public bool Allow { get; init; }
    public HashSet<string> Libraries { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Items { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Parents { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Artists { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public static class AccessRules
{
    public const string LiveTv = "livetv";

    /// <summary>
    /// hit means the item, its primary entry, any ancestor or any artist is listed. std means one
    /// of its libraries is listed. In allow mode, any hit, any std or a listed parent permits the
    /// item. In block mode, an item is permitted only if it has neither a hit nor a std. Example:
    /// with Items {A}, an item whose ancestor is A passes in allow mode and is refused in block
    /// mode.
    /// </summary>
    public static bool Allowed(AccessView v, AccessFacts f)
    {
        var hit = v.Items.Contains(f.Id)
            || (f.Primary != null && v.Items.Contains(f.Primary))
            || f.Ancestors.Any(v.Items.Contains)
            || f.Artists.Any(v.Artists.Contains);
        var std = f.Libraries.Any(v.Libraries.Contains);
        return v.Allow ? hit || std || v.Parents.Contains(f.Id) : !hit && !std;
    }
}

public static class AccessCache
{
    /// <summary>
    /// Maps a user key to the time its view was built and the view itself.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime At, AccessView View)> Views = new();

    // Ungültig über AccessStore.Update bzw. Zeitablauf.
    public static void Clear() => Views.Clear();

    private static readonly TimeSpan Life = TimeSpan.FromMinutes(10);
    public static AccessView Get(ILibraryManager library, string user, AccessProfile p)
    {
        var now = DateTime.UtcNow;
        // A view younger than ten minutes is returned unchanged, and the profile passed in is then
        // ignored. For example, a view built nine minutes ago is reused, while one built ten
        // minutes ago is rebuilt.
        if (Views.TryGetValue(user, out var e) && now - e.At < Life)
        {
            return e.View;
        }

        var v = AccessOps.Expand(library, p);
        // Two concurrent callers for the same user may both expand a view. In that case the later
        // write simply replaces the earlier one.
        Views[user] = (now, v);
        return v;
    }
}
