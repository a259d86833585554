/*
 * Keeps the mail settings in one JSON file per data folder, cached in memory behind a single lock.
 * Read serves the cache and loads from disk only once, while Update always reloads from disk,
 * applies the change, writes a temporary file, moves it over the original and replaces the cache
 * entry. The remaining methods track devices and client addresses in a settings object. They only
 * change the object they are given, so those changes reach the file only when made inside an
 * Update callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>JSON-Datei der Mail-Einstellungen; geschrieben wird über eine temporäre Datei daneben.</summary>
public static class MailStore
{
    /// <summary>
    /// Property names are written in camelCase and read case-insensitively, so hand-edited keys in
    /// either case still load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// One lock guards both the cache and the file. The cache is keyed by full file path, so
    /// separate data folders never share settings.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, MailSettings> Cache = new();

    private static string FileOf(IApplicationPaths paths) => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "mail.json");

    /// <summary>Gelesene Einstellungen; Lesen schreibt nie zurück.</summary>
    public static MailSettings Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            var file = FileOf(paths);
            // A missing file yields default settings without creating the file, and later calls
            // return that same instance.
            return Cache.TryGetValue(file, out var data) ? data : Cache[file] = Load(file);
        }
    }

    /// <summary>Lesen, ändern, schreiben in einem Schritt.</summary>
    public static T Update<T>(IApplicationPaths paths, Func<MailSettings, T> change)
    {
        lock (Gate)
        {
            var file = FileOf(paths);
            // Update starts from disk rather than from the cache, so the change applies to what is
            // actually stored.
            var data = Load(file);
            var result = change(data);
            // Writing to a temporary file and then moving it over the target means readers never
            // see a half-written file.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var partial = file + ".tmp";
            File.WriteAllText(partial, JsonSerializer.Serialize(data, Json));
            if (!OperatingSystem.IsWindows())
            {
                // The temporary file is limited to owner read and write before it replaces the
                // real file, so the settings are never briefly readable by others.
                File.SetUnixFileMode(partial, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            File.Move(partial, file, true);
            Cache[file] = data;
            return result;
        }
    }

    /// <summary>
    /// Both a missing file and a file containing JSON null fall back to defaults; malformed JSON
    /// throws a JsonException to the caller.
    /// </summary>
    private static MailSettings Load(string file)
        => File.Exists(file)
            ? JsonSerializer.Deserialize<MailSettings>(File.ReadAllText(file), Json) ?? new MailSettings()
            : new MailSettings();

    /// <summary>
    /// Schlüssel einer Adresse für die bekannten Adressen: IPv4 wie sie ist, IPv6 als /64-Netz
    /// (wechselnde Privacy-Adressen). Null, wenn die Adresse nicht lesbar ist.
    /// </summary>
    public static string? IpKey(string? ip)
    {
        if (!IPAddress.TryParse(ip, out var address))
        {
            return null;
        }

        // Mapped IPv4 addresses are unwrapped first, so the same client gives one key whether it
        // is seen over IPv4 or over IPv6.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return address.ToString();
        }

        // Zeroing the last eight bytes keeps only the network prefix, so two addresses that differ
        // only in their interface half share one key ending in /64.
        var bytes = address.GetAddressBytes();
        Array.Clear(bytes, 8, 8);
        return new IPAddress(bytes) + "/64";
    }

    /// <summary>Loopback, private Netze und link-lokale Adressen.</summary>
    public static bool IsLocalIp(string? ip)
    {
        if (!IPAddress.TryParse(ip, out var address))
        {
            return false;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        // IPv4 counts as local for 10.x, 172.16 to 172.31, 192.168.x and 169.254.x. IPv6 counts as
        // local for link-local, site-local, and any first byte of 0xFC or 0xFD, which the mask
        // 0xFE catches.
        var b = address.GetAddressBytes();
        return address.AddressFamily == AddressFamily.InterNetwork
            ? b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254)
            : address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC;
    }

    /// <summary>Merkt das Gerät des Benutzers; true, wenn es neu ist.</summary>
    public static bool NoteDevice(MailSettings settings, string userId, string deviceId)
    {
        // The list is created on a user's first device. Device ids are compared as exact strings.
        if (!settings.Devices.TryGetValue(userId, out var list))
        {
            settings.Devices[userId] = list = new List<string>();
        }

        if (list.Contains(deviceId))
        {
            return false;
        }

        list.Add(deviceId);
        return true;
    }

    /// <summary>
    /// Merkt die Adresse mit dem Zeitpunkt; true, wenn sie innerhalb von LoginAlert.RememberDays
    /// nicht bekannt war. Ältere Einträge fallen weg.
    /// </summary>
    public static bool NoteIp(MailSettings settings, string userId, string ipKey, DateTime utc)
    {
        if (!settings.KnownIps.TryGetValue(userId, out var known))
        {
            settings.KnownIps[userId] = known = new Dictionary<string, DateTime>();
        }

        // The retention is clamped to the allowed range before pruning. For example, with 30 days,
        // an address last seen 31 days before utc is removed and reports as new again.
        var days = Math.Clamp(settings.LoginAlert.RememberDays, LoginAlertSettings.MinDays, LoginAlertSettings.MaxDays);
        foreach (var old in known.Where(k => k.Value < utc.AddDays(-days)).Select(k => k.Key).ToList())
        {
            known.Remove(old);
        }

        // The timestamp is refreshed even for known addresses, so regular use keeps an address
        // from ever expiring.
        var isNew = !known.ContainsKey(ipKey);
        known[ipKey] = utc;
        return isNew;
    }
}
