/*
 * Answers two wishlist queries: a discovery search for movies or series, with artist and album
 * terms sent to a separate music search, and a size estimate for a stored wish, followed by the
 * request bodies used by issue, fetch and profile endpoints. Search trims the term, pulls out an
 * IMDb id or a year, and sends later pages to another helper. For the first page it runs one
 * provider query, then gathers provider links for up to 20 hits in parallel while a Seerr state
 * lookup by name runs alongside. Match checks the caller's rights, reads the wishlist and Seerr
 * settings, and multiplies runtime by a quality-dependent rate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Providers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    // ---- Wunschliste ----
    public partial class WishlistController : ControllerBase
    {
        // Entdecken-Vorschläge: Film-/Serien-Hits durchsuchen (mehrere Titel), bekannte markieren.
        [HttpGet("Search")]
        public async Task<ActionResult<object>> Search(string term, string type, int page, CancellationToken token)
        {
            // Metadaten-Anbieter werden bei jeder Suche einzeln abgefragt; Begrenzungen halten die Last klein.
            term = (term ?? string.Empty).Trim();
            // Terms shorter than 2 or longer than 200 characters after trimming return an empty
            // array rather than an error, so the client simply shows no hits.
            if (term.Length < 2 || term.Length > 200)
            {
                return Array.Empty<object>();
            }

            // Musiksuche (Künstler/Album) läuft getrennt und kennt nur eine Seite.
            var artistMode = string.Equals(type, "Artist", StringComparison.OrdinalIgnoreCase);
            // "Album" takes the same music path with artistMode false; any other type falls
            // through to the movie/series search.
            if (artistMode || string.Equals(type, "Album", StringComparison.OrdinalIgnoreCase))
            {
                // Music search has only one page, so any later page comes back empty and paging
                // stops there.
                if (page > 1)
                {
                    return Array.Empty<object>();
                }

                return await SearchMusicAsync(term, artistMode, token).ConfigureAwait(false);
            }

            var series = string.Equals(type, "Series", StringComparison.OrdinalIgnoreCase);
            var providerIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var name = term;
            int? year = null;
            var imdb = ImdbRe().Match(term);
            // The lowercased IMDb match becomes the only provider id and the name is cleared, so
            // providers look the title up by id alone.
            if (imdb.Success)
            {
                providerIds["Imdb"] = imdb.Value.ToLowerInvariant();
                name = string.Empty;
            }
            else
            {
                // Im Titel enthaltene Jahreszahl als Filter verwenden ("Blade Runner 2049").
                var ym = YearRe().Match(term);
                // The text before the match start becomes the name and group 1 becomes the year
                // filter; anything after the match is dropped.
                if (ym.Success)
                {
                    year = int.Parse(ym.Groups[1].Value, CultureInfo.InvariantCulture);
                    name = term.Substring(0, ym.Index).Trim();
                }
            }

            if (page > 1)
            {
                // Pages beyond the first skip the single provider query below and are capped at
                // page 50.
                return await MoreHitsAsync(name, year, series, Math.Min(page, 50), token).ConfigureAwait(false);
            }

            IEnumerable<RemoteSearchResult> results;
            try
            {
                if (series)
                {
                    // IncludeDisabledProviders lets providers that are switched off for libraries
                    // still answer discovery searches.
                    results = await _providers.GetRemoteSearchResults<Series, SeriesInfo>(new RemoteSearchQuery<SeriesInfo>
                    {
                        SearchInfo = new SeriesInfo { Name = name, Year = year, ProviderIds = providerIds },
                        IncludeDisabledProviders = true
                    }, token).ConfigureAwait(false);
                }
                else
                {
                    results = await _providers.GetRemoteSearchResults<Movie, MovieInfo>(new RemoteSearchQuery<MovieInfo>
                    {
                        SearchInfo = new MovieInfo { Name = name, Year = year, ProviderIds = providerIds },
                        IncludeDisabledProviders = true
                    }, token).ConfigureAwait(false);
                }
            }
            catch (HttpRequestException)
            {
                // Only HttpRequestException becomes a 502; any other failure propagates.
                return StatusCode(502, "Metadaten-Anbieter nicht erreichbar");
            }

            // Only the first 20 hits are enriched, which bounds the parallel link lookups.
            var list = results.Take(20).ToList();
            // The state lookup starts without await so it runs alongside the link lookups and is
            // awaited only after they finish.
            var lookup = SeerrWorker.LookupAsync(_paths, name, token);
            var complete = await Task.WhenAll(list.Select(async item =>
            {
                var ids = await ProviderLinksAsync(item, series, token).ConfigureAwait(false);
                // When the links carry no TMDB id, the one in the hit's own provider ids is used
                // instead.
                return new Ids(ids.Companion, ids.TmdbId ?? SeerrWorker.FromProviderIds(item.ProviderIds), ids.TitleIds);
            })).ConfigureAwait(false);
            var states = await lookup.ConfigureAwait(false);
            // complete[k] matches list[k] because Task.WhenAll keeps the input order.
            return list.Select((item, k) =>
            {
                var ids = complete[k];
                string state = null;
                // state stays null when the hit has no TMDB id or the lookup returned no table,
                // and such a hit counts as unknown.
                if (ids.Tmdb != null && states != null)
                {
                    states.TryGetValue(ids.Tmdb, out state);
                }

                return (object)new
                {
                    name = item.Name ?? string.Empty,
                    year = item.ProductionYear,
                    image = item.ImageUrl ?? string.Empty,
                    type = series ? "Series" : item.ProviderIds?.ContainsKey("MusicArtist") == true ? "Artist" : "Movie",
                    pid = state != null ? null : PreviewService.Pid(item),
                    tmdb = ids.Tmdb,
                    state,
                    qid = ids.TitleIds?.Wikidata,
                    imdb = ids.TitleIds?.Imdb,
                    deezer = ids.Companion
                };
            }).ToList();
        }

        // Größenschätzung für einen Wunsch: Filme gesamt, Serien je Staffel
        [HttpGet("Match")]
        public async Task<ActionResult<object>> Match(string id, CancellationToken token)
        {
            var caller = Me();
            if (caller is null)
            {
                return Unauthorized();
            }
            var data = WishlistStore.Read(_paths);
            // Only the wish's author or an admin may see the estimate; the first element returned
            // by Rights is not needed here.
            var (_, author, admin) = Rights(data, caller);
            if (!author && !admin)
            {
                return Forbid();
            }
            var item = data.Items.FirstOrDefault(x => x.Id == id);
            if (item is null)
            {
                return NotFound();
            }
            var settings = SeerrStore.Read(_paths);
            var match = new { known = false };
            // Every early exit returns the same { known = false } object, so the client handles
            // all failure cases alike.
            if (!settings.Ready || !SeerrWorker.IsVideo(item) || item.Tmdb is null)
            {
                return match;
            }
            try
            {
                var api = new SeerrApi(settings);
                // Staffelzahl und -laufzeiten
                var info = await api.DetailsAsync(item.Type, item.Tmdb, token).ConfigureAwait(false);
                if (info is null)
                {
                    return match;
                }
                // Schätzung: Laufzeit × Datenrate der Qualität
                var rate = GbPerHour(item.Quality);
                // The label names the wish's quality, or says 1080p when none is set.
                var basis = "Geschätzt aus Laufzeit und Qualität " + (string.IsNullOrEmpty(item.Quality) ? "1080p (keine angegeben)" : item.Quality);
                if (item.Type == "Movie")
                {
                    var movieMinutes = info.Runtime;
                    if (movieMinutes is null or <= 0)
                    {
                        return match;
                    }
                    // Example: with a rate of 4 and a runtime of 90 minutes, 4 × 90 / 60 = 6 is
                    // passed to SizeText.
                    return new { known = true, total = SizeText(rate * movieMinutes.Value / 60.0), parts = Array.Empty<object>(), basis };
                }
                // Staffel-Aufstellung aus der TMDB-Liste von Seerr (alle Staffeln mit Folgenzahl)
                var title = await api.TitleAsync("Series", item.Tmdb, false, null, token).ConfigureAwait(false);
                if (title is null)
                {
                    return match;
                }
                // Seasons numbered 0 or less are left out of both the total and the per-season
                // list.
                var seasons = title.Seasons.Where(s => s.Number > 0).ToList();
                if (seasons.Count == 0)
                {
                    return match;
                }
                // A missing or non-positive runtime counts as 45 minutes. For example, a rate of 2
                // and a runtime of 30 give 1 per episode, so a 10-episode season gives 10.
                var perEpisode = rate * (info.Runtime is > 0 ? info.Runtime.Value : 45) / 60.0; // Fallback: 45 min
                if (info.Runtime is null or <= 0)
                {
                    basis += ", Folgenlänge angenommen";
                }
                // The total multiplies the episode count across all kept seasons by perEpisode,
                // and parts gives the same figure for each season.
                return new { known = true, total = SizeText(seasons.Sum(s => s.Episodes) * perEpisode), parts = seasons.Select(s => (object)new { s.Number, text = s.Episodes + " Folgen, " + SizeText(s.Episodes * perEpisode) }).ToArray(), basis };
            }
            catch (SeerrException)
            {
                // Seerr failures give an unknown estimate instead of an error; other exceptions
                // propagate.
                return match;
            }
        }
    }

    // ---- Anfragen: Review und Korrektur ----
    public class FetchBody
    {
        public string Tmdb { get; set; }
    }

    // ---- Seerr-Funktionen ----
    public class IssueBody // Variante mit eigenem Text
    {
        public string ItemId { get; set; }
        public string Kind { get; set; }
        public string Message { get; set; }
    }

    public class IssueTextBody
    {
        public string Text { get; set; }
    }

    public class IssueStatusBody
    {
        public string Status { get; set; }
    }

    public class IssueRedownloadBody
    {
        public string Guid { get; set; }
        /// <summary>
        /// IndexerId and Season are nullable, so a request may omit them, while KeepOld and
        /// WholeSeason stay false when absent.
        /// </summary>
        public int? IndexerId { get; set; }
        public string Title { get; set; }
        public bool KeepOld { get; set; }
        public int? Season { get; set; }
        public bool WholeSeason { get; set; }
    }

    public class AutoDownloadBody
    {
        public bool On { get; set; }
    }

    public class ProgressProfileBody
    {
        public string Key { get; set; }
        /// <summary>
        /// ProfileId is a plain int, so a body without it binds as 0.
        /// </summary>
        public int ProfileId { get; set; }
    }
}
