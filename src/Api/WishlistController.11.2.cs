/*
 * Estimates the download size of a wishlist entry. The endpoint checks the caller's rights, finds
 * the entry by its Jellyfin id, and fetches details through the Seerr API. It then scales a
 * per-hour size, chosen from the entry's quality, by the runtime. For series, that per-hour figure
 * is multiplied across every episode of the numbered seasons. Whenever no estimate can be formed,
 * the result is Available = false.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Library;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class WishlistController : ControllerBase
{
    /// <summary>
    /// Geschätzte Größe eines Wunsches aus Laufzeit und Qualität.
    /// </summary>
    [HttpGet("Size")]
    public async Task<ActionResult<object>> Size(
        [FromQuery] string id,
        CancellationToken token)
    {
        var caller = Me();
        if (caller == null) return Unauthorized();
        
        var store = WishlistStore.Read(_paths);
        // Only the last two flags of Rights matter here: either one grants access.
        var (_, self, admin) = Rights(store, caller);
        if (!self && !admin) return Forbid();
        
        var item = store.Items.FirstOrDefault(it => it.Jellyfin == id);
        if (item == null) return NotFound();

        var cfg = SeerrStore.Read(_paths);
        // Shared "no estimate" reply for unconfigured Seerr, non-video entries, missing TMDB ids,
        // empty lookups and Seerr errors.
        var none = new { Available = false };
        if (!cfg.Ready || !SeerrWorker.IsVideo(item) || item.Tmdb == null)
            return none;
        try
        {
            var api = new SeerrApi(cfg);
            var d = await api.DetailsAsync(item.Type, item.Tmdb, token).ConfigureAwait(false);
            if (d == null) return none;
            var gbPerHour = GbPerHour(item.Quality);
            var basis = "Geschätzt aus Laufzeit und Qualität "
                + (!string.IsNullOrEmpty(item.Quality) ? item.Quality : "1080p (keine angegeben)");
            if (item.Type == "Movie")
            {
                // Movies without a positive runtime yield no estimate; series instead fall back to
                // 45 minutes.
                if (!d.Runtime.HasValue || d.Runtime.Value <= 0) return none;
                // Runtime is in minutes: 120 minutes gives gbPerHour * 2.
                return new { Available = true, Size = SizeText(gbPerHour * d.Runtime.Value / 60.0), Seasons = Array.Empty<object>(), Basis = basis };
            }
            // Series need a second lookup for season and episode counts; d supplies only the
            // episode runtime.
            var como = await api.TitleAsync("Series", item.Tmdb, token: token).ConfigureAwait(false);
            if (como == null) return none;
            // Seasons numbered 0 or below are excluded from the total.
            var seasons = como.Seasons.Where(s => s.Season > 0).ToList();
            if (seasons.Count == 0) return none;
            // Example: with no runtime and two seasons of 10 episodes, perEpisode = gbPerHour *
            // 0.75, so the total is gbPerHour * 15.
            var perEpisode = gbPerHour * (d.Runtime.HasValue && d.Runtime.Value > 0 ? d.Runtime.Value : 45) / 60.0;
            if (!d.Runtime.HasValue || d.Runtime.Value <= 0)
                basis += ", Folgenlänge angenommen";
            return new
            {
                Available = true,
                Size = SizeText(seasons.Sum(s => s.Episodes) * perEpisode),
                Seasons = seasons.Select(s => (object)new { s.Season, s.Episodes }).ToArray(),
                Basis = basis,
            };
        }
        catch (SeerrException)
        {
            // Only SeerrException is turned into the empty reply; other exceptions propagate.
            return none;
        }
    }
}
