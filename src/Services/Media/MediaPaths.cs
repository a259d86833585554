using System;
using System.Collections.Generic;
using System.Linq;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

/// <summary>
/// Reine Pfad-Logik für den Medien-Reiter. Das Plugin leitet den Ordner
/// einer Episode nach Jellyfin (Sonarr/Radarr melden nur den Pfad auf
/// ihrer eigenen Festplattensicht); die Übersetzung läuft über Pfad-
/// Zuordnungen. Alles hier ist frei von Jellyfin- und Datei-Zugriff, damit
/// es sich prüfen lässt; der Umgebungsabgleich steckt im Service.
/// </summary>
public static class MediaPaths
{
    /// <summary>
    /// Normalisiert auf Schrägstriche ohne abschließenden Schrägstrich; die
    /// Übersetzung soll nicht am Format scheitern. Der Anfang bleibt absolut
    /// ("/..." oder "C:/..."), ein relativer Pfad bleibt relativ.
    /// </summary>
    public static string Norm(string? path)
    {
        var p = (path ?? string.Empty).Trim().Replace('\\', '/');
        // Length > 1 keeps a lone "/" as the root. For example, "C:\Media\" becomes "C:/Media".
        while (p.Length > 1 && p.EndsWith('/'))
        {
            p = p[..^1];
        }

        return p;
    }

    /// <summary>Gleicht nach Windows-Regel nicht auf Groß/Klein ab.</summary>
    private static StringComparison Cmp =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Liegt der Pfad im Ordner? Gleich zählt mit.</summary>
    public static bool Under(string? path, string? root)
    {
        var p = Norm(path);
        var r = Norm(root);
        if (p.Length == 0 || r.Length == 0)
        {
            return false;
        }

        // Appending "/" keeps "/media2" from counting as under "/media". The root "/" is taken as
        // it is so that it does not become "//".
        return p.Equals(r, Cmp) || p.StartsWith(r == "/" ? "/" : r + "/", Cmp);
    }

    /// <summary>Tauscht den Anfang von "from" gegen "to" und hängt den Rest an.</summary>
    private static string Swap(string path, string from, string to)
    {
        var p = Norm(path);
        var f = Norm(from);
        // The rest is cut by the length of the normalized "from", so callers must already know
        // that the path lies under it. For example, "/data/tv/Show" with "/data" and "/mnt/m"
        // gives "/mnt/m/tv/Show".
        var rest = p.Length > f.Length ? p[f.Length..].TrimStart('/') : string.Empty;
        var t = Norm(to);
        return rest.Length == 0 ? t : (t == "/" ? "/" : t + "/") + rest;
    }

    /// <summary>
    /// Übersetzt einen Arr-Pfad in die Sicht von Jellyfin. Maßgeblich ist der
    /// längste passende Ordner, damit zwei Turme denselben Pfad verschieden
    /// abbilden können. Null, wenn keine Zuordnung greift.
    /// </summary>
    public static string? ToLocal(IEnumerable<PathMap> maps, string app, string instance, string? arrPath)
    {
        // OrderByDescending is stable, so among roots of equal length the first map in the input
        // wins. Maps with an empty Local never match.
        var hit = maps
            .Where(m => m.App == app && m.Instance == instance && m.Local.Length > 0 && Under(arrPath, m.ArrRoot))
            .OrderByDescending(m => Norm(m.ArrRoot).Length)
            .FirstOrDefault();
        // A hit means Under returned true, and that happens only for a non-empty arrPath.
        return hit == null ? null : Swap(arrPath!, hit.ArrRoot, hit.Local);
    }

    /// <summary>
    /// Übersetzt einen Plugin-Pfad in die Sicht des Arr-Turms. Null, wenn
    /// keine Zuordnung greift; dann gibt es serverseitig nichts zu löschen.
    /// </summary>
    public static string? ToArr(IEnumerable<PathMap> maps, string app, string instance, string localPath)
    {
        var hit = maps
            .Where(m => m.App == app && m.Instance == instance && m.Local.Length > 0 && Under(localPath, m.Local))
            .OrderByDescending(m => Norm(m.Local).Length)
            .FirstOrDefault();
        return hit == null ? null : Swap(localPath, hit.Local, hit.ArrRoot);
    }

    private static string Last(string path) =>
        Norm(path).Split('/').LastOrDefault(s => s.Length > 0) ?? string.Empty;

    /// <summary>
    /// Der Vorschlag unter den Jellyfin-Ordnern: zuerst der Ordner mit
    /// identischem Namen, sonst ein eindeutiger mit gleichem letzten
    /// Abschnitt. Mehrdeutiges bleibt leer, der Bediener sieht immer alte
    /// und neue Ordner. <paramref name="arrRoot"/> leer zählt nie als Treffer.
    /// </summary>
    public static string? Suggest(string arrRoot, IEnumerable<string> locations)
    {
        var all = locations.Select(Norm).Where(l => l.Length > 0).Distinct().ToList();
        var same = all.FirstOrDefault(l => l.Equals(Norm(arrRoot), Cmp));
        if (same != null)
        {
            return same;
        }

        var name = Last(arrRoot);
        if (name.Length == 0)
        {
            return null;
        }

        // The last segment is compared without case on every platform, unlike the exact-name step
        // above.
        var other = all.Where(l => string.Equals(Last(l), name, StringComparison.OrdinalIgnoreCase)).ToList();
        return other.Count == 1 ? other[0] : null;
    }

    /// <summary>
    /// Prüft den lokalen Ordner, bevor er gespeichert wird: absolut, ohne
    /// "..", vorhanden, und innerhalb oder oberhalb einer Jellyfin-Ablage.
    /// Liegt er daneben, würde die Suche ins Leere treffen und der reale
    /// Ordner bliebe ungepflegt. Null heißt in Ordnung.
    /// </summary>
    public static string? Check(string? local, IEnumerable<string> locations, Func<string, bool> exists)
    {
        var l = Norm(local);
        if (l.Length == 0)
        {
            // An empty folder counts as valid and is never checked against the libraries.
            return null;
        }

        if (!l.StartsWith('/') && !(l.Length > 2 && l[1] == ':'))
        {
            return "Bitte einen vollständigen Pfad angeben, zum Beispiel /mnt/medien/filme.";
        }

        // Single "." segments are rejected as well as "..".
        if (l.Split('/').Any(s => s == ".." || s == "."))
        {
            return "Der Pfad darf keine „..“ enthalten.";
        }

        if (!exists(l))
        {
            return "Diesen Ordner gibt es auf diesem Server nicht.";
        }

        var roots = locations.Select(Norm).ToList();
        // A folder above a library root also passes, not only one inside it.
        if (!roots.Any(r => Under(l, r) || Under(r, l)))
        {
            return "Der Ordner gehört zu keiner Jellyfin-Bibliothek. Jellyfin würde die Dateien dort nicht finden.";
        }

        return null;
    }
}
