using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Merges duplicate movie versions once <em>every</em> library scan has finished.
/// <para>
/// Jellyfin runs <see cref="ILibraryPostScanTask"/> at the end of each library scan. Unlike the
/// <see cref="VersionMergeTask">scheduled task</see>, it has no switch in the dashboard. New versions
/// usually arrive through a scan, so merging here keeps up with them.
/// </para>
/// <para>
/// The configuration is read on every run, so disabling the plugin takes effect on the next scan
/// without a restart.
/// </para>
/// </summary>
public class VersionMergePostScanTask : ILibraryPostScanTask
{
    private readonly ILibraryManager _library;
    private readonly ILogger<VersionMergePostScanTask> _logger;

    public VersionMergePostScanTask(ILibraryManager library, ILogger<VersionMergePostScanTask> logger)
    {
        _library = library;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task Run(System.IProgress<double> progress, CancellationToken cancellationToken)
    {
        // Plugin.Instance is null until the plugin has loaded; in that case, as with a disabled
        // plugin, the scan ends without merging.
        var config = Plugin.Instance?.Configuration;
        if (config is null || !config.Enabled)
        {
            return Task.CompletedTask;
        }

        // MergeMovieVersions is passed as the force flag, so the merger itself decides whether the
        // automatic pass may merge; this task only gates on Enabled.
        return new VersionMerger(_library, _logger).RunAsync(
            progress,
            cancellationToken,
            config.MergeMovieVersions);
    }
}
