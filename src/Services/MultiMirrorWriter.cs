using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public static class MultiMirrorWriter
{
    /// <summary>
    /// Schreibt die gemeinsame Anzeige-Schicht. Geteilt heißt: zwei
    /// Betreiber mit demselben Titel schreiben dieselbe Datei, solange
    /// es dieselbe ist. ``files`` läuft relativ zur Wurzel; Bibliotheken
    /// mit Unterordnern stehen mit ihrem vollen Rest darin. Was nur in
    /// der vorigen Liste stand, fliegt raus. Irgendeine andere Datei
    /// in der Schicht ist ausdrücklich nicht ihre Datei: nur ·.strm· und
    /// ·.nfo· werden geschrieben oder gelöscht.
    /// </summary>
    private static bool OwnFile(string relative) =>
        relative.EndsWith(".strm", StringComparison.OrdinalIgnoreCase) ||
        relative.EndsWith(".nfo", StringComparison.OrdinalIgnoreCase);

    private static string? Inside(string root, string relative)
    {
        // The relative path may use forward slashes; a result that climbs out of the root through
        // ".." is rejected by the caller.
        var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var wurzel = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // Appending the separator stops a sibling folder whose name merely begins with the root's
        // name from counting as inside.
        return target.StartsWith(wurzel + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? target : null;
    }

    public static List<string> Apply(
        string root,
        IReadOnlyDictionary<string, string> files,
        IEnumerable<string> previous)
    {
        // A running uninstall writes nothing and returns an empty list, so no new files appear
        // after cleanup.
        if (Uninstaller.Running)
        {
            return new List<string>();
        }

        Directory.CreateDirectory(root);
        var written = new List<string>();

        foreach (var (relative, content) in files)
        {
            if (!OwnFile(relative))
            {
                continue;
            }
            var target = Inside(root, relative);
            if (target is null)
            {
                continue;
            }
            // Unchanged files are still listed as written, so the next call's previous list keeps
            // them as owned.
            written.Add(relative);

            // A file with identical content is not rewritten, which leaves its timestamp
            // untouched.
            if (File.Exists(target) && File.ReadAllText(target) == content)
            {
                continue;
            }

            if (Uninstaller.Running)
            {
                return new List<string>();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var temp = target + ".tmp";
            // The content goes to a sibling temp file first and then replaces the target in one
            // move, so readers never see a half-written file.
            File.WriteAllText(temp, content, new UTF8Encoding(false));
            File.Move(temp, target, overwrite: true);
        }

        // Only entries that appeared last time and are absent now are deleted; other files in the
        // layer are never touched.
        foreach (var alt in previous.Where(p => !files.ContainsKey(p)))
        {
            if (!OwnFile(alt))
            {
                continue;
            }
            var target = Inside(root, alt);
            if (target is not null && File.Exists(target))
            {
                File.Delete(target);
                RemoveEmptyParents(root, Path.GetDirectoryName(target)!);
            }
        }

        return written;
    }

    private static void RemoveEmptyParents(string root, string folder)
    {
        var wurzel = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var current = folder;
        // This walks upward while the folder is still under the root and empty; the root itself is
        // never deleted.
        while (current.Length > wurzel.Length &&
               current.StartsWith(wurzel, StringComparison.Ordinal) &&
               !Directory.EnumerateFileSystemEntries(current).Any())
        {
            Directory.Delete(current);
            current = Path.GetDirectoryName(current);
        }
    }
}
