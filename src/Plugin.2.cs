/*
 * Sets up the plugin's lifecycle: the constructor stores the application paths, publishes the
 * instance through the static Instance property, and runs a one-time migration of the hover
 * preview delay. GetPages exposes a single embedded configuration page in the main menu. On
 * uninstall, Uninstaller.Run gets the stored paths and the configuration file path before the base
 * class finishes.
 */
using System;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using System.Collections.Generic;
using System.IO;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Jellyfin.Plugin.BetterJellyfin
{
    public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
    {
        private readonly IApplicationPaths _paths;

        public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
            : base(applicationPaths, xmlSerializer)
        {
            _paths = applicationPaths;
            Instance = this;

            MigrateHoverDelay();
        }

        private void MigrateHoverDelay()
        {
            // The flag makes the migration run once per configuration, so a delay of 600 that a
            // user sets later is kept.
            if (Configuration.HoverDelayMigrated)
            {
                return;
            }

            // Only the exact value 600 is replaced: 600 becomes 2000, while 800 stays 800.
            if (Configuration.HoverPreviewDelay == 600)
            {
                Configuration.HoverPreviewDelay = 2000;
            }

            Configuration.HoverDelayMigrated = true;
            // If saving fails with either caught exception, the flag is set only in memory, so the
            // migration can run again on the next start.
            try
            {
                SaveConfiguration();
            }
            catch (IOException)
            {
                // Die Speicherstelle ist weg (das Plugin wird gerade entfernt): Es gibt nichts zu sichern.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public static Plugin Instance { get; private set; }

        public override string Name => "Better-Jellyfin";
        public override System.Guid Id => System.Guid.Parse("3cbe5e20-14dd-497b-b1d7-a705ea032093");
        public override string Description => "Eigenes Design, Hintergrundbild, Haftungsausschluss und Abmelden-Button für den Web-Client.";

        public IEnumerable<PluginPageInfo> GetPages()
        {
            return new[]
            {
                new PluginPageInfo
                {
                    Name = Name,
                    DisplayName = "Better-Jellyfin",
                    EmbeddedResourcePath = "Jellyfin.Plugin.BetterJellyfin.Configuration.configPage.html",
                    EnableInMainMenu = true,
                    MenuIcon = "palette"
                }
            };
        }

        public override void OnUninstalling()
        {
            // This runs before base.OnUninstalling.
            Uninstaller.Run(_paths, ConfigurationFilePath);
            base.OnUninstalling();
        }
    }
}
