/*
 * Consumers of the host's plugin installation events that turn each one into a PluginUpdateLog
 * record. The installing event only notes a start time; each of the finishing events (installed,
 * updated, cancelled, failed) first calls PluginUpdateLog.Finished with the plugin id and then
 * adds one entry whose Kind string names the outcome. Installed and updated also drop the plugin
 * from PluginUpdateCache. Uninstall stands apart and only adds an entry. All times are taken in
 * UTC.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Updates;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Updates;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Records when a plugin install or update starts, so the duration can be
/// shown next to the result.
/// </summary>
public class PluginUpdateOnInstalling : IEventConsumer<PluginInstallingEventArgs>
{
    /// <inheritdoc />
    public Task OnEvent(PluginInstallingEventArgs eventArgs)
    {
        // Keyed by the installation info, so the finishing handlers can match it by the same
        // plugin id.
        PluginUpdateLog.Started(eventArgs.Argument, DateTime.UtcNow);
        // All work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }
}

/// <summary>Records a finished plugin install.</summary>
public class PluginUpdateOnInstalled(IApplicationPaths paths) : IEventConsumer<PluginInstalledEventArgs>
{
    /// <inheritdoc />
    public Task OnEvent(PluginInstalledEventArgs eventArgs)
    {
        var info = eventArgs.Argument;
        PluginUpdateLog.Finished(info.Id);
        // Forget rebuilds the cached list without this id but leaves its check time unchanged, so
        // the update stops being offered until the next repository refresh.
        PluginUpdateCache.Forget(info.Id);
        PluginUpdateLog.Add(
            paths,
            new PluginUpdateEntry
            {
                Time = DateTime.UtcNow,
                Id = info.Id,
                Name = info.Name ?? string.Empty,
                Kind = "installed",
                To = info.Version?.ToString(),
            });
        return Task.CompletedTask;
    }
}

/// <summary>Records a finished plugin update.</summary>
public class PluginUpdateOnUpdated(IApplicationPaths paths, IPluginManager plugins) : IEventConsumer<PluginUpdatedEventArgs>
{
    /// <inheritdoc />
    public Task OnEvent(PluginUpdatedEventArgs eventArgs)
    {
        // Unlike the install handler, this one also takes the plugin manager to learn the version
        // being replaced.
        var info = eventArgs.Argument;
        PluginUpdateLog.Finished(info.Id);
        PluginUpdateCache.Forget(info.Id);

        // The update payload only carries the version it is updating to, so
        // the previous one is looked up from the installed plugins.
        var previous = plugins.Plugins
            .Where(p => p.Id == info.Id && p.Version < info.Version)
            .OrderByDescending(p => p.Version)
            .FirstOrDefault();

        // From is the highest installed version below the target. With 1.2 and 1.3 installed and
        // an update to 1.4, it is 1.3; with none lower, From stays null.
        PluginUpdateLog.Add(
            paths,
            new PluginUpdateEntry
            {
                Time = DateTime.UtcNow,
                Id = info.Id,
                Name = info.Name ?? string.Empty,
                Kind = "updated",
                From = previous?.Version.ToString(),
                To = info.Version?.ToString(),
            });
        return Task.CompletedTask;
    }
}

/// <summary>Records a cancelled plugin install.</summary>
public class PluginUpdateOnCancelled(IApplicationPaths paths) : IEventConsumer<PluginInstallationCancelledEventArgs>
{
    /// <inheritdoc />
    public Task OnEvent(PluginInstallationCancelledEventArgs eventArgs)
    {
        var info = eventArgs.Argument;
        // The cache is left alone here, so a cancelled update is still listed and can be started
        // again.
        PluginUpdateLog.Finished(info.Id);
        PluginUpdateLog.Add(
            paths,
            new PluginUpdateEntry
            {
                Time = DateTime.UtcNow,
                Id = info.Id,
                Name = info.Name ?? string.Empty,
                Kind = "cancelled",
                To = info.Version?.ToString(),
            });
        return Task.CompletedTask;
    }
}

/// <summary>Records a failed plugin install.</summary>
public class PluginUpdateOnFailed(IApplicationPaths paths) : IEventConsumer<InstallationFailedEventArgs>
{
    /// <inheritdoc />
    public Task OnEvent(InstallationFailedEventArgs eventArgs)
    {
        var info = eventArgs.InstallationInfo;
        // The failure event carries its info in InstallationInfo rather than Argument; Error is
        // the exception message and stays null when there is no exception.
        PluginUpdateLog.Finished(info.Id);
        PluginUpdateLog.Add(
            paths,
            new PluginUpdateEntry
            {
                Time = DateTime.UtcNow,
                Id = info.Id,
                Name = info.Name ?? string.Empty,
                Kind = "failed",
                To = info.Version?.ToString(),
                Error = eventArgs.Exception?.Message,
            });
        return Task.CompletedTask;
    }
}

/// <summary>Records a plugin that has been uninstalled.</summary>
public class PluginUpdateOnUninstalled(IApplicationPaths paths) : IEventConsumer<PluginUninstalledEventArgs>
{
    /// <inheritdoc />
    public Task OnEvent(PluginUninstalledEventArgs eventArgs)
    {
        var info = eventArgs.Argument;
        // No Finished call, since no install was running; the removed version goes in From and To
        // stays empty.
        PluginUpdateLog.Add(
            paths,
            new PluginUpdateEntry
            {
                Time = DateTime.UtcNow,
                Id = info.Id,
                Name = info.Name ?? string.Empty,
                Kind = "uninstalled",
                From = info.Version?.ToString(),
            });
        return Task.CompletedTask;
    }
}
