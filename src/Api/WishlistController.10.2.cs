/*
 * Serves two wishlist endpoints: a list of quality profiles for switching an entry, and a remote
 * title search. Profiles checks the caller and the switch permission against the stored wishlist,
 * resolves the key to a target app client, and returns its profiles or an error object. Search
 * trims and validates the term and hands artist and album searches to the music search. For movies
 * and series it pulls out an IMDb id or a year, sends later pages to MoreHitsAsync, and queries
 * the metadata providers for page one. It then resolves ids for up to 20 hits alongside a Seerr
 * status lookup and flags each hit as in the app or pending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Providers;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class WishlistController : ControllerBase
{
    /// <summary>Qualitätsprofile der Ziel-App für den Profilwechsel eines Eintrags (nur für Berechtigte).</summary>
    [HttpGet("Profiles")]
    public async Task<ActionResult<object>> ProfilesAsync([FromQuery] string key, CancellationToken token = default)
    {
        var caller = Me();
        if (caller == null)
        {
            return Unauthorized();
        }

        // A missing caller gets 401, while a known caller without switch rights on the current
        // wishlist gets 403.
        if (!CanSwitchProfile(WishlistStore.Read(_paths), caller))
        {
            return StatusCode(403);
        }

        // Keeps clients and proxies from caching a per-user profile list.
        Response.Headers.CacheControl = "no-store";
        var target = SwitchTarget(key);
        if (target == null)
        {
            // Failures use the same shape as success, with an empty profile list, so the client
            // can always read success, error and profiles.
            return new { success = false, error = SwitchGone, profiles = Enumerable.Empty<object>() };
        }

        // Only the app client is needed here, so the second tuple element is discarded.
        var (arr, _) = target.Value;
        try
        {
            var profiles = await arr.ProfilesAsync(token).ConfigureAwait(false);
            // Profiles are sorted by display name, case-insensitively in the current culture, and
            // the dictionary key is sent as the id.
            return new
            {
                success = true,
                error = (string?)null,
                profiles = profiles
                    .OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase)
                    .Select(p => (object)new { id = p.Key, name = p.Value }),
            };
        }
        catch (ArrException ex)
        {
            // The app error message goes to the client in the response body instead of an HTTP
            // error status.
            return new { success = false, error = ex.Message, profiles = Enumerable.Empty<object>() };
        }
    }

    /// <summary>Suche: MediaBrowser-Suche für die Anzeige (Bild, Beschreibung, Jahr), danach Id-Auflösung je Treffer und Seerr-Status.</summary>
    [HttpGet("Search")]
    public async Task<ActionResult<object>> SearchAsync([FromQuery] string? term, [FromQuery] string type = "Movie", [FromQuery] int page = 1, CancellationToken token = default)
    {
        term = (term ?? string.Empty).Trim();
        // Length is checked after trimming, so a one-character term or one over 200 characters
        // returns an empty list.
        if (term.Length < 2 || term.Length > 200)
        {
            return Array.Empty<object>();
        }

        if (string.Equals(type, "Artist", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "Album", StringComparison.OrdinalIgnoreCase))
        {
            // Music search has only a single page, so any later page is empty.
            if (page > 1)
            {
                return Array.Empty<object>();
            }

            return await SearchMusicAsync(term, string.Equals(type, "Artist", StringComparison.OrdinalIgnoreCase), token).ConfigureAwait(false);
        }

        var series = string.Equals(type, "Series", StringComparison.OrdinalIgnoreCase);

        // IMDb-Token in der Suche ("tt0111161" im Suchbegriff) führt direkt dorthin.
        var providerIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var cleanTerm = term;
        int? startYear = null;
        var imdbMatch = ImdbRe().Match(term);
        if (imdbMatch.Success)
        {
            // The id is lowercased and the name is cleared, so the provider search relies on the
            // id alone.
            providerIds["Imdb"] = imdbMatch.Value.ToLowerInvariant();
            cleanTerm = string.Empty;
        }
        else
        {
            var ym = YearRe().Match(term);
            if (ym.Success)
            {
                // The year comes from the first capture group, and only the text before the match
                // is kept as the name.
                startYear = int.Parse(ym.Groups[1].Value, CultureInfo.InvariantCulture);
                cleanTerm = term[..ym.Index].Trim();
            }
        }

        if (page > 1)
        {
            // The page number is capped at 50.
            return await MoreHitsAsync(cleanTerm, startYear, series, Math.Min(page, 50), token).ConfigureAwait(false);
        }

        IEnumerable<RemoteSearchResult> results;
        try
        {
            results = series
                ? await _providers.GetRemoteSearchResults<MediaBrowser.Controller.Entities.TV.Series, SeriesInfo>(
                    new RemoteSearchQuery<SeriesInfo> { SearchInfo = new SeriesInfo { Name = cleanTerm, Year = startYear, ProviderIds = providerIds }, IncludeDisabledProviders = true }, token)
                    .ConfigureAwait(false)
                : await _providers.GetRemoteSearchResults<MediaBrowser.Controller.Entities.Movies.Movie, MovieInfo>(
                    new RemoteSearchQuery<MovieInfo> { SearchInfo = new MovieInfo { Name = cleanTerm, Year = startYear, ProviderIds = providerIds }, IncludeDisabledProviders = true }, token)
                    .ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            return StatusCode(502, "Metadaten-Anbieter nicht erreichbar");
        }

        // Only the first 20 provider results are shown and resolved.
        var hits = results.Take(20).ToList();

        // Max. 20 Treffer → je einmal auflösen; der Seerr-Status zum Suchbegriff läuft parallel dazu.
        var statesTask = SeerrWorker.LookupAsync(_paths, cleanTerm, token);
        // Task.WhenAll keeps the input order, so complete[i] belongs to hits[i].
        var complete = await Task.WhenAll(hits.Select(h => ResolveIdsAsync(h, token))).ConfigureAwait(false);
        var states = await statesTask.ConfigureAwait(false);

        return hits.Select((h, i) =>
        {
            var ids = complete[i];
            // Without a resolved IMDb id, no Seerr state can be matched.
            var state = ids.imdb == null ? null : states.GetValueOrDefault(ids.imdb);
            var inApp = InAppState(state);
            // A hit is pending when a pending wishlist entry from the same source matches its
            // resolved ids.
            var pending = WishlistStore.Read(_paths).Any(x =>
                x.State == WishState.Pending && string.Equals(x.Source, Ident.Source, StringComparison.OrdinalIgnoreCase) && IdsMatch(ids, x.Ids));
            return (object)new
            {
                // Title and year prefer the resolved values and fall back to the provider hit.
                type = series ? "Series" : "Movie",
                fingerprint = Ident.Of(ids),
                title = ids.name ?? h.Name,
                year = ids.year ?? h.ProductionYear,
                overview = h.Overview,
                posterUrl = h.ImageUrl,
                inApp,
                pending,
                state,
            };
        }).ToList();
    }
}
