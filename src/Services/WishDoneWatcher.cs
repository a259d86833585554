using System;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Marks open wishes done when their item shows up in the library.
/// <para>
/// Watching <see cref="ILibraryManager.ItemAdded"/> alone would miss the common case — a series that
/// already exists in Jellyfin and gets a new season, where only the episodes arrive. Items are
/// therefore re-checked too, but debounced: Jellyfin updates them in bursts, and checking thousands of
/// wishes per update is not what anybody wants.
/// </para>
/// </summary>
public sealed class WishDoneWatcher : IHostedService, IDisposable
{
    /// <summary>
    /// This serves both as the startup delay and as the quiet period after the last relevant
    /// change.
    /// </summary>
    private static readonly TimeSpan Delay = TimeSpan.FromMinutes(2);

    private readonly ILibraryManager _library;
    private readonly IApplicationPaths _paths;
    private readonly ILogger<WishDoneWatcher> _logger;
    private Timer? _timer;

    public WishDoneWatcher(ILibraryManager library, IApplicationPaths paths, ILogger<WishDoneWatcher> logger)
    {
        _library = library;
        _paths = paths;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // First check shortly after startup, so wishes that arrived while Jellyfin was down catch up.
        _timer = new Timer(_ => Fire(), null, Delay, Timeout.InfiniteTimeSpan);
        _library.ItemAdded += OnChanged;
        // ItemUpdated is needed because new episodes of an existing series may only show up as
        // updates.
        _library.ItemUpdated += OnChanged;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _library.ItemAdded -= OnChanged;
        _library.ItemUpdated -= OnChanged;
        // The timer is stopped but kept until Dispose, so a callback racing with shutdown does not
        // touch a disposed timer.
        _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _timer?.Dispose();
    }

    private void OnChanged(object? sender, ItemChangeEventArgs e)
    {
        // Only items that can be a wish target matter — everything else would just keep the timer
        // restarting under churn that cannot change the outcome.
        if (e.Item is MediaBrowser.Controller.Entities.Movies.Movie
            or MediaBrowser.Controller.Entities.TV.Episode
            or MediaBrowser.Controller.Entities.Audio.MusicAlbum
            or MediaBrowser.Controller.Entities.Audio.MusicArtist)
        {
            // Each matching event restarts the two-minute countdown, so a burst of updates
            // produces one sweep.
            _timer?.Change(Delay, Timeout.InfiniteTimeSpan);
        }
    }

    private void Fire()
    {
        try
        {
            // Sweep reads and writes the wish store; any failure is logged and the next change
            // simply tries again.
            var marked = WishDone.Sweep(_paths, _library, _logger);
            if (marked > 0)
            {
                _logger.LogInformation("Better-Jellyfin: {Count} Wünsche als erledigt markiert", marked);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Better-Jellyfin: Erfüllte Wünsche konnten nicht geprüft werden");
        }
    }
}
