/*
 * Removes what the plugin set up: it undoes the index.html patch, strips alternate-version links
 * and libraries that point into mirror folders, cleans those folders, and deletes the plugin's
 * settings, data and configuration file. Run first collects the mirror roots, because the later
 * steps need them, and then performs each cleanup through Step. Step logs the listed exception
 * types as warnings and continues, so one failing part does not stop the rest. Library and Log are
 * static properties assigned from outside; without Library the library steps do nothing. Under
 * decides whether a path lies inside a root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Räumt alle Spuren des Plugins ab: den Eingriff in index.html, Versions-Verknüpfungen, die Bibliotheken aus dem Plugin,
/// die Spiegelverzeichnisse und die Dateien unter Plugins und Data.
/// </summary>
public static class Uninstaller
{
    /// <summary>
    /// Must be set before Run, or UnlinkVersions and RemoveLibraries return without doing anything.
    /// </summary>
    public static ILibraryManager? Library { get; set; }
    public static ILogger? Log { get; set; }
    /// <summary>Läuft die Deinstallation gerade?</summary>
    public static bool Running { get; private set; }

    public static void Run(IApplicationPaths paths, string configurationFile)
    {
        // Neben dem vorgegebenen Spiegelordner auch den eingestellten abräumen.
        var roots = new List<string> { MultiCatalogStore.DefaultMirrorRoot(paths) };
        // Resolving the configured root is wrapped in Step, so the default root is still cleaned
        // if this fails.
        Step("Speicherort", () =>
        {
            var mine = MultiCatalogStore.MirrorRoot(paths);
            if (!roots.Contains(mine, StringComparer.OrdinalIgnoreCase))
            {
                roots.Add(mine);
            }
        });
        // Set after the roots are known and before the first cleanup step.
        Running = true;

        Step("index.html", () => IndexHtmlPatcher.Remove(paths.WebPath));
        Step("Versionen", () => UnlinkVersions(roots));
        Step("Bibliotheken", () => RemoveLibraries(roots));
        // Each root is cleaned separately; only the default root counts as the plugin's own and is
        // deleted whole, while a custom root loses only the plugin's file types.
        foreach (var root in roots)
        {
            Step("Geteilte Medien", () => CleanMirror(root, string.Equals(root, MultiCatalogStore.DefaultMirrorRoot(paths), StringComparison.OrdinalIgnoreCase)));
        }
        Step("Einstellungen", () => DeleteDirectory(Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin")));
        Step("Daten", () => DeleteDirectory(Path.Combine(paths.DataPath, "BetterJellyfin")));
        Step("Konfiguration", () =>
        {
            if (File.Exists(configurationFile))
            {
                // The configuration file is removed last, after all other steps.
                File.Delete(configurationFile);
            }
        });
        Log?.LogInformation("Better-Jellyfin: Deinstallation aufgeräumt. Bitte Jellyfin neu starten.");
    }

    /// <summary>
    /// Both paths are normalised and trailing separators removed, then compared ignoring case; e.g.
    /// for root "/media/mirror/", "/media/mirror/a.strm" is inside but "/media/mirror2/x" is not,
    /// because the prefix must end in a separator.
    /// </summary>
    public static bool Under(string path, string root)
    {
        var full = Path.GetFullPath(path).TrimEnd('/', '\\');
        var rootFull = Path.GetFullPath(root).TrimEnd('/', '\\');
        return full.Equals(rootFull, StringComparison.OrdinalIgnoreCase) ||
               full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               full.StartsWith(rootFull + "/", StringComparison.OrdinalIgnoreCase);
    }

    private static void UnlinkVersions(IReadOnlyList<string> roots)
    {
        if (Library is null)
        {
            return;
        }
        // Only non-virtual movies are searched, recursively.
        var videos = Library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = [Jellyfin.Data.Enums.BaseItemKind.Movie],
            Recursive = true,
            IsVirtualItem = false
        }).OfType<Video>();
        foreach (var video in videos)
        {
            // Links with an empty path are kept; links into any root are dropped.
            var kept = video.LinkedAlternateVersions
                .Where(l => string.IsNullOrEmpty(l.Path) || !roots.Any(r => Under(l.Path, r)))
                .ToArray();
            // Only videos whose list changed are written back, and each write is awaited
            // synchronously.
            if (kept.Length != video.LinkedAlternateVersions.Length)
            {
                video.LinkedAlternateVersions = kept;
                video.UpdateToRepositoryAsync(MediaBrowser.Controller.Library.ItemUpdateType.MetadataEdit, default)
                     .GetAwaiter().GetResult();
            }
        }
    }

    private static void RemoveLibraries(IReadOnlyList<string> roots)
    {
        if (Library is null)
        {
            return;
        }
        foreach (var folder in Library.GetVirtualFolders())
        {
            // Locations kann fehlen; eine solche Bibliothek bleibt unangetastet.
            var locations = folder.Locations ?? Array.Empty<string>();
            // Collects the library locations that lie inside any root.
            var ours = locations.Where(l => roots.Any(r => Under(l, r))).ToList();
            if (ours.Count == 0)
            {
                continue;
            }
            // A library whose locations all lie inside roots is removed entirely.
            if (ours.Count == locations.Length)
            {
                // RemoveVirtualFolder läuft asynchron; höchstens 60 Sekunden darauf warten.
                System.Threading.Tasks.Task.Run(() => Library.RemoveVirtualFolder(folder.Name, refreshLibrary: false))
                    .Wait(TimeSpan.FromSeconds(60));
                Log?.LogInformation("Better-Jellyfin: Bibliothek {Name} entfernt", folder.Name);
            }
            else
            {
                // Otherwise only the mirror paths are removed, and the library keeps its other
                // locations.
                ours.ForEach(l => Library.RemoveMediaPath(folder.Name, l));
                Log?.LogInformation("Better-Jellyfin: Geteilte Ordner aus {Name} entfernt", folder.Name);
            }
        }
    }

    private static void CleanMirror(string root, bool own)
    {
        if (!Directory.Exists(root))
        {
            return;
        }
        if (own)
        {
            Directory.Delete(root, recursive: true);
            return;
        }
        // Nur die eigenen Erzeugnisse löschen, fremde Dateien bleiben.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(file);
            // Only .strm, .nfo and .tmp files are deleted, whatever folder they are in.
            if (ext.Equals(".strm", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".nfo", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
            }
        }
        // Longest paths come first, so child folders go before their parents, and a parent emptied
        // this way is already empty when its turn comes; the root itself remains.
        foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
    }

    /// <summary>
    /// A missing directory is a no-op.
    /// </summary>
    private static void DeleteDirectory(string dir)
    {
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>
    /// Exception types not listed here propagate and end Run.
    /// </summary>
    private static void Step(string name, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or AggregateException)
        {
            Log?.LogWarning(ex, "Better-Jellyfin: Aufräumen beim Deinstallieren ({Step}) unvollständig", name);
        }
    }
}
