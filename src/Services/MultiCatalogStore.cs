/*
 * Stores per-instance catalogs and one shared mirror state as camel-case JSON files in a plugin
 * folder under the configuration path, and resolves the mirror root from settings. Reads, writes
 * and deletes in this class share one lock. A missing or unparsable file reads as null, which the
 * public readers turn into an empty list or a fresh state. Writes are skipped while an uninstall
 * runs. Each state save bumps a counter that callers can poll for changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public static partial class MultiCatalogStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static readonly object Gate = new();

    /// <summary>
    /// Zählt jede Schreibung des Stands durch.
    /// </summary>
    private static int _stateVersion;
    /// <summary>
    /// Volatile.Read pairs with the Interlocked increment in SaveState, so a poller on another
    /// thread sees the latest count.
    /// </summary>
    public static int StateVersion => Volatile.Read(ref _stateVersion);

    /// <summary>
    /// Die Kennung landet im Dateinamen: nur westliche Buchstaben und
    /// Ziffern, höchstens 64 Zeichen.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9]{1,64}$")]
    private static partial Regex SafeId();

    private static string Dir(IApplicationPaths paths) =>
        Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin");

    private static string CatalogFile(IApplicationPaths paths, string id)
    {
        // For example, "a1" maps to multi-catalog-a1.json, while "../x" or an empty id throws
        // before any path is built.
        if (!SafeId().IsMatch(id))
        {
            throw new ArgumentException("Ungültige Instanz-Kennung", nameof(id));
        }
        return Path.Combine(Dir(paths), "multi-catalog-" + id + ".json");
    }

    private static string StateFile(IApplicationPaths paths) =>
        Path.Combine(Dir(paths), "multi-mirror.json");

    public static string DefaultMirrorRoot(IApplicationPaths paths) =>
        Path.Combine(paths.DataPath, "betterjellyfin-shared");

    public static string MirrorRoot(IApplicationPaths paths)
    {
        var configured = MultiStore.Read(paths).MirrorPath;
        // A null or empty configured path falls back to the default under the data path.
        return string.IsNullOrEmpty(configured) ? DefaultMirrorRoot(paths) : configured;
    }

    private static T? Load<T>(string file) where T : class
    {
        lock (Gate)
        {
            // Only JSON and IO failures become null; any other exception still reaches the caller.
            try { return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) : null; }
            catch (Exception ex) when (ex is JsonException or IOException) { return null; }
        }
    }

    private static void Save<T>(string file, T value)
    {
        lock (Gate)
        {
            if (Uninstaller.Running)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
            // Writing to a temp file and then moving it over the target leaves either the old file
            // or the complete new one, never a half-written file.
            File.Move(temp, file, overwrite: true);
        }
    }

    public static List<MultiCatalogItem> ReadCatalog(IApplicationPaths paths, string id) =>
        Load<List<MultiCatalogItem>>(CatalogFile(paths, id)) ?? new List<MultiCatalogItem>();

    public static void SaveCatalog(IApplicationPaths paths, string id, List<MultiCatalogItem> items) =>
        Save(CatalogFile(paths, id), items);

    public static void DeleteCatalog(IApplicationPaths paths, string id)
    {
        lock (Gate)
        {
            File.Delete(CatalogFile(paths, id));
        }
    }

    public static MultiMirrorState ReadState(IApplicationPaths paths) =>
        Load<MultiMirrorState>(StateFile(paths)) ?? new MultiMirrorState();

    public static void SaveState(IApplicationPaths paths, MultiMirrorState state)
    {
        Save(StateFile(paths), state);
        // The counter also increments when Save returned early during an uninstall.
        Interlocked.Increment(ref _stateVersion);
    }
}
