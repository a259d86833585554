/*
 * Entry point of the plugin. The constructor keeps the application paths, publishes this object as
 * the static Instance and runs a one-time migration of the hover preview delay. GetPages exposes
 * one embedded configuration page in the main menu. OnUninstalling passes the stored paths and the
 * configuration file path to the uninstaller before the base cleanup runs.
 */
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using System;
using System.Collections.Generic;
using System.IO;

namespace Jellyfin.Plugin.BetterJellyfin;

/// <summary>
/// Better-Jellyfin: eigenes Design, Hintergrundbild, Haftungsausschluss und Abmelden-Button.
/// </summary>
public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    /// <summary>
    /// Kept because OnUninstalling needs the paths long after construction.
    /// </summary>
    private readonly IApplicationPaths _paths;

    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        _paths = applicationPaths;
        Instance = this;
        // Hover-Verzögerung 600 ms → 2000 ms – einmalig beim ersten Start
        // mit dieser Version; bewusste Wahl des Anwenders danach bleibt.
        MigrateHoverDelay();
    }

    private void MigrateHoverDelay()
    {
        // Once the flag is stored, the migration is skipped on every later start, even if the user
        // sets the delay back to 600.
        if (Configuration.HoverDelayMigrated)
        {
            return;
        }

        // Only the exact old default is raised: 600 becomes 2000, while a user's 1500 stays 1500.
        if (Configuration.HoverPreviewDelay == 600)
        {
            Configuration.HoverPreviewDelay = 2000;
        }

        Configuration.HoverDelayMigrated = true;
        // Only I/O and permission errors are caught, so the constructor does not fail on them. Any
        // other exception from saving still escapes.
        try
        {
            SaveConfiguration();
        }
        catch (IOException)
        {
            // bleibt für den nächsten Start offen – kein Abbruch des Plugins
        }
        catch (UnauthorizedAccessException)
        {
            // dito
        }
    }

    /// <summary>Singleton-Instanz des Plugins.</summary>
    public static Plugin? Instance { get; private set; }

    /// <inheritdoc />
    public override string Name => "Better-Jellyfin";

    /// <inheritdoc />
    public override Guid Id => Guid.Parse("3cbe5e20-14dd-497b-b1d7-a705ea032093");

    /// <inheritdoc />
    public override string Description =>
        "Eigenes Design, Hintergrundbild, Haftungsausschluss und Abmelden-Button für den Web-Client.";

    /// <inheritdoc />
    public IEnumerable<PluginPageInfo> GetPages()
    {
        return
        [
            new PluginPageInfo
            {
                Name = Name,
                DisplayName = "Better-Jellyfin",
                EmbeddedResourcePath = "Jellyfin.Plugin.BetterJellyfin.Configuration.configPage.html",
                EnableInMainMenu = true,
                MenuIcon = "palette"
            }
        ];
    }

    public override void OnUninstalling()
    {
        // Runs before the base class's uninstall handling, while the configuration file path is
        // still valid to pass on.
        Services.Uninstaller.Run(_paths, ConfigurationFilePath);
        base.OnUninstalling();
    }
}
