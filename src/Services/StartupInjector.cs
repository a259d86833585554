/*
 * Patches the web client's index.html once at host start through IndexHtmlPatcher.Apply on the
 * server's web path, and logs when a change was made. Write-permission failures and every other
 * exception are caught and logged, and StartAsync always returns a completed task, so a failed
 * patch never stops server startup.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Patches the web client at server start (script injected into index.html).
/// Best effort: file system differences must never stop the server.
/// </summary>
public class StartupInjector : IHostedService
{
    private readonly IApplicationPaths _paths;
    private readonly ILogger<StartupInjector> _logger;

    /// <summary>
    /// Besides keeping its own fields, the constructor puts the library manager, paths and logger
    /// into static properties of Uninstaller and VersionMerger, so these are set once the host
    /// builds this service.
    /// </summary>
    public StartupInjector(IApplicationPaths paths, ILibraryManager library, ILogger<StartupInjector> logger)
    {
        _paths = paths;
        _logger = logger;
        Uninstaller.Library = library;
        VersionMerger.Paths = paths;
        Uninstaller.Log = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Apply returns true only when it changed the file; otherwise nothing is logged.
            if (IndexHtmlPatcher.Apply(_paths.WebPath))
            {
                _logger.LogInformation("Better-Jellyfin: Script in {Path} eingefügt",
                    Path.Combine(_paths.WebPath, "index.html"));
            }
        }
        catch (UnauthorizedAccessException)
        {
            _logger.LogError("Better-Jellyfin: index.html ist nicht beschreibbar ({Path}). " +
                "CSS/JS werden nicht geladen. Abhilfe: sudo chown jellyfin {Path}",
                Path.Combine(_paths.WebPath, "index.html"), Path.Combine(_paths.WebPath, "index.html"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Better-Jellyfin: index.html konnte nicht angepasst werden");
        }

        // Reached on success and after every caught failure alike.
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
