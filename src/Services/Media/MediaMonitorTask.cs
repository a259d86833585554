/*
 * Runs the release monitor as a Jellyfin scheduled task: each run hands the injected paths,
 * library, user manager and logger to MediaMonitor.RunDueAsync, which checks every due entry.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

// Geplante Aufgabe: prüft periodisch die überwachten Titel und löst bei
// Bedarf die Release-Suche über Radarr/Sonarr/Lidarr aus.
public class MediaMonitorTask : IScheduledTask
{
    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly IUserManager _users;
    private readonly ILogger<MediaMonitorTask> _logger;

    public MediaMonitorTask(
        IApplicationPaths paths,
        ILibraryManager library,
        IUserManager users,
        ILogger<MediaMonitorTask> logger)
    {
        _paths = paths;
        _library = library;
        _users = users;
        _logger = logger;
    }

    public string Name => "Release-Monitor";
    public string Key => "BetterJellyfinReleaseMonitor";
    public string Description =>
        "Better-Jellyfin: sucht für überwachte Titel im Media Management Center nach Releases (über Radarr, Sonarr und Lidarr) und aktualisiert ihren Status.";
    public string Category => "Better-Jellyfin";

    /// <summary>
    /// With the 15-minute interval and RunDueAsync's rule of refreshing checks older than 30
    /// minutes, an entry checked at minute 0 with no search due is skipped at 15 and 30 and checked
    /// again at 45.
    /// </summary>
    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() => new[]
    {
        new TaskTriggerInfo { Type = TaskTriggerInfoType.IntervalTrigger, IntervalTicks = TimeSpan.FromMinutes(15).Ticks }
    };

    public async Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        var config = Plugin.Instance?.Configuration;
        // Both the plugin-wide and the store's Enabled flags must be true, and a null
        // Plugin.Instance skips the round.
        if (config is { Enabled: true } && MediaStore.Read(_paths).Enabled)
        {
            var count = await MediaMonitor.RunDueAsync(_paths, _library, _users, _logger, cancellationToken).ConfigureAwait(false);
            // The count is every entry selected as due, including checks that failed and were
            // logged as warnings.
            if (count > 0) _logger.LogInformation("[Better-Jellyfin] Release-Monitor: {Count} Einträge geprüft", count);
        }
        progress.Report(100);
    }
}
