using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Injects the client script into the Jellyfin web client at every startup,
/// so fresh installs and plugin updates never need a manual index.html edit.
/// </summary>
public class StartupInjector : IHostedService
{
    private readonly IApplicationPaths _paths;
    private readonly ILogger<StartupInjector> _logger;

    public StartupInjector(
        IApplicationPaths paths,
        ILibraryManager library,
        ILogger<StartupInjector> logger)
    {
        _paths = paths;
        _logger = logger;
        // These statics are set here because this hosted service is built at startup; anything
        // reading them earlier would see them unset.
        Uninstaller.Library = library;
        VersionMerger.Paths = paths;
        Uninstaller.Log = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Every failure is logged and swallowed, so a broken web path never stops the server from
        // starting.
        try
        {
            // Apply returning false means nothing was written, so the log only reports an actual
            // change.
            if (IndexHtmlPatcher.Apply(_paths.WebPath))
            {
                _logger.LogInformation("Better-Jellyfin: Script in {Path} eingefügt",
                    System.IO.Path.Combine(_paths.WebPath, "index.html"));
            }
        }
        catch (UnauthorizedAccessException)
        {
            // The jellyfin user owns index.html normally; in containers or with a
            // restrictive umask it can be read-only. The rest of the plugin still
            // works — only the CSS/JS injection is missing.
            _logger.LogError(
                "Better-Jellyfin: index.html ist nicht beschreibbar ({Path}). " +
                "CSS/JS werden nicht geladen. Abhilfe: sudo chown jellyfin {Path}",
                System.IO.Path.Combine(_paths.WebPath, "index.html"),
                System.IO.Path.Combine(_paths.WebPath, "index.html"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Better-Jellyfin: index.html konnte nicht angepasst werden");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
