using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Updates;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Updates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Plugin aus einem Repository dieses Jellyfins installieren, Repositories hinzufügen.
/// </summary>
///
/// <remarks>
/// Die Installation läuft im Hintergrund, Repositories werden in die
/// Jellyfin-Konfiguration geschrieben.
/// </remarks>
[ApiController]
[Authorize(Policy = "RequiresElevation")]
[Route("BetterJellyfin/PluginUpdates")]
public class PluginRepoController : ControllerBase
{
    private readonly IPluginManager _plugins;
    private readonly IInstallationManager _installs;
    private readonly IServerConfigurationManager _config;
    private readonly ILogger<PluginRepoController> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="PluginRepoController"/> class.
    /// </summary>
    public PluginRepoController(
        IPluginManager plugins,
        IInstallationManager installs,
        IServerConfigurationManager config,
        ILogger<PluginRepoController> logger)
    {
        _plugins = plugins;
        _installs = installs;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Die eingerichteten Plugin-Repositories.
    /// </summary>
    [HttpGet("Repositories")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult Repositories()
    {
        var repos = _config.Configuration.PluginRepositories
            .Select(r => new { Name = r.Name, Url = r.Url, Enabled = r.Enabled });
        return Ok(new { Repositories = repos });
    }

    /// <summary>
    /// Die Plugins eines Repositories, mit dem, was sich auf diesem Server damit anfangen lässt.
    /// </summary>
    ///
    /// <param name="url">Die Adresse des Repositories; ist die nächstliegende bekannte Adresse gemeint wird sie gesucht.</param>
    /// <param name="token">Das Abbruchsignal.</param>
    [HttpGet("Browse")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult> Browse([FromQuery] string url, CancellationToken token = default)
    {
        var candidates = PluginRepoBrowser.Candidates(url);
        if (candidates.Count == 0)
        {
            return BadRequest(new { Error = "Das ist keine gültige Adresse. Erlaubt sind http- und https-Adressen." });
        }

        // Candidates are probed in order with the compatibility filter off, so the first address
        // that yields any package wins, even if none of its versions suit this server. The
        // returned full list is what the response shows.
        var (manifest, all) = await Read(candidates, token).ConfigureAwait(false);
        if (manifest == null)
        {
            return Ok(new
            {
                Found = false,
                Tried = candidates,
                Summary = "Unter dieser Adresse wurde kein Plugin-Repository gefunden. Gesucht ist die Adresse der manifest.json."
            });
        }

        // Noch einmal gelesen, diesmal nur mit den Versionen, die zu dieser Jellyfin-Version passen.
        var packages = await _installs.GetPackages("Durchsuchen", manifest, true, token).ConfigureAwait(false);

        // Keys combine the plugin id in "N" form with the version string, because the same version
        // text can appear under different plugins. The full list is marked against this set to
        // flag which versions this server accepts.
        var compatible = new HashSet<string>(
            packages.SelectMany(p => p.Versions.Select(v => p.Id.ToString("N") + "|" + v.Version)),
            StringComparer.Ordinal);

        // More than one loaded instance can share an id, so only the highest version counts as
        // installed. ToDictionary would throw on a duplicate id without the grouping.
        var installed = _plugins.Plugins
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.Max(p => p.Version));

        // The matched repository supplies the configured name. When none matches, Configured is
        // false and Name is empty, and the client can fall back to SuggestedName.
        var repo = _config.Configuration.PluginRepositories
            .FirstOrDefault(r => PluginRepoBrowser.SameUrl(r.Url, manifest));

        return Ok(new
        {
            Found = true,
            Url = manifest,
            Configured = repo != null,
            Name = repo?.Name ?? string.Empty,
            SuggestedName = PluginRepoBrowser.SuggestName(manifest),
            Packages = all.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).Select(p => new
            {
                Id = p.Id.ToString("N"),
                Name = p.Name,
                Description = p.Description,
                Overview = p.Overview,
                Owner = p.Owner,
                Category = p.Category,
                Image = PluginRepoBrowser.Parse(p.ImageUrl) == null ? string.Empty : p.ImageUrl,
                Installed = installed.TryGetValue(p.Id, out var version) ? version.ToString() : string.Empty,
                Versions = p.Versions
                    .OrderByDescending(v => v.VersionNumber)
                    .Take(PluginRepoBrowser.MaxVersions)
                    .Select(v => new
                    {
                        Version = v.Version,
                        Changelog = v.Changelog,
                        TargetAbi = v.TargetAbi,
                        Timestamp = v.Timestamp,
                        Compatible = compatible.Contains(p.Id.ToString("N") + "|" + v.Version),
                        Newer =!installed.TryGetValue(p.Id, out var cur) || v.VersionNumber > cur
                    })
            })
        });
    }

    /// <summary>
    /// Eine Version aus dem Repository herunterladen und installieren.
    /// </summary>
    ///
    /// <param name="input">Das Plugin und die Version.</param>
    /// <param name="token">Das Abbruchsignal.</param>
    [HttpPost("Install")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult> Install([FromBody] InstallInput input, CancellationToken token = default)
    {
        var p = PluginRepoBrowser.Parse(input.Url);
        if (p == null)
        {
            return BadRequest(new { Error = "Die Adresse des Repositories ist ungültig." });
        }

        // Reading again with the filter on means a version that exists in the repository but does
        // not suit this server is not found and is rejected below.
        var packages = await _installs.GetPackages("Durchsuchen", p.AbsoluteUri, true, token).ConfigureAwait(false);
        var package = packages.FirstOrDefault(x => x.Id == input!.Id);
        var version = package?.Versions.FirstOrDefault(v => v.Version == input!.Version);
        if (package == null || version == null || string.IsNullOrEmpty(version.SourceUrl))
        {
            return BadRequest(new { Error = "Diese Version gibt es im Repository nicht, oder sie passt nicht zu dieser Jellyfin-Version." });
        }

        // Läuft für dieses Plugin schon eine Installation, wird keine zweite angestossen.
        if (PluginUpdateLog.Current(DateTime.UtcNow).Any(r => r.Id == package.Id))
        {
            return BadRequest(new { Error = package.Name + " wird gerade schon installiert." });
        }

        var info = new InstallationInfo
        {
            Id = package.Id,
            Name = package.Name,
            Version = version.VersionNumber,
            Changelog = version.Changelog,
            SourceUrl = version.SourceUrl!,
            Checksum = version.Checksum,
            PackageInfo = package
        };

        // The entry is recorded before the background task starts, so a second request arriving at
        // once already sees it and is refused.
        PluginUpdateLog.Started(info, DateTime.UtcNow);

        // Im Hintergrund angestossen: ein Download kann lange dauern, und der Browser wartet an dieser
        // Stelle. Die Anfrage ist angenommen, die Installation ist sichtbar.
        _ = Task.Run(async () =>
        {
            try
            {
                await _installs.InstallPackage(info, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // On failure the entry is cleared here so the plugin can be installed again. On
                // success nothing in this method clears it.
                PluginUpdateLog.Finished(info.Id);
                _logger.LogWarning(ex, "Better-Jellyfin: Installation von {Plugin} {Version} fehlgeschlagen", info.Name, info.Version);
            }
        });

        // Accepted only means the installation was queued. A failure shows up later in the log,
        // not in this response.
        return Accepted(new { Queued = 1, Name = package.Name, Version = version.Version });
    }

    /// <summary>
    /// Ein Plugin-Repository hinzufügen.
    /// </summary>
    ///
    /// <param name="input">Die Adresse des Repositories.</param>
    /// <param name="token">Das Abbruchsignal.</param>
    [HttpPost("AddRepository")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult> AddRepository([FromBody] RepositoryInput input, CancellationToken token = default)
    {
        var p = PluginRepoBrowser.Parse(input.Url);
        if (p == null)
        {
            return BadRequest(new { Error = "Die Adresse des Repositories ist ungültig." });
        }

        var url = p.AbsoluteUri;
        var repos = _config.Configuration.PluginRepositories;
        // Addresses are compared with SameUrl rather than plain string equality, so a differently
        // written form of a known repository is not added twice. An existing address returns Added
        // = false and is not an error.
        if (repos.Any(r => PluginRepoBrowser.SameUrl(r.Url, url)))
        {
            return Ok(new { Added = false });
        }

        // The probe runs without the compatibility filter, so a repository is accepted as long as
        // it lists any package at all, even with no version for this server.
        var probe = await _installs.GetPackages("Durchsuchen", url, false, token).ConfigureAwait(false);
        if (probe.Length == 0)
        {
            return BadRequest(new { Error = "Unter dieser Adresse liegt kein lesbares Plugin-Repository." });
        }

        var name = input!.Name.Trim();
        // A blank name, or one longer than 80 characters after trimming, is replaced by a name
        // derived from the address.
        name = name.Length == 0 || name.Length > 80 ? PluginRepoBrowser.SuggestName(url) : name;

        // A new array is assigned instead of changing the old one in place, and SaveConfiguration
        // writes it out. Existing entries keep their order and the new one is appended enabled.
        _config.Configuration.PluginRepositories = repos
            .Concat(new[] { new RepositoryInfo { Name = name, Url = url, Enabled = true } })
            .ToArray();
        _config.SaveConfiguration();

        return Ok(new { Added = true, Name = name });
    }

    // Die erste Adresse, unter der sich Pakete lesen lassen, mit diesen Paketen.
    private async Task<(string? Url, PackageInfo[] Packages)> Read(List<string> candidates, CancellationToken token)
    {
        // The order of the candidates decides which address wins. An address that reads but lists
        // no packages counts as a miss.
        foreach (var candidate in candidates)
        {
            var packages = await _installs.GetPackages("Durchsuchen", candidate, false, token).ConfigureAwait(false);
            if (packages.Length > 0)
            {
                return (candidate, packages);
            }
        }

        // A null address tells Browse that nothing was found. The empty array is never shown in
        // that case.
        return (null, Array.Empty<PackageInfo>());
    }

    /// <summary>
    /// Eingabe für die Installation.
    /// </summary>
    public sealed class InstallInput
    {
        /// <summary>
        /// Die Adresse des Repositories.
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// Die Id des Plugins.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Die Versionsnummer, wie im Repository.
        /// </summary>
        public string Version { get; set; } = string.Empty;
    }

    /// <summary>
    /// Eingabe für ein Repository.
    /// </summary>
    public sealed class RepositoryInput
    {
        /// <summary>
        /// Die Adresse des Repositories.
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// Der Name in der Liste; leer oder zu lang nimmt einen aus der Adresse vorgeschlagenen Namen.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }
}
