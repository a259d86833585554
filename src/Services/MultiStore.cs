using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Multi-Jellyfin-Zustand (multi.json, Plugin-Ordner BetterJellyfin/): eigene Instanz, gekoppelte Instanzen,
/// zentrales Verzeichnis, Schatten der zentralen Benutzer und die Grenzwerte der Firewall.
/// </summary>
public static class MultiStore
{
    private static readonly object Gate = new();

    /// <summary>Gelesener Stand je Datei mit dem Schreibzeitpunkt, aus dem er stammt.</summary>
    private static readonly Dictionary<string, (DateTime Written, MultiData Data)> Cache = new(StringComparer.Ordinal);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string FileOf(IApplicationPaths paths) => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "multi.json");

    /// <summary>Neue Kennung (32 Hexziffern).</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Der gespeicherte Stand. Callers get the shared cached object; changes to it are never saved.
    /// A file that exists but cannot be read gives a stand with <see cref="MultiData.Unreadable"/> set.
    /// </summary>
    public static MultiData Read(IApplicationPaths paths)
    {
        var file = FileOf(paths);
        lock (Gate)
        {
            var written = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
            if (Cache.TryGetValue(file, out var hit) && hit.Written == written)
            {
                return hit.Data;
            }

            var data = Load(file);
            if (data.InstanceId.Length == 0 && !data.Unreadable && !Uninstaller.Running)
            {
                // Die eigene Kennung entsteht beim ersten Lesen und bleibt danach fest.
                data.InstanceId = NewId();
                Save(file, data);
                written = File.GetLastWriteTimeUtc(file);
            }

            Cache[file] = (written, data);
            return data;
        }
    }

    /// <summary>Read, change, write atomically under a process-wide lock.</summary>
    public static T Update<T>(IApplicationPaths paths, Func<MultiData, T> change)
    {
        var file = FileOf(paths);
        lock (Gate)
        {
            var data = Load(file);
            // Eine unlesbare Datei wird nie mit einem leeren Stand überschrieben.
            if (data.Unreadable)
            {
                throw new InvalidOperationException("Die Multi-Daten sind nicht lesbar.");
            }

            if (data.InstanceId.Length == 0)
            {
                data.InstanceId = NewId();
            }

            var result = change(data);
            Save(file, data);
            Cache[file] = (File.GetLastWriteTimeUtc(file), data);
            return result;
        }
    }

    /// <summary>Backbone-Modus eingeschaltet (läuft bei jeder Anfrage).</summary>
    public static bool IsBackbone(IApplicationPaths paths)
    {
        var d = Read(paths);
        return d.Enabled && !d.Unreadable && d.Mode == "backbone";
    }

    /// <summary>Ob es Schatten zentraler Benutzer geben kann (läuft bei jeder Anfrage).</summary>
    public static bool MayHaveShadows(IApplicationPaths paths)
    {
        var d = Read(paths);
        return d.Enabled && !d.Unreadable && d.Shadows.Count > 0;
    }

    private static MultiData Load(string file)
    {
        if (!File.Exists(file))
        {
            return new MultiData();
        }

        try
        {
            return JsonSerializer.Deserialize<MultiData>(File.ReadAllText(file), Json) ?? new MultiData();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new MultiData { Unreadable = true };
        }
    }

    private static void Save(string file, MultiData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a temp file and then moving it over the target leaves the old file whole if
        // writing fails part way; access is restricted before the move.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
        MultiSecrets.Restrict(tmp);
        File.Move(tmp, file, true);
    }
}
