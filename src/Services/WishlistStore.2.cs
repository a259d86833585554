/*
 * Keeps the wishlist and its settings in one camelCase JSON file under the plugin configuration
 * path, plus the helpers that filter incoming wish values, season numbers and option lists. Every
 * read and every read-modify-write goes through one static lock; Update writes to a temporary file
 * and moves it over the real one. A file that fails to parse is copied aside under a timestamped
 * name and treated as empty, so the next Update writes an empty-based state over the original.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Seerr-Konto je Nutzer.
/// </summary>
public class SeerrAccess
{
    public int SeerrId { get; set; }
    public int Permissions { get; set; }
    public bool ById { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>Wunschliste im Jellyfin-Konfigurationsverzeichnis.</summary>
public class WishlistData
{
    public List<WishItem> Items { get; set; } = [];

    public List<string> Readers { get; set; } = [];

    public List<string> Editors { get; set; } = [];

    public List<string> Forwarders { get; set; } = [];

    public bool ForwardOwn { get; set; } = true;

    /// <summary>Optionslisten des Wunschfelds; null = Standardlisten.</summary>
    public WishOptions Options { get; set; }

    public List<int> SeerrIgnored { get; set; } = [];

    /// <summary>Prüfabstand der Hintergrundaufgabe in Stunden (1–168).</summary>
    public int ReleaseCheckHours { get; set; } = 6;

    public int RejectedKeepDays { get; set; }

    public string DefaultProfile { get; set; }

    public List<string> ProfileCreators { get; set; } = [];

    public List<string> ProgressViewers { get; set; } = [];

    public Dictionary<string, List<WishProfile>> UserProfiles { get; set; } = [];

    public Dictionary<string, string> UserDefaultProfile { get; set; } = [];

    public Dictionary<string, ProfileRule> ProfileRules { get; set; } = [];

    public List<WishProfile> Profiles { get; set; } = [];

    /// <summary>Seerr-Konten: Jellyfin-Benutzername → Konto.</summary>
    public Dictionary<string, SeerrAccess> SeerrAccess { get; set; } = [];

    public List<string> AutoDownload { get; set; } = [];
}

/// <summary>Gelesen und geändert wird immer unter derselben Sperre, sonst überschreiben
/// Hintergrundauftrag und Seitenaufruf einander.</summary>
public static class WishlistStore
{
    private static readonly object Gate = new();

    /// <summary>
    /// WishRelease treats only "open" and "progress" as still pending.
    /// </summary>
    public static readonly string[] Statuses = ["open", "progress", "done", "rejected"];

    public static WishlistData Read(IApplicationPaths paths)
    {
        // Each call deserializes a new object, so edits to it are lost unless made inside Update.
        lock (Gate) { return Load(paths); }
    }

    /// <summary>
    /// Defaults are built anew on every call.
    /// </summary>
    public static WishOptions OptionsOf(WishlistData data) => data.Options ?? WishOptions.Defaults();

    public static T Update<T>(IApplicationPaths paths, Func<WishlistData, T> change)
    {
        lock (Gate)
        {
            var data = Load(paths);
            // change runs on freshly loaded data under the lock; if it throws, nothing is written.
            var result = change(data);
            var file = FileOf(paths);
            // Creates the BetterJellyfin folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writing to a temporary file and then moving it means a failed write leaves the
            // previous file in place.
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(data, Json));
            File.Move(temp, file, overwrite: true);
            return result;
        }
    }

    private static WishlistData Load(IApplicationPaths paths)
    {
        var file = FileOf(paths);
        try
        {
            // A missing file or a JSON null gives default settings: empty lists, ForwardOwn true,
            // ReleaseCheckHours 6.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<WishlistData>(File.ReadAllText(file), Json) ?? new()
                : new();
        }
        catch (JsonException)
        {
            // Defekte Datei nicht stumm mit einem leeren Stand überschreiben:
            // erst wegrücken, damit nichts noch Brauchbares verloren geht.
            try { File.Copy(file, file + ".defekt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture), overwrite: true); }
            catch (IOException) { }
            // Only parse errors land here; read errors propagate to the caller.
            return new();
        }
    }

    /// <summary>Einen Wert gegen die bekannte Liste prüfen: unbekannte Werte werden
    /// verworfen, außer dem ausdrücklich beibehaltenen.</summary>
    public static string CleanOne(string value, IEnumerable<WishOption> known, string keep = null)
        => value == null || (value != keep && !known.Any(o => o.Key == value)) ? null : value;

    /// <summary>
    /// Output follows the known order, not the input order. Example: values ["4k","x","720p"] with
    /// known 720p, 1080p, 4k gives ["720p","4k"]. Duplicates collapse, null values give an empty
    /// list, and the key match is case-sensitive.
    /// </summary>
    public static List<string> CleanMany(IEnumerable<string> values, IEnumerable<WishOption> known,
        IEnumerable<string> keep = null)
    {
        var wanted = values?.ToHashSet() ?? [];
        var list = known.Select(o => o.Key).Where(wanted.Contains).ToList();
        // Kept values are appended after the known ones, and the Contains check stops a kept value
        // that is also a known key from appearing twice.
        list.AddRange((keep ?? []).Where(k => wanted.Contains(k) && !list.Contains(k)));
        return list;
    }

    /// <summary>Staffelwünsche eingehen lassen: je Zahl höchstens einmal,
    /// nur echte Staffelnummern (1–999), höchstens 200 von ihnen.</summary>
    public static List<int> CleanSeasons(IEnumerable<int> seasons)
        => (seasons ?? [])
            .Where(n => n is > 0 and < 1000)
            .Distinct()
            .Order()
            .Take(200)
            .ToList();

    /// <summary>Eine Auswahlliste eingehen lassen: leere Anzeigenamen raus,
    /// derselbe Schlüssel nur einmal, höchstens 30 Einträge.</summary>
    public static List<WishOption> CleanOptions(IEnumerable<WishOption> list)
    {
        // Keys are compared ignoring case, so "4K" after "4k" is dropped.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<WishOption>();
        foreach (var o in list ?? [])
        {
            var label = (o.Label ?? string.Empty).Trim();
            // A blank key falls back to the label: key empty and label " Dolby " give key and
            // label "Dolby".
            var key = string.IsNullOrWhiteSpace(o.Key) ? label : o.Key.Trim();
            // Limits apply after trimming, and invalid or duplicate entries are skipped before the
            // cap check, so they take no slot.
            if (label.Length == 0 || label.Length > 40 || key.Length > 40 || !keys.Add(key))
            {
                continue;
            }

            // Reached only by an entry that would be added, so the loop stops at the 31st valid
            // one.
            if (result.Count >= 30)
            {
                break;
            }

            result.Add(new WishOption { Key = key, Label = label });
        }

        return result;
    }

    private static string FileOf(IApplicationPaths paths) =>
        Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "wishlist.json");

    /// <summary>
    /// WhenWritingNull omits a null Options, so it reads back as null and OptionsOf supplies the
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };
}
