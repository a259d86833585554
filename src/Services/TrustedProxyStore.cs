using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

// The trusted proxy list lives in its own small store. It is read once and
// then cached, because the middleware consults it on every request. When the
// store does not exist yet, the list kept by the multi-auth store is used.
public static class TrustedProxyStore
{
    /// <summary>
    /// One lock covers both cached fields, so readers never see a parsed list built from a
    /// different raw list than the one stored.
    /// </summary>
    private static readonly object Gate = new();
    private static IReadOnlyList<MultiIpNet>? _parsed;
    private static List<string>? _raw;

    private static string FileOf(IApplicationPaths paths)
    {
        return Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "trusted-proxies.json");
    }

    private static List<string> Load(IApplicationPaths paths)
    {
        var file = FileOf(paths);
        try
        {
            if (File.Exists(file))
            {
                return System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)) ?? new List<string>();
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException)
        {
            // A corrupt or unreadable file yields an empty list rather than falling back to the
            // multi-auth list.
            return new List<string>();
        }

        // First load: take over the list the multi-auth store keeps.
        return MultiStore.Read(paths).TrustedProxies;
    }

    // The raw list, for persisting it again and for admin display.
    public static List<string> Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            // Loaded lazily on first use and kept for the life of the process; later changes to
            // the file on disk are only seen through Save.
            _raw ??= Load(paths);
            // Returns a copy so callers can edit the list without changing the cached one.
            return _raw.ToList();
        }
    }

    public static IReadOnlyList<MultiIpNet> Parsed(IApplicationPaths paths)
    {
        lock (Gate)
        {
            _raw ??= Load(paths);
            // Entries that MultiIpNet.Parse rejects come back null and are dropped here, so one
            // bad line never blocks the others.
            return _parsed ??= _raw.Select(MultiIpNet.Parse).OfType<MultiIpNet>().ToList();
        }
    }

    public static void Save(IApplicationPaths paths, IEnumerable<string> proxies)
    {
        var list = proxies.ToList();
        lock (Gate)
        {
            var file = FileOf(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Written to a temporary file first and then moved over the old one, so a crash
            // mid-write never leaves a half-written list.
            File.WriteAllText(file + ".tmp", System.Text.Json.JsonSerializer.Serialize(list));
            File.Move(file + ".tmp", file, true);
            _raw = list;
            // Cleared so the next Parsed call rebuilds from the new raw list.
            _parsed = null;
        }
    }
}
