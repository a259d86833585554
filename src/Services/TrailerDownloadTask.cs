/*
 * A scheduled task that keeps a server-side cache of YouTube trailers in line with the library. It
 * picks one YouTube id for each movie that has no local trailer and deletes cached files that no
 * id needs any more. It then registers the cached files as library videos and downloads a limited
 * number of missing ones, trying another id of the same movie when a download fails. The same
 * prune, download and register pass then runs for the YouTube sound trailers and ads named in the
 * configuration. TrailerStore handles the paths, the library items and the choice of id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using Jellyfin.Data.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
///     Loads the YouTube trailers of the library's movies onto the server, so that cinema mode
///     can play them from the server in every app. Also clears trailers that are no longer needed.
/// </summary>
public class TrailerDownloadTask : IScheduledTask
{
    private readonly ILibraryManager _library;
    private readonly IApplicationPaths _paths;
    private readonly IProviderManager _providers;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger<TrailerDownloadTask> _logger;

    public TrailerDownloadTask(
        ILibraryManager library,
        IApplicationPaths paths,
        IProviderManager providers,
        IFileSystem fileSystem,
        ILogger<TrailerDownloadTask> logger)
    {
        _library = library;
        _paths = paths;
        _providers = providers;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public string Name => "Kino-Trailer von YouTube laden";

    public string Key => "BetterJellyfinTrailerDownload";

    public string Description =>
        "Better-Jellyfin: lädt die YouTube-Trailer der Filme auf den Server, damit der Kino-Modus sie auch in den Apps abspielen kann.";

    public string Category => "Better-Jellyfin";

    /// <summary>
    /// Runs once a day, 4 hours after midnight.
    /// </summary>
    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() =>
    [
        new TaskTriggerInfo { Type = TaskTriggerInfoType.DailyTrigger, TimeOfDayTicks = TimeSpan.FromHours(4).Ticks }
    ];

    public async Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        var config = Plugin.Instance?.Configuration;
        var downloader = TrailerDownloader.Instance;
        // Nothing is done when the plugin or YouTube download is switched off or there is no
        // downloader, but progress still reaches 100.
        if (config == null || !config.Enabled || !config.CinemaYouTubeDownload || downloader == null)
        {
            progress.Report(100);
            return;
        }

        // Non-virtual movies of all libraries, searched recursively.
        var movies = _library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.Movie],
                Recursive = true,
                IsVirtualItem = false
            })
            .OfType<MediaBrowser.Controller.Entities.Movies.Movie>()
            .ToList();

        // id → title for the YouTube trailer of every movie without a local trailer, the first movie per id
        var wanted = new Dictionary<string, string>(StringComparer.Ordinal);
        // movieOf lets a failed download ask for another id of the same movie. TryAdd keeps the
        // first movie's title when two movies share an id.
        var movieOf = new Dictionary<string, MediaBrowser.Controller.Entities.Movies.Movie>(StringComparer.Ordinal);
        foreach (var movie in movies)
        {
            var id = TrailerStore.YouTubeIdOf(movie);
            // Movies that already have a local trailer extra need no download and are left out.
            if (id == null || movie.GetExtras([ExtraType.Trailer]).Any())
            {
                continue;
            }

            wanted.TryAdd(id, $"{movie.Name} – Trailer");
            movieOf.TryAdd(id, movie);
        }

        // remove trailers that are no longer needed
        foreach (var stale in TrailerStore.CachedIds(_paths).Where(id => !wanted.ContainsKey(id)).ToList())
        {
            // The library item is removed first, then the file. A busy or locked file stays in
            // place and, since it is still unwanted, is tried again on the next run.
            try
            {
                var file = Path.Combine(TrailerStore.Folder(_paths), stale + ".mp4");
                TrailerStore.RemoveItem(_library, file);
                File.Delete(file);
            }
            catch (IOException)
            {
                // busy
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // make sure the cached trailers are known to the library
        foreach (var (id, title) in wanted)
        {
            var file = TrailerStore.FileFor(_paths, id);
            if (file != null)
            {
                // Gives files cached earlier a library item if they lack one. EnsureItem returns
                // early for files it already knows.
                TrailerStore.EnsureItem(_library, _providers, _fileSystem, file, title);
            }
        }

        // The per-run limit is clamped to 1..500, so a setting of 0 downloads one trailer and 1000
        // downloads 500.
        var todo = wanted.Keys
            .Where(id => TrailerStore.FileFor(_paths, id) == null)
            .Take(Math.Clamp(config.CinemaDownloadPerRun, 1, 500))
            .ToList();

        var done = 0;
        var ok = 0;
        foreach (var id in todo)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var current = id;
            // Tries up to four ids per movie. After a failure YouTubeIdOf is asked again, and the
            // loop stops when it gives nothing, the same id, or an id the downloader rejects. An
            // alternative that succeeds is stored under its own id but registered with the movie's
            // title.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                if (await downloader.DownloadAsync(current, cancellationToken).ConfigureAwait(false))
                {
                    ok++;
                    // ok counts a reported success even if no file is found afterwards.
                    if (TrailerStore.FileFor(_paths, current) is { } file)
                    {
                        TrailerStore.EnsureItem(_library, _providers, _fileSystem, file, wanted[id]);
                    }

                    break;
                }

                // this YouTube upload is gone, another trailer of the same movie may still work
                if (!movieOf.TryGetValue(id, out var movieItem))
                {
                    break;
                }

                var alternative = TrailerStore.YouTubeIdOf(movieItem);
                if (alternative == null || alternative == current || !downloader.Usable(alternative))
                {
                    break;
                }

                current = alternative;
            }

            done++;
            // Progress is reported per movie, so 3 of 12 done reports 25.
            progress.Report(100.0 * done / todo.Count);
        }

        // sound trailers and ads: only the YouTube ones ("yt:<id>") referenced by the config get
        // downloaded, the rest of the folder is removed.
        var ads = TrailerStore.AdEntries(config);
        // Distinct runs before ToDictionary, which throws on a repeated key. The key drops the
        // "yt:" prefix, and an entry listed both as an ad and as a sound trailer gets the ad name.
        var sounds = TrailerStore.SoundEntries(config)
            .Concat(ads)
            .Distinct()
            .Where(e => e.StartsWith("yt:", StringComparison.Ordinal))
            .ToDictionary(
                e => e[3..],
                e => ads.Contains(e) ? TrailerStore.AdName : TrailerStore.SoundName(e),
                StringComparer.Ordinal);

        // Same removal as above, for sound and ad files that no configured yt: entry names.
        foreach (var stale in TrailerStore.CachedIds(_paths, true).Where(id => !sounds.ContainsKey(id)).ToList())
        {
            try
            {
                var file = Path.Combine(TrailerStore.SoundFolder(_paths), stale + ".mp4");
                TrailerStore.RemoveItem(_library, file);
                File.Delete(file);
            }
            catch (IOException)
            {
                // busy
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        foreach (var (id, title) in sounds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sound trailers and ads have no per-run limit. The download result is ignored, and
            // the file check below decides whether the file is registered.
            if (TrailerStore.FileFor(_paths, id, true) == null)
            {
                await downloader.DownloadAsync(id, cancellationToken, true).ConfigureAwait(false);
            }

            if (TrailerStore.FileFor(_paths, id, true) is { } file)
            {
                TrailerStore.EnsureItem(_library, _providers, _fileSystem, file, title);
            }
        }

        // The totals come from listing both folders again.
        _logger.LogInformation(
            "Kino-Trailer: {Ok} von {Count} geladen, {Total} insgesamt vorhanden, {Sound} Sound-Trailer",
            ok, todo.Count, TrailerStore.CachedIds(_paths).Count(), TrailerStore.CachedIds(_paths, true).Count());
        progress.Report(100);
    }
}
