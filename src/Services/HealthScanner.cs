/*
 * Runs a background health check over the movie and TV libraries. Start claims a single-run flag
 * and hands Scan to the thread pool, and clears both the flag and Progress when the scan finishes
 * or fails. Scan builds one HealthInput per movie or episode in each library that is not skipped,
 * and collects the findings HealthRules.Inspect returns. It then adds duplicate findings for
 * entries that share a key. The results are written to HealthStore, ignore entries for findings
 * that no longer exist are dropped, and a push notification summarises the findings that are still
 * shown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Prüft die Mediathek im Hintergrund.
/// Die Auswertung steckt in HealthRules; hier nur der Durchlauf.
/// </summary>
public static class HealthScanner
{
    /// <summary>
    /// 0 means idle and 1 means a scan is running; it is changed only through Interlocked and
    /// Volatile so that callers on any thread see the same value.
    /// </summary>
    private static int _running;

    /// <summary>Läuft gerade ein Prüflauf?</summary>
    public static bool Running => Volatile.Read(ref _running) == 1;

    /// <summary>Bisher geschafft – für die Anzeige.</summary>
    public static string? Progress { get; private set; }

    /// <summary>Startet die Prüfung im Hintergrund – ein Lauf auf einmal.</summary>
    public static void Start(IApplicationPaths paths, ILibraryManager library, IMediaSourceManager sources, ILogger logger)
    {
        // Sets the flag to 1 only if it was 0, so a Start call made while a scan runs returns at
        // once and starts nothing.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        _ = Task.Run(() =>
        {
            // The finally block resets Progress and the flag even when Scan throws, so a later
            // Start can run again.
            try { Scan(paths, library, sources, logger); }
            catch (Exception ex) { logger.LogWarning(ex, "Better-Jellyfin: Bibliotheks-Gesundheit konnte nicht geprüft werden"); }
            finally { Progress = null; Volatile.Write(ref _running, 0); }
        });
    }

    /// <summary>
    /// Gives 32 hex digits without hyphens, so library, item and series keys match the form stored
    /// in SkipLibraries, Ignored and Others.
    /// </summary>
    private static string Key(Guid id) => id.ToString("N");

    /// <summary>
    /// Episode example: season 1, episode 5 gives "Series · S01E05 · Name", and missing numbers
    /// become 00. A movie gives "Name (2010)", or just the name when it has no year.
    /// </summary>
    private static string TitleOf(MediaBrowser.Controller.Entities.BaseItem item)
        => item is MediaBrowser.Controller.Entities.TV.Episode ep
            ? ep.SeriesName + " · S" + (ep.ParentIndexNumber ?? 0).ToString("00", CultureInfo.InvariantCulture)
              + "E" + (ep.IndexNumber ?? 0).ToString("00", CultureInfo.InvariantCulture) + " · " + ep.Name
            : item.Name + (item.ProductionYear is int y ? " (" + y + ")" : string.Empty);

    private static void Scan(
        IApplicationPaths paths, ILibraryManager library, IMediaSourceManager sources, ILogger logger)
    {
        var started = DateTime.UtcNow;
        var settings = HealthStore.Read(paths);
        var cfg = settings.Settings;
        // Items whose path lies under this mirror root are dropped by the filter on each library's
        // item list.
        var mirror = MultiCatalogStore.MirrorRoot(paths);
        var findings = new List<HealthFinding>();
        var count = 0;

        foreach (var lib in library.GetUserRootFolder().Children.OfType<MediaBrowser.Controller.Entities.CollectionFolder>())
        {
            if (cfg.SkipLibraries.Contains(Key(lib.Id))) continue;
            var kind = lib.CollectionType;
            // Libraries of any other type are skipped; a library with no collection type passes.
            if (kind is not null and not CollectionType.movies and not CollectionType.tvshows) continue;
            Progress = lib.Name;
            // Recursive query for real movies and episodes; items without a path or under the
            // mirror root are removed afterwards.
            var items = library.GetItemList(new MediaBrowser.Controller.Entities.InternalItemsQuery
            {
                Parent = lib,
                Recursive = true,
                IncludeItemTypes = new[] { BaseItemKind.Movie, BaseItemKind.Episode },
                IsVirtualItem = false
            }).Where(i => !string.IsNullOrEmpty(i.Path) && !MultiMapping.IsMirrored(i.Path, mirror)).ToList();

            // Mediane je Staffel
            var seasonMedian = items.OfType<MediaBrowser.Controller.Entities.TV.Episode>()
                .GroupBy(e => e.SeasonId)
                .ToDictionary(g => g.Key, g => HealthRules.Median(g.Select(e => (e.RunTimeTicks ?? 0) / 600000000.0)));

            foreach (var item in items)
            {
                count++;
                // The last HealthStream value is true only for subtitle streams that are not
                // text-based.
                var streams = sources.GetMediaStreams(item.Id).Select(s => new HealthStream(
                    s.Type.ToString(), s.Language, s.Codec,
                    s.Type == MediaStreamType.Subtitle && !s.IsTextSubtitleStream)).ToList();
                var kindStr = item is MediaBrowser.Controller.Entities.TV.Episode ? "Episode" : "Movie";
                // Only movies get a year read from their path; for episodes it stays null.
                var folderYear = item is MediaBrowser.Controller.Entities.Movies.Movie ? HealthRules.YearOf(item.Path) : null;
                // For episodes a Thumb image also counts as a poster.
                var hasPoster = item.HasImage(ImageType.Primary)
                    || (item is MediaBrowser.Controller.Entities.TV.Episode && item.HasImage(ImageType.Thumb));
                var hasOverview = !string.IsNullOrWhiteSpace(item.Overview);
                var hasProviderIds = item.ProviderIds.Any(p => !string.IsNullOrWhiteSpace(p.Value));
                // 600,000,000 ticks make one minute (10,000,000 per second × 60), so
                // 54,000,000,000 ticks is 90 minutes. An unknown runtime stays null here, while
                // the season median counts it as 0.
                var minutes = item.RunTimeTicks is { } t ? t / 600000000.0 : (double?)null;
                // Only episodes get an expected length: the median runtime of their season.
                double? expectedMinutes = item is MediaBrowser.Controller.Entities.TV.Episode ep
                    && seasonMedian.TryGetValue(ep.SeasonId, out var m) ? m : null;
                // A genre containing "Kurzfilm", or exactly equal to "Short", marks the item as a
                // short film.
                var short_ = item.Genres.Any(g => g.Contains("Kurzfilm", StringComparison.OrdinalIgnoreCase)
                    || g.Equals("Short", StringComparison.OrdinalIgnoreCase));

                foreach (var (code, level, text) in HealthRules.Inspect(
                    new HealthInput(kindStr, item.ProductionYear, folderYear, hasPoster, hasOverview, hasProviderIds,
                        minutes, expectedMinutes, short_, streams), cfg))
                    findings.Add(Make(item, code, level, text));
            }

            // Doppelt vorhandene Fassungen – je Eintrag mit Gegenstücken, damit
            // das Ausblenden sich auf ALLE Dateien bezieht, nicht nur auf eine.
            if (!cfg.Off.Contains("duplicate"))
            {
                // Movies are keyed by TMDb id, then IMDb id, and are dropped if they have neither.
                // Episodes are keyed by series, season (0 if missing) and episode number, and are
                // skipped without a number or series. Only groups with more than one entry count
                // as duplicates, within this library only.
                var keyed = items.OfType<MediaBrowser.Controller.Entities.Movies.Movie>()
                    .Select(mv => ((MediaBrowser.Controller.Entities.BaseItem)mv,
                        mv.GetProviderId(MetadataProvider.Tmdb) is { Length: > 0 } tm ? "tmdb:" + tm
                            : mv.GetProviderId(MetadataProvider.Imdb) is { Length: > 0 } im ? "imdb:" + im : null))
                    .Concat(items.OfType<MediaBrowser.Controller.Entities.TV.Episode>()
                        .Where(e => e.IndexNumber != null && e.SeriesId != Guid.Empty)
                        .Select(e => ((MediaBrowser.Controller.Entities.BaseItem)e,
                            (string?)("ep:" + Key(e.SeriesId) + ":" + (e.ParentIndexNumber ?? 0) + ":" + e.IndexNumber))))
                    .Where(x => x.Item2 != null).GroupBy(x => x.Item2!).Where(g => g.Count() > 1);
                foreach (var group in keyed)
                {
                    var dups = group.Select(x => x.Item1).ToList();
                    foreach (var d in dups)
                    {
                        // Each copy gets its own finding that lists the file names and keys of the
                        // other copies, so hiding one finding can cover every file.
                        var others = dups.Where(o => o.Id != d.Id).ToList();
                        var f = Make(d, "duplicate", "info", "Doppelt vorhanden (" + dups.Count + "×) – "
                            + string.Join(", ", others.Select(o => Path.GetFileName(o.Path))));
                        f.Others = others.Select(o => Key(o.Id)).ToList();
                        findings.Add(f);
                    }
                }
            }

            // Local function that captures lib for the library name. For episodes the poster key
            // points to the series.
            HealthFinding Make(MediaBrowser.Controller.Entities.BaseItem item, string code, string level, string text)
            {
                return new HealthFinding
                {
                    ItemId = Key(item.Id), Code = code, Level = level, Text = text, Title = TitleOf(item),
                    Type = item is MediaBrowser.Controller.Entities.TV.Episode ? "Episode" : "Movie",
                    Library = lib.Name,
                    PosterId = Key(item is MediaBrowser.Controller.Entities.TV.Episode te && te.SeriesId != Guid.Empty ? te.SeriesId : item.Id),
                    Size = item.Size ?? 0
                };
            }
        }

        HealthStore.Update(paths, d =>
        {
            d.Scanned = DateTime.UtcNow;
            d.Seconds = (int)(DateTime.UtcNow - started).TotalSeconds;
            d.Checked = count;
            // Only the first 20000 findings are stored, but the ignore filter and the logged count
            // use the full list.
            d.Findings = findings.Take(20000).ToList();
            // Ausblenden nur für Befunde, die es noch gibt.
            var still = findings.Select(f => f.ItemId + ":" + f.Code).ToHashSet();
            // Ignore entries have the form "ItemId:Code" and survive only if that finding was
            // found again.
            d.Ignored = d.Ignored.Where(still.Contains).ToList();
            return 0;
        });

        logger.LogInformation("Better-Jellyfin: Bibliotheks-Gesundheit geprüft – {Count} Titel, {Findings} Befunde", count, findings.Count);

        // Reads the store again so the notification uses the saved findings and ignore list.
        var data = HealthStore.Read(paths);
        var shown = data.Findings.Where(f => !data.Ignored.Contains(f.ItemId + ":" + f.Code)).ToList();
        if (shown.Count > 0)
        {
            // "warn" counts as important. For example, 12 shown findings in 300 titles, 3 of them
            // warn, gives "12 Befunde in 300 Titeln, davon 3 wichtig".
            var important = shown.Count(f => f.Level == "warn");
            PushCenter.Notify(paths, "adminHealthReport", "Bibliotheken", new Dictionary<string, string>
            {
                ["change"] = shown.Count + " Befunde in " + count + " Titeln" + (important > 0 ? ", davon " + important + " wichtig" : string.Empty)
            }, logger);
        }
    }
}
