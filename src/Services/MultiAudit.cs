using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Enthält Logik für Multi audit.
/// </summary>
public static class MultiAudit
{
    /// <summary>
    /// Gate guards both the in-memory buffer and the read-modify-write of the file.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private const int MaxStored = 5000;
    private const int MaxPending = 2000;
    private static readonly Queue<MultiAuditEntry> Pending = new();

    private static string Clip(string? text, int max)
    {
        // Line breaks are replaced with spaces so a single entry stays on one line wherever it is
        // shown; the text is then cut to max characters.
        var value = (text ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ');
        return value.Length <= max ? value : value[..max];
    }

    /// <summary>Puffert einen Eintrag (begrenzt).</summary>
    public static void Add(string type, string source, string endpoint, string result, string reason)
    {
        lock (Gate)
        {
            // When the buffer is full, the oldest entry is dropped to make room, so the buffer
            // never holds more than MaxPending entries and a stalled flush cannot grow memory
            // without limit.
            if (Pending.Count >= MaxPending)
            {
                Pending.Dequeue();
            }

            Pending.Enqueue(new MultiAuditEntry(DateTime.UtcNow, Clip(type, 60), Clip(source, 80),
                Clip(endpoint, 120), Clip(result, 20), Clip(reason, 300)));
        }
    }

    private static string FileOf(IApplicationPaths paths) =>
        Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "multi-audit.json");

    /// <summary>Ungültige/unlesbare Datei wird als leere Liste behandelt.</summary>
    private static List<MultiAuditEntry> Load(string file)
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize<List<MultiAuditEntry>>(File.ReadAllText(file), Json) ?? new()
                : new List<MultiAuditEntry>();
        }
        catch (JsonException)
        {
            return new List<MultiAuditEntry>();
        }
    }

    /// <summary>Schreibt den Puffer permanent (aufgerufen außerhalb des Hot-Paths).</summary>
    public static void Flush(IApplicationPaths paths)
    {
        lock (Gate)
        {
            if (Pending.Count == 0)
            {
                return;
            }

            var file = FileOf(paths);
            var items = Load(file);
            items.AddRange(Pending);
            Pending.Clear();
            // The oldest stored entries are trimmed from the front. For example, 4990 stored
            // entries plus 20 pending ones trims the 10 oldest and keeps 5000.
            while (items.Count > MaxStored)
            {
                items.RemoveAt(0);
            }

            // Beim Abbau wird der geteilte Auditstand entfernt; ein späterer Flush darf
            // ihn nicht wieder neu anlegen.
            if (Uninstaller.Running)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The file is written to a temporary file first and then moved over the target, so a
            // crash mid-write leaves the previous file in place rather than a truncated one.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(items, Json));
            // Access is restricted on the temporary file before the move, so the final file never
            // exists with default permissions.
            MultiSecrets.Restrict(tmp);
            File.Move(tmp, file, true);
        }
    }

    /// <summary>Letzte Einträge, neueste zuerst.</summary>
    public static List<MultiAuditEntry> Latest(IApplicationPaths paths, int count)
    {
        // Pending entries are flushed first so the result includes events that have not reached
        // disk yet.
        Flush(paths);
        lock (Gate)
        {
            var items = Load(FileOf(paths));
            // Entries are stored oldest first, so reversing gives newest first before taking count
            // entries.
            items.Reverse();
            return items.Take(count).ToList();
        }
    }
}

/// <summary>
/// Beschreibt die Eigenschaften und Methoden der MultiDirectoryPush-Klasse.
/// </summary>
public class MultiDirectoryPush
{
    /// <summary>Versionsnummer; erhöht der Master bei jeder Zuordnung, Clients lesen nur Neues.</summary>
    public long Version { get; set; }
    /// <summary>Benutzer samt Konto-Kennung, die das Ziel auflösen, damit der Client mehrere gleichnamige
    /// Konten (paralleles Multiuser-Plugin) auseinanderhält.</summary>
    public List<MultiDirectoryEntry> Users { get; set; } = new();
}

/// <summary>
/// Effektive Freigabe eines Benutzers auf einer Instanz.
/// </summary>
/// <param name="Allowed">Zugriff überhaupt erlaubt.</param>
/// <param name="AllLibraries">Alle Bibliotheken (überschreibt <paramref name="Libraries"/>).</param>
/// <param name="Libraries">Erlaubte Bibliotheks-Kennungen.</param>
/// <param name="Permissions">Freigegebene Aktionsrechte.</param>
/// <param name="DeniedLibraries">Verbotene Bibliotheken (erzwingen).</param>
public sealed record MultiInstanceAccess(
    bool Allowed,
    bool AllLibraries,
    IReadOnlySet<string> Libraries,
    IReadOnlySet<string> Permissions,
    IReadOnlySet<string> DeniedLibraries)
{
    /// <summary>
    /// Gibt die verbotenen Bibliotheksnamen zurück.
    /// </summary>
    public IReadOnlySet<string> DeniedLibraryNames { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gibt die gesperrten Inhaltswarnungen zurück.
    /// </summary>
    public IReadOnlySet<string> BlockedTags { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gibt die maximale Jugendfreigabe zurück.
    /// </summary>
    public int? MaxParentalRating { get; init; }
}

/// <summary>
/// Effektive Gesamtfreigabe einer Verbindung über alle ihre Instanzen.
/// </summary>
/// <param name="Permissions">Vereinigung der Aktionsrechte.</param>
/// <param name="Instances">Instanz-URL → effektive Freigabe (nur erlaubte Instanzen).</param>
public sealed record MultiEffective(
    IReadOnlySet<string> Permissions,
    IReadOnlyDictionary<string, MultiInstanceAccess> Instances);
