/*
 * Checks one configured service and returns whether it answers, its version, a one-line summary
 * and extra status lines. The service key picks the branch: SABnzbd, Prowlarr and Seerr each read
 * their own store and client, and any other key is looked up in the Arr store under that key and
 * queried through ArrApi. A null Reachable means no configuration matches the id. False means the
 * configuration is incomplete or a call threw one of the four client exceptions. True means the
 * service answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class MediaController : ControllerBase
{
    /// <summary>
    /// Health of one configured service: whether it answers, its version, a
    /// one-line summary and further status lines. Free space comes from the
    /// root folders' freeSpace.
    /// </summary>
    private async Task<(Nullable<bool> Reachable, string Version, string Detail, List<string> Lines)> ServiceHealthAsync(
        string id,
        string service,
        CancellationToken token)
    {
        var lines = new List<string>();
        try
        {
            switch (service)
            {
                case "sabnzbd":
                {
                    var sab = SabStore.Read(_paths).All().FirstOrDefault(server => server.Id == id);
                    if (sab is null)
                    {
                        // No SABnzbd entry has this id, so reachability stays unknown (null)
                        // instead of false.
                        return (null, string.Empty, string.Empty, lines);
                    }

                    // When Ready is false the request is never sent, and the result names the
                    // missing address and key.
                    if (!sab.Ready)
                    {
                        return (false, string.Empty, "Adresse und API-Schlüssel fehlen noch.", lines);
                    }

                    var status = await SabApi.StatusAsync(sab, token).ConfigureAwait(false);
                    // A paused queue replaces the count line; otherwise Count 1 gives "1 Download
                    // in der Warteschlange" and Count 3 gives "3 Downloads in der Warteschlange".
                    lines.Add(status.Paused
                        ? "Downloads sind pausiert"
                        : status.Count + (status.Count == 1
                            ? " Download in der Warteschlange"
                            : " Downloads in der Warteschlange"));
                    return (true, status.Version, $"Verbunden mit SABnzbd {status.Version}.", lines);
                }

                case "prowlarr":
                {
                    var prowlarr = MediaStore.Read(_paths).Prowlarr.FirstOrDefault(server => server.Id == id);
                    if (prowlarr is null)
                    {
                        return (null, string.Empty, string.Empty, lines);
                    }

                    var api = ProwlarrApi.For(_paths, prowlarr);
                    // A missing client is a failure either way, and Ready picks the message: a
                    // ready server without a client is reported as having an unreadable stored
                    // key.
                    if (api is null)
                    {
                        return (false, string.Empty, prowlarr.Ready
                            ? "Der gespeicherte Schlüssel lässt sich nicht lesen. Bitte neu eintragen."
                            : "Adresse und API-Schlüssel fehlen noch.", lines);
                    }

                    var state = await api.StateAsync(token).ConfigureAwait(false);
                    // With Enabled 4, Indexers 5 and Failing 1 this concatenates to "4 von 5
                    // Indexern aktiv, 1 gestört", and the failing suffix is dropped when Failing
                    // is 0.
                    string[] content = [state.Enabled.ToString(), " von ", state.Indexers.ToString(), " Indexern aktiv", state.Failing > 0 ? ", " + state.Failing + " gestört" : string.Empty];
                    lines.Add(string.Concat(content));
                    lines.Add(state.Apps.Count > 0
                        ? $"Verbunden mit {string.Join(", ", state.Apps)}"
                        : "Mit keiner App verbunden – Radarr/Sonarr/Lidarr bekommen die Indexer dann nicht");
                    return (true, state.Version, $"Verbunden mit Prowlarr {state.Version}.", lines);
                }

                case "seerr":
                {
                    var seerr = SeerrStore.Read(_paths);
                    // Seerr has one configuration, so only the id "main" matches, and any other id
                    // yields the unknown result.
                    if (id != "main")
                    {
                        return (null, string.Empty, string.Empty, lines);
                    }

                    if (!seerr.Ready)
                    {
                        return (false, string.Empty, "Adresse und API-Schlüssel fehlen noch.", lines);
                    }

                    var (version, _) = await new SeerrApi(seerr).CheckAsync(token).ConfigureAwait(false);
                    // A null version becomes an empty Version, and the summary then has nothing
                    // after the product name.
                    return (true, version ?? string.Empty, $"Verbunden mit Seerr {version}.", lines);
                }

                default:
                {
                    var server = ArrStore.Read(_paths).Of(service).FirstOrDefault(appliance => appliance.Id == id);
                    if (server is null)
                    {
                        return (null, string.Empty, string.Empty, lines);
                    }

                    if (!server.Ready)
                    {
                        return (false, string.Empty, "Adresse und API-Schlüssel fehlen noch.", lines);
                    }

                    var api = new ArrApi(service, server);
                    // The version check runs before either lookup starts. An ArrException here
                    // skips the lookups and reaches the outer catch.
                    var version = await api.CheckAsync(token).ConfigureAwait(false);

                    // Both lookups are started before either is awaited, so they overlap. Each
                    // await has its own catch, so a failing lookup adds an error line while the
                    // other's result is still reported.
                    var rootFolderLookup = api.RootFoldersAsync(token);
                    var indexerCountLookup = api.SearchIndexerCountAsync(token);

                    try
                    {
                        var folders = await rootFolderLookup.ConfigureAwait(false);
                        foreach (var (path, freeSpace) in folders)
                        {
                            // Free space is in bytes and shown in GiB, so 536870912000 /
                            // 1073741824 gives "500 GB frei", and a null value omits the suffix.
                            lines.Add($"Stammordner {path}" + (freeSpace is long free ? $" · {Math.Round(free / 1_073_741_824d)} GB frei" : string.Empty));
                        }
                    }
                    catch (ArrException exception)
                    {
                        lines.Add("Stammordner nicht gelesen: " + exception.Message);
                    }

                    try
                    {
                        var indexers = await indexerCountLookup.ConfigureAwait(false);
                        lines.Add(indexers == 0 ? "Keine Indexer für die Suche" : indexers + " Indexer für die Suche");
                    }
                    catch (ArrException exception)
                    {
                        lines.Add("Indexer nicht gelesen: " + exception.Message);
                    }

                    // The service key is shown with its first letter capitalised, so "radarr"
                    // appears as "Radarr".
                    return (true, version, $"Verbunden mit {char.ToUpperInvariant(service[0])}{service[1..]} {version}.", lines);
                }
            }
        }
        catch (Exception exception) when (exception is SeerrException or SabException or ArrException or ProwlarrException)
        {
            // Only these four client exception types become a false result carrying the exception
            // message, and any other exception propagates to the caller.
            return (false, string.Empty, exception.Message, lines);
        }
    }
}
