using System;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Merges versions soon after they arrive, without waiting for anything to scan.
/// <para>
/// <see cref="VersionMergePostScanTask"/> already fires after every library scan. Movies can also
/// arrive without a scan, for example through a single-item refresh. Watching
/// <see cref="ILibraryManager.ItemAdded"/> covers that case too.
/// </para>
/// <para>
/// Changes arrive in bursts, such as a fresh import. Rather than merging once per item, they are
/// coalesced into one pass after five minutes of quiet.
/// </para>
/// </summary>
public sealed class VersionMergeWatcher : IHostedService, IDisposable
{
    /// <summary>
    /// Each movie added pushes the pass back by this much, so a long import produces one merge five
    /// minutes after its last movie.
    /// </summary>
    private static readonly TimeSpan Delay = TimeSpan.FromMinutes(5);

    private readonly ILibraryManager _library;
    private readonly ILogger<VersionMergeWatcher> _logger;
    private Timer? _timer;

    public VersionMergeWatcher(ILibraryManager library, ILogger<VersionMergeWatcher> logger)
    {
        _library = library;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A first pass shortly after startup.
        _timer = new Timer(_ => Fire(), null, TimeSpan.FromMinutes(2), Timeout.InfiniteTimeSpan);
        // The handler is attached after the timer exists, so OnAdded never sees a null timer once
        // startup has run.
        _library.ItemAdded += OnAdded;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _library.ItemAdded -= OnAdded;
        // The timer is only parked here, not disposed, so a late event that slips through cannot
        // hit a disposed timer; Dispose releases it.
        _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _timer?.Dispose();
    }

    private void OnAdded(object? sender, ItemChangeEventArgs e)
    {
        // Every new library item fires this — episodes, seasons, albums, trailers. Only movies matter.
        if (e.Item is not MediaBrowser.Controller.Entities.Movies.Movie)
        {
            return;
        }

        // Extras carry an ExtraType and are not merged.
        if (e.Item.ExtraType is not null)
        {
            return;
        }

        // Change restarts the one-shot countdown on every qualifying movie; this debounce is the
        // only thing that triggers a merge after startup.
        _timer?.Change(Delay, Timeout.InfiniteTimeSpan);
    }

    private void Fire()
    {
        // The configuration is read when the timer fires, not when the event arrives, so a toggle
        // made during the quiet period still counts.
        var config = Plugin.Instance?.Configuration;
        if (config is null || !config.Enabled)
        {
            return;
        }

        // The merge runs off the timer thread and is never awaited, so its exceptions are caught
        // here instead of reaching the thread pool.
        _ = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None: a pass that has started is not cancelled when the host
                // stops.
                await new VersionMerger(_library, _logger)
                    .RunAsync(new Progress<double>(), CancellationToken.None, config.MergeMovieVersions)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Better-Jellyfin: Filmversionen konnten nicht zusammengeführt werden");
            }
        });
    }
}
