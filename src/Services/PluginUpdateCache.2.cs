/*
 * Keeps the list of available plugin updates in memory and records what happens to plugins in an
 * install log. PluginUpdateCache.Get queries the installation manager at most once per MaxAge
 * unless a refresh is forced, and a semaphore makes concurrent callers wait for a single query.
 * The event consumers react to the server's plugin events: each one except the uninstall handler
 * calls PluginUpdateLog.Finished first, then adds a PluginUpdateEntry. Successful installs and
 * updates also call PluginUpdateCache.Forget, so the plugin no longer shows as having an update.
 */
using MediaBrowser.Common.Updates;
using MediaBrowser.Model.Updates;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Zwischenspeicher für verfügbare Plugin-Aktualisierungen, damit die
/// Repositorys nicht bei jedem Aufruf der Seite abgefragt werden.
/// </summary>
public static class PluginUpdateCache
{
    /// <summary>Wie lange ein Abgleich gilt.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// One permit means only one repository query runs at a time; other callers wait here and then
    /// reuse its result.
    /// </summary>
    private static readonly SemaphoreSlim Lock = new(1, 1);

    /// <summary>
    /// This field is replaced with a new list rather than changed in place, so a list already
    /// returned to a caller stays as it was.
    /// </summary>
    private static List<InstallationInfo> _updates = new();
    /// <summary>
    /// Starting at DateTime.MinValue makes the first Get always query, because the age of this
    /// value is far more than MaxAge.
    /// </summary>
    private static DateTime _checked = DateTime.MinValue;
    private static string? _error;

    /// <summary>Zeitpunkt des letzten Abgleichs – auch eines gescheiterten.</summary>
    public static DateTime Checked
    {
        get => _checked;
    }

    /// <summary>Warum der letzte Abgleich scheiterte, sonst <c>null</c>.</summary>
    public static string? Error
    {
        get => _error;
    }

    /// <summary>
    /// Liefert den Bestand. Er wird neu abgefragt, wenn er älter als
    /// <see cref="MaxAge"/> ist oder <paramref name="refresh"/> gesetzt ist.
    /// </summary>
    public static async Task<IReadOnlyList<InstallationInfo>> Get(IInstallationManager installs, bool refresh, CancellationToken token)
    {
        // The age test is strict: a list checked 9 minutes ago is returned from memory, and one
        // checked exactly 10 minutes ago is queried again.
        if (!refresh && DateTime.UtcNow - _checked < MaxAge)
        {
            return _updates;
        }

        await Lock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The age is checked again after taking the lock, so callers that waited while another
            // query finished get that result instead of starting a second query.
            if (!refresh && DateTime.UtcNow - _checked < MaxAge)
            {
                return _updates;
            }

            try
            {
                // If this query throws, _updates keeps the previous list, so the caller still gets
                // the last known updates along with Error.
                var available = await installs.GetAvailablePluginUpdates(token).ConfigureAwait(false);
                _updates = available.ToList();
                _error = null;
            }
            catch (Exception ex) when (!token.IsCancellationRequested
                                       && (ex is HttpRequestException or TaskCanceledException
                                            or IOException or System.Text.Json.JsonException
                                            or InvalidOperationException))
            {
                _error = "Die Plugin-Repositorys konnten nicht abgefragt werden.";
            }

            // A failed query also sets this time, so the repositories are not asked again for
            // MaxAge unless refresh is set. An exception that propagates leaves the time
            // unchanged.
            _checked = DateTime.UtcNow;
            return _updates;
        }
        finally
        {
            // Released in finally so a propagating exception or cancellation cannot leave later
            // callers blocked forever.
            Lock.Release();
        }
    }

    /// <summary>Entfernt ein Plugin aus dem Bestand.</summary>
    public static void Forget(Guid id)
    {
        // Removes every entry with the given Id. An Id that is not listed leaves the contents
        // unchanged, though a new list is still built.
        _updates = _updates.Where(u => u.Id != id).ToList();
    }
}

/// <summary>
/// Vermerkt den Beginn einer Installation.
/// </summary>
public class PluginUpdateOnInstalling : MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Updates.PluginInstallingEventArgs>
{
    /// <inheritdoc />
    public Task OnEvent(MediaBrowser.Controller.Events.Updates.PluginInstallingEventArgs eventArgs)
    {
        // Only marks the start; the entry in the log is written by the installed, updated,
        // cancelled or failed handlers.
        PluginUpdateLog.Started(eventArgs.Argument, DateTime.UtcNow);
        return Task.CompletedTask;
    }
}

/// <summary>Trägt eine geglückte Installation in die Überschau ein.</summary>
public class PluginUpdateOnInstalled : MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Updates.PluginInstalledEventArgs>
{
    private readonly MediaBrowser.Common.Configuration.IApplicationPaths _paths;

