using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Eine Platte im Bericht — ihr Weg, ihr Stand, und was wann komme.</summary>
public sealed record Disk(string Mount, List<string> Libraries, long Total, long Free, double? DaysLeft);

/// <summary>Stand der Platten an einem Tag — für die Schätzung von DaysLeft.</summary>
public sealed record StorageSample(DateTime At, Dictionary<string, long> Used);

/// <summary>
/// Auswertungen für die Admin-Übersicht: Gründe der Umwandlung, Stand der Platten und
/// der Speicher-Verlauf.
/// </summary>
public static class AdminOverview
{
    /// <summary>
    /// <c>transcodeReasons</c> als Wörter. Unbekanntes bleibt als Kennung stehen.
    /// </summary>
    private static readonly Dictionary<string, string> Reasons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ContainerNotSupported"] = "Container passt nicht",
        ["VideoCodecNotSupported"] = "Video-Codec",
        ["AudioCodecNotSupported"] = "Audio-Codec",
        ["SubtitleCodecNotSupported"] = "Untertitel werden eingebrannt",
        ["AudioIsExternal"] = "Externe Tonspur",
        ["SecondaryAudioNotSupported"] = "Zweite Tonspur",
        ["VideoProfileNotSupported"] = "Video-Profil",
        ["VideoLevelNotSupported"] = "Video-Level",
        ["VideoResolutionNotSupported"] = "Auflösung",
        ["VideoBitDepthNotSupported"] = "Farbtiefe",
        ["VideoFramerateNotSupported"] = "Bildrate",
        ["RefFramesNotSupported"] = "Referenzbilder",
        ["AnamorphicVideoNotSupported"] = "Anamorph",
        ["InterlacedVideoNotSupported"] = "Zeilensprung",
        ["AudioChannelsNotSupported"] = "Tonkanäle",
        ["AudioProfileNotSupported"] = "Audio-Profil",
        ["AudioSampleRateNotSupported"] = "Abtastrate",
        ["AudioBitDepthNotSupported"] = "Audio-Bittiefe",
        ["ContainerBitrateExceedsLimit"] = "Bitrate zu hoch für die Verbindung",
        ["VideoBitrateNotSupported"] = "Video-Bitrate",
        ["AudioBitrateNotSupported"] = "Audio-Bitrate",
        ["UnknownVideoStreamInfo"] = "Video unbekannt",
        ["UnknownAudioStreamInfo"] = "Audio unbekannt",
        ["DirectPlayError"] = "Direkte Wiedergabe fehlgeschlagen",
        ["VideoRangeTypeNotSupported"] = "HDR wird umgewandelt",
        ["VideoCodecTagNotSupported"] = "Codec-Kennung",
        ["StreamCountExceedsLimit"] = "Zu viele Spuren",
    };

    /// <summary>
    /// Null, blank or "0" yields an empty list. Lookup ignores case, unknown flags stay as written,
    /// and duplicates after mapping are dropped. For example, "VideoCodecNotSupported,
    /// AudioCodecNotSupported" gives ["Video-Codec", "Audio-Codec"].
    /// </summary>
    public static List<string> ReasonsOf(string? flags) => string.IsNullOrWhiteSpace(flags) || flags == "0"
        ? new List<string>()
        : flags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => Reasons.TryGetValue(f, out var d) ? d : f)
            .Distinct().ToList();

    /// <summary>Die Platte, auf der ein Pfad liegt — der längste Einhängepunkt gewinnt, damit
    /// »/media« eine Bibliothek unter »/media/movies« nicht schluckt.</summary>
    public static string? MountOf(string path, IEnumerable<string> mounts)
    {
        // Backslashes become slashes so Windows-style paths compare with mount names.
        var p = path.Replace('\\', '/');
        string? best = null;
        foreach (var m in mounts)
        {
            var n = m.Replace('\\', '/');
            // The trailing slash stops "/media" from matching "/mediafiles/x".
            var dir = n.EndsWith('/') ? n : n + "/";
            // A path matches if it equals the mount or lies beneath it, and "/" matches
            // everything. The longer mount wins, so "/media/movies/a" picks "/media" over "/".
            if ((string.Equals(p, n.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                 || p.StartsWith(dir, StringComparison.OrdinalIgnoreCase) || n == "/")
                && (best == null || n.Length > best.Replace('\\', '/').Length)) best = m;
        }
        // Null when no mount matches. The original spelling of the mount is returned so callers
        // can find it by name.
        return best;
    }

    /// <summary>
    /// Wann die Platte voll ist — aus dem Wachstum der letzten 30 Tage. <c>null</c>, wenn der
    /// Platz nicht schrumpft, nichts mehr frei ist oder zu wenig Verlauf da ist.
    /// </summary>
    public static double? DaysLeft(IReadOnlyList<StorageSample> samples, string mount, long free, DateTime now)
    {
        // Only samples from the last 30 days that include this mount count.
        var window = samples.Where(s => s.At >= now.AddDays(-30) && s.Used.ContainsKey(mount))
            .OrderBy(s => s.At).ToList();
        if (window.Count < 2) return null;
        var (a, b) = (window[0], window[^1]);
        var days = (b.At - a.At).TotalDays;
        // A span under one day gives no estimate.
        if (days < 1) return null;
        // Only the first and last samples are used. Used space going from 100 GB to 130 GB over 10
        // days gives 3 GB per day, and 60 GB free then lasts 20 days.
        var rate = (b.Used[mount] - a.Used[mount]) / days; // Byte pro Tag, wachsend
        // Flat or shrinking usage gives null, which also avoids dividing by zero.
        return rate > 0 && free > 0 ? free / rate : null;
    }

    // ── Speicher-Verlauf ───────────────────────────────────────────────────
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    /// <summary>
    /// Serialises the read, append and write of the history file within this process.
    /// </summary>
    private static readonly object Gate = new();

    private static string File(IApplicationPaths paths) => Path.Combine(paths.DataPath, "betterjellyfin-storage.json");

    /// <summary>Hängt den heutigen Stand an (höchstens alle sechs Stunden) und gibt den Verlauf zurück.</summary>
    public static List<StorageSample> Record(IApplicationPaths paths, Dictionary<string, long> used, DateTime now)
    {
        lock (Gate)
        {
            List<StorageSample> history;
            try
            {
                history = File(paths) is { } f && System.IO.File.Exists(f)
                    ? JsonSerializer.Deserialize<List<StorageSample>>(System.IO.File.ReadAllText(f), Json) ?? new()
                    : new();
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                history = new(); // ein kaputter Verlauf stellt die Meldung nicht ab
            }

            // Nothing is added when no disks were measured. The check relies on entries being in
            // time order, since each one is appended with the current time.
            if (used.Count > 0 && (history.Count == 0 || now - history[^1].At >= TimeSpan.FromHours(6)))
            {
                history.Add(new StorageSample(now, used));
                // zwei Monate reichen für die 30-Tage-Schätzung; alles darüber bläht die Datei nur auf
                history = history.Where(s => s.At >= now.AddDays(-60)).TakeLast(400).ToList();
                // A failed write is ignored. The returned history still holds the new sample.
                try { System.IO.File.WriteAllText(File(paths), JsonSerializer.Serialize(history, Json)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            return history;
        }
    }

    /// <summary>
    /// Wie voll die Platten sind, und über welche Bibliotheken jede erreichbar ist — für den
    /// Speicher-Bericht des Admins. Orte im Spiegel (<see cref="MultiMapping.IsMirrored"/>)
    /// werden ausgenommen.
    /// </summary>
    public static (List<Disk> Storage, int AgeDays) Storage(IApplicationPaths paths, ILibraryManager library, DateTime now)
    {
        // Library locations under the mirror root are skipped below.
        var spiegel = MultiCatalogStore.MirrorRoot(paths);
        var drv = new List<DriveInfo>();
        // Only ready drives with a size count, so Total is never zero when a Disk is built. If
        // enumeration fails, no disks are reported.
        try { drv = DriveInfo.GetDrives().Where(d => d.IsReady && d.TotalSize > 0).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // Container ohne Volumes

        // Each library name is kept once per drive, ignoring case.
        var mounts = new Dictionary<string, (DriveInfo drive, HashSet<string> libs)>(StringComparer.Ordinal);
        foreach (var info in library.GetVirtualFolders())
            foreach (var loc in info.Locations ?? Array.Empty<string>())
                if (string.IsNullOrEmpty(loc) || MultiMapping.IsMirrored(loc, spiegel)) continue;
                else if (MountOf(loc, drv.Select(d => d.Name)) is { } mount)
                {
                    if (!mounts.TryGetValue(mount, out var m))
                        mounts[mount] = m = (drv.First(d => d.Name == mount), new(StringComparer.OrdinalIgnoreCase));
                    m.libs.Add(info.Name);
                }

        var used = mounts.ToDictionary(m => m.Key, m => m.Value.drive.TotalSize - m.Value.drive.AvailableFreeSpace);
        // The sample is recorded before estimating, so today's value takes part in DaysLeft.
        var history = Record(paths, used, now);

        var storage = mounts.Select(m =>
        {
            var (drive, libs) = m.Value;
            var free = drive.AvailableFreeSpace;
            return new Disk(m.Key, libs.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList(),
                drive.TotalSize, free, DaysLeft(history, m.Key, free, now));
        }).OrderBy(s => (double)s.Free / s.Total).ToList();

        return (storage, history.Count > 0 ? AgeDays(history[0].At, now) : 0);
    }

    /// <summary>Voll (unter 10 %) oder knapp (unter 14 Tage bis voll geschätzt) — die Platte steht auf Alarm.</summary>
    public static bool IsLow(Disk d) => d.Total > 0 && (double)d.Free / d.Total < 0.10 || d.DaysLeft is < 14;

    /// <summary>
    /// Truncates to whole days and clamps to 0 when "at" is later than "now". For example, 2.9 days
    /// gives 2.
    /// </summary>
    public static int AgeDays(DateTime at, DateTime now) => Math.Max(0, (int)(now - at).TotalDays);

    /// <summary>Zahl mit Punkt als Dezimalzeichen und höchstens einer Nachkommastelle.</summary>
    internal static string Invariant(double d) => d.ToString("0.#", CultureInfo.InvariantCulture);
}
