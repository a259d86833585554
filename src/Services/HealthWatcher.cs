/*
 * Hosted loop that waits 20 minutes after startup and then checks every 6 hours. It reads
 * HealthStore and calls HealthScanner.Start when scanning is enabled and the last scan is missing
 * or older than EveryDays days. A due scan can therefore start up to about 6 hours late.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Startet in festen Abständen die Prüfung der Bibliotheken.</summary>
public sealed class HealthWatcher : BackgroundService
{
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly MediaBrowser.Controller.Library.IMediaSourceManager _sources;
    private readonly ILogger<HealthWatcher> _logger;

    public HealthWatcher(IApplicationPaths paths, ILibraryManager library, MediaBrowser.Controller.Library.IMediaSourceManager sources, ILogger<HealthWatcher> logger)
    {
        _paths = paths; _library = library; _sources = sources; _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancelling either delay throws OperationCanceledException, which is swallowed so that
        // shutdown ends quietly.
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(20), stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                var data = HealthStore.Read(_paths);
                // With EveryDays 7, a last scan 8 days ago starts one and a scan 6 days ago does
                // not. A value of 0 or less disables scanning.
                if (data.Settings.EveryDays > 0 && (data.Scanned is not { } last
                    || DateTime.UtcNow - last > TimeSpan.FromDays(data.Settings.EveryDays)))
                    HealthScanner.Start(_paths, _library, _sources, _logger);
                await Task.Delay(TimeSpan.FromHours(6), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }
}
