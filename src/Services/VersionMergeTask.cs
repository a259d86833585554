using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Merges movie versions on demand, from the dashboard.
/// <para>
/// It is a scheduled task, so it can be run by hand and shows up alongside the other Jellyfin
/// tasks. It deliberately declares no default triggers, because
/// <see cref="VersionMergePostScanTask"/> already covers the automatic runs.
/// It is also never blocked by the <see cref="Configuration.PluginConfiguration.MergeMovieVersions"/>
/// toggle — that one only governs the automatic pass.
/// </para>
/// </summary>
public class VersionMergeTask : IScheduledTask
{
    private readonly ILibraryManager _library;
    private readonly ILogger<VersionMergeTask> _logger;

    public VersionMergeTask(ILibraryManager library, ILogger<VersionMergeTask> logger)
    {
        _library = library;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Name => "Filmversionen zusammenführen";

    /// <inheritdoc />
    public string Key => "BetterJellyfinMergeVersions";

    /// <inheritdoc />
    public string Description => "Führt Filme mit derselben TMDb-/IMDb-ID in derselben Bibliothek zu einem Film mit mehreren Versionen zusammen.";

    /// <inheritdoc />
    public string Category => "Better-Jellyfin";

    /// <inheritdoc />
    public Task ExecuteAsync(System.IProgress<double> progress, CancellationToken cancellationToken)
    {
        // sameLibrary: true makes a manual run merge even when the MergeMovieVersions toggle is off.
        return new VersionMerger(_library, _logger).RunAsync(progress, cancellationToken, sameLibrary: true);
    }

    /// <summary>
    /// Deliberately empty.
    /// </summary>
    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        // With no triggers the task runs only when started by hand.
        return System.Array.Empty<TaskTriggerInfo>();
    }
}