    /// <summary>Initialisiert eine neue Instanz.</summary>
    public PluginUpdateOnInstalled(MediaBrowser.Common.Configuration.IApplicationPaths paths)
    {
        _paths = paths;
    }

    /// <inheritdoc />
    public Task OnEvent(MediaBrowser.Controller.Events.Updates.PluginInstalledEventArgs eventArgs)
    {
        var info = eventArgs.Argument;
        PluginUpdateLog.Finished(info.Id);
        // The installed plugin is dropped from the cached updates so it does not stay listed until
        // the next query.
        PluginUpdateCache.Forget(info.Id);
        PluginUpdateLog.Add(_paths, new PluginUpdateEntry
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

/// <summary>Trägt eine geglückte Aktualisierung in die Überschau ein.</summary>
public class PluginUpdateOnUpdated : MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Updates.PluginUpdatedEventArgs>
{
    private readonly MediaBrowser.Common.Configuration.IApplicationPaths _paths;
    private readonly MediaBrowser.Common.Plugins.IPluginManager _plugins;

    /// <summary>Initialisiert eine neue Instanz.</summary>
    public PluginUpdateOnUpdated(MediaBrowser.Common.Configuration.IApplicationPaths paths, MediaBrowser.Common.Plugins.IPluginManager plugins)
    {
        _paths = paths;
        _plugins = plugins;
    }

    /// <inheritdoc />
    public Task OnEvent(MediaBrowser.Controller.Events.Updates.PluginUpdatedEventArgs eventArgs)
    {
        var info = eventArgs.Argument;
        PluginUpdateLog.Finished(info.Id);
        PluginUpdateCache.Forget(info.Id);

        // Die vorherige Version ist die höchste geladene unterhalb der neuen.
        var before = _plugins.Plugins
            .Where(p => p.Id == info.Id && p.Version < info.Version)
            .OrderByDescending(p => p.Version)
            .FirstOrDefault();

        PluginUpdateLog.Add(_paths, new PluginUpdateEntry
        {
            Time = DateTime.UtcNow,
            Id = info.Id,
            Name = info.Name ?? string.Empty,
            Kind = "updated",
            From = before?.Version.ToString(),
            To = info.Version?.ToString(),
        });
        return Task.CompletedTask;
    }
}

/// <summary>Zeichnet eine abgebrochene Installation in die Überschau ein.</summary>
public class PluginUpdateOnCancelled : MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Updates.PluginInstallationCancelledEventArgs>
{
    private readonly MediaBrowser.Common.Configuration.IApplicationPaths _paths;

    /// <summary>Initialisiert eine neue Instanz.</summary>
    public PluginUpdateOnCancelled(MediaBrowser.Common.Configuration.IApplicationPaths paths)
    {
        _paths = paths;
    }

    /// <inheritdoc />
    public Task OnEvent(MediaBrowser.Controller.Events.Updates.PluginInstallationCancelledEventArgs eventArgs)
    {
        var info = eventArgs.Argument;
        // Forget is not called here, so a cancelled update stays listed as available.
        PluginUpdateLog.Finished(info.Id);
        PluginUpdateLog.Add(_paths, new PluginUpdateEntry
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

/// <summary>Hält eine gescheiterte Installation fest, mit der Fehlermeldung.</summary>
public class PluginUpdateOnFailed : MediaBrowser.Controller.Events.IEventConsumer<InstallationFailedEventArgs>
{
    private readonly MediaBrowser.Common.Configuration.IApplicationPaths _paths;

    /// <summary>Initialisiert eine neue Instanz.</summary>
    public PluginUpdateOnFailed(MediaBrowser.Common.Configuration.IApplicationPaths paths)
    {
        _paths = paths;
    }

    /// <inheritdoc />
    public Task OnEvent(InstallationFailedEventArgs eventArgs)
    {
        var info = eventArgs.InstallationInfo;
        // As with a cancellation, the update stays in the cached list. Error is null when the
        // event carries no exception.
        PluginUpdateLog.Finished(info.Id);
        PluginUpdateLog.Add(_paths, new PluginUpdateEntry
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

/// <summary>Zeichnet eine Deinstallation in die Überschau ein.</summary>
public class PluginUpdateOnUninstalled : MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Updates.PluginUninstalledEventArgs>
{
    private readonly MediaBrowser.Common.Configuration.IApplicationPaths _paths;

    /// <summary>Initialisiert eine neue Instanz.</summary>
    public PluginUpdateOnUninstalled(MediaBrowser.Common.Configuration.IApplicationPaths paths)
    {
        _paths = paths;
    }

    /// <inheritdoc />
    public Task OnEvent(MediaBrowser.Controller.Events.Updates.PluginUninstalledEventArgs eventArgs)
    {
        var info = eventArgs.Argument;
        // Finished is not called for an uninstall. The removed version is stored as From, and To
        // stays empty.
        PluginUpdateLog.Add(_paths, new PluginUpdateEntry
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
