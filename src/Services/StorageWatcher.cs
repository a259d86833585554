/*
 * Checks media disk space on a timer that first fires five minutes after start and then every
 * hour. Each run asks AdminOverview.Storage for the disks, keeps those AdminOverview.IsLow flags,
 * and sends one PushCenter notice per low disk. A notice is skipped if the same mount was reported
 * within the last 24 hours. Any exception ends that run with a warning, and the next tick tries
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Warns the admin before a media disk fills up,
/// at most one message per disk per 24 hours.
/// </summary>
public sealed class StorageWatcher : IHostedService, IDisposable
{
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly ILogger<StorageWatcher> _logger;
    private Timer? _timer;
    /// <summary>
    /// Mount → UTC time of the last notice. It lives only in memory, so a restart can repeat a
    /// notice. Mounts are compared ordinally, so names differing only in case count separately.
    /// </summary>
    private readonly Dictionary<string, DateTime> _told = new(StringComparer.Ordinal);

    public StorageWatcher(IApplicationPaths paths, ILibraryManager library, ILogger<StorageWatcher> logger)
    {
        _paths = paths;
        _library = library;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // every hour, first check five minutes after start
        _timer = new Timer(_ => Check(), null, TimeSpan.FromMinutes(5), TimeSpan.FromHours(1));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stops further ticks; a check already running still finishes. The timer is released in
        // Dispose.
        _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        return Task.CompletedTask;
    }

    private void Check()
    {
        try
        {
            var now = DateTime.UtcNow;
            var disks = AdminOverview.Storage(_paths, _library, now).Item1;
            foreach (var disk in disks.Where(AdminOverview.IsLow))
            {
                // Example: notified at 10:00; a check at 09:59 the next day is 23:59 later and is
                // skipped, while one at 10:00 sends again.
                if (_told.TryGetValue(disk.Mount, out var last) && now - last < TimeSpan.FromHours(24))
                {
                    continue;
                }

                // Set before Notify runs, so if Notify throws, this mount is still silenced for 24
                // hours and the disks after it wait for the next run.
                _told[disk.Mount] = now;
                // Example: 50 GB free of 200 gives 25 %. A total of 0 gives 0 instead of dividing
                // by zero.
                var percent = disk.Total > 0 ? Math.Round(100d * disk.Free / disk.Total) : 0;
                // Bytes are divided by 2^30. DaysLeft is rounded and shown as at least 1 day, and
                // it is left out when null.
                var text = string.Join(", ", disk.Libraries) + " (" + disk.Mount + "): noch " +
                    Math.Round(disk.Free / 1073741824.0) + " GB frei, " + percent + " %" +
                    (disk.DaysLeft is { } left ? ", voll in ca. " + Math.Max(1, Math.Round(left)) + " Tagen" : string.Empty);
                PushCenter.Notify(_paths, "adminStorageLow", "Speicher",
                    new Dictionary<string, string> { ["change"] = text }, _logger);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Better-Jellyfin] Speicherprüfung fehlgeschlagen");
        }
    }

    public void Dispose() => _timer?.Dispose();
}
