// Stand-in of the server's IInstallationManager for the example host: reads a plugin repository's manifest
// over HTTP, offers updates of the installed plugins from the configured repositories, and installs a package
// as the server does: raises the installing event, fetches the zip, checks its MD5 checksum, unpacks it into
// the plugins folder, and raises the installed / updated / cancelled / failed event. Only the members the
// plugin calls; any other member throws NotSupportedException through StandIn<T>.
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Updates;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Updates;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Updates;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class InstallationManagerStandIn(ServerPaths paths, ServerConfigurationManagerStandIn config, PluginManagerStandIn plugins, IEventManager events, IHttpClientFactory http)
{
    /// <summary>The server version the packages' target ABI is checked against.</summary>
    public static readonly Version ServerVersion = new(12, 1, 0, 0);

    public async Task<PackageInfo[]> GetPackages(string manifestName, string manifest, bool filterIncompatible, CancellationToken cancellationToken)
    {
        PackageInfo[] packages;
        try
        {
            packages = await http.CreateClient().GetFromJsonAsync<PackageInfo[]>(manifest, cancellationToken).ConfigureAwait(false) ?? [];
        }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException or NotSupportedException or InvalidOperationException)
        {
            return [];
        }

        foreach (var package in packages)
        {
            package.Versions = package.Versions
                .Where(v => !filterIncompatible || !Version.TryParse(v.TargetAbi, out var abi) || abi <= ServerVersion)
                .Select(v => { v.RepositoryName = manifestName; v.RepositoryUrl = manifest; return v; }).ToList();
        }

        return packages;
    }

    public async Task<IEnumerable<InstallationInfo>> GetAvailablePluginUpdates(CancellationToken cancellationToken)
    {
        var updates = new List<InstallationInfo>();
        foreach (var repository in config.Configuration.PluginRepositories.Where(r => r.Enabled))
        {
            foreach (var package in await GetPackages(repository.Name!, repository.Url!, true, cancellationToken).ConfigureAwait(false))
            {
                var installed = plugins.Plugins.Where(p => p.Id == package.Id).Select(p => p.Version).DefaultIfEmpty().Max();
                var newest = package.Versions.Where(v => installed != null && v.VersionNumber > installed).MaxBy(v => v.VersionNumber);
                if (newest != null)
                {
                    updates.Add(new InstallationInfo { Id = package.Id, Name = package.Name, Version = newest.VersionNumber, Changelog = newest.Changelog, SourceUrl = newest.SourceUrl, Checksum = newest.Checksum, PackageInfo = package });
                }
            }
        }

        return updates;
    }

    public void Dispose()
    {
    }

    public async Task InstallPackage(InstallationInfo package, CancellationToken cancellationToken)
    {
        await events.PublishAsync(new PluginInstallingEventArgs(package)).ConfigureAwait(false);
        try
        {
            var zip = await http.CreateClient().GetByteArrayAsync(package.SourceUrl, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(Convert.ToHexString(MD5.HashData(zip)), package.Checksum, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The checksums didn't match while installing " + package.Name + ".");
            }

            var folder = Path.Combine(paths.PluginsPath, package.Name + "_" + package.Version);
            ZipFile.ExtractToDirectory(new MemoryStream(zip), folder, true);
            var update = plugins.Plugins.Any(p => p.Id == package.Id);
            plugins.Plugins.Add(new LocalPlugin(folder, true, new PluginManifest
            {
                Id = package.Id, Name = package.Name, Version = package.Version!.ToString(), Changelog = package.Changelog,
                Status = update ? PluginStatus.Restart : PluginStatus.Active,
            }) { RestartRequired = update });
            if (update)
            {
                await events.PublishAsync(new PluginUpdatedEventArgs(package)).ConfigureAwait(false);
            }
            else
            {
                await events.PublishAsync(new PluginInstalledEventArgs(package)).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            await events.PublishAsync(new PluginInstallationCancelledEventArgs(package)).ConfigureAwait(false);
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or InvalidDataException or IOException)
        {
            await events.PublishAsync(new InstallationFailedEventArgs { InstallationInfo = package, Exception = e }).ConfigureAwait(false);
            throw;
        }
    }
}
