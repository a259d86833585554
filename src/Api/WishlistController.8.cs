/*
 * Serves the wishlist's read and fetch endpoints: listing wishes with their status for a user who
 * has read rights, sending a movie to the first enabled Radarr server, and listing or replacing
 * releases for a reported issue. Each endpoint resolves the caller first (Me or Replacer) and
 * stops with Unauthorized or Forbid before reading any store. Failures from Radarr or release
 * lookups that are caught come back as an ok=false object with a message instead of an HTTP error.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    public partial class WishlistController : ControllerBase
    {
        [HttpGet]
        public async Task<ActionResult<object>> Get()
        {
            var me = Me();
            if (me == null) return Unauthorized();
            // Runs before WishlistStore.Read, so the data read next already reflects the purge.
            PurgeRejected(false);
            var data = WishlistStore.Read(_paths);
            // The third right is unused here; read gates the whole response, while edit is only
            // passed on as canEdit.
            var (read, edit, _) = Rights(data, me);
            if (!read) return Forbid();

            // Items lacking a poster or date are only queued, and the response is built from the
            // current values, so Added can be null in this reply.
            BackfillLater(data, item => PosterAt(item) == null || DateAt(item) == null);
            SeerrWorker.KickSync(_paths, UserList(), w => w.Source == WishSources.Seerr);

            // User ids are keyed in "N" format (32 hex digits, no dashes), so stored ids go
            // through NiceId before lookup; any id with no matching user is shown as "Gelöscht".
            var names = _users.GetUsers().ToDictionary(u => u.Id.ToString("N"), u => u.Username);
            string Name(string id) => names.TryGetValue(NiceId(id), out var n) ? n : "Gelöscht";

            Response.Headers.CacheControl = "no-cache";
            return new
            {
                canEdit = edit,
                options = OptionsView(WishlistStore.OptionsOf(data)),
                items   = data.Items.OrderByDescending(DateAt).Select(item => (object)new
                {
                    item.Id, item.Tmdb, item.Type, item.Title, item.Imdb, item.Note, item.ShowStatus, item.ShowStats, item.Source, item.Requesters, item.Mine,
                    User = Name(item.User), Titled = item.Title != null,
                    Added = DateAt(item) is { } dt ? dt.ToString("o") : null,
                    Status = StatusOf(item),
                    item.Season, item.Episodes, item.Parts,
                    Have = HaveText(item),
                })
                .ToList(),
            };
        }

        [HttpPost("Fetch")]
        public async Task<ActionResult<object>> Fetch([FromBody] FetchBody body, CancellationToken token)
        {
            var me = Me();
            // Admin only; unlike Get, an anonymous caller also gets Forbid rather than
            // Unauthorized.
            if (me == null || !me.Admin) return Forbid();

            // A null result means the body held no usable TMDb number.
            var tmdb = Digits(body.Tmdb);
            if (tmdb == null) return new { ok = false, message = "Ohne TMDb-Nummer geht das nicht." };

            var radarr = ArrStore.Read(_paths).Radarr.FirstOrDefault(s => s.Enabled);
            if (radarr == null) return new { ok = false, message = "Radarr ist nicht eingerichtet." };

            var have = FindInLibrary("Movie", null, tmdb);
            // A library copy blocks the fetch only when its path is not under the mirror root, so
            // a title mirrored from another instance can still be fetched locally.
            if (have != null && !MultiMapping.IsMirrored(LibraryItem(have)?.Path, MultiCatalogStore.MirrorRoot(_paths)))
                return new { ok = false, message = "Der Film liegt schon auf dieser Instanz." };

            try
            {
                var api = new ArrApi("radarr", radarr);
                var found = await api.FindAsync(tmdb, token: token).ConfigureAwait(false);
                // Radarr already holds the file, so no search is started and the call still counts
                // as success.
                if (found != null && found.HasFile)
                    return new { ok = true, message = $"{found.Title} liegt in Radarr schon vor – Jellyfin zeigt ihn nach dem nächsten Scan." };
                // A title known to Radarr without a file is reused; otherwise it is added and
                // Item1 of the returned pair is the new title, and either way a search follows.
                var title = found ?? (await api.AddTitleAsync(tmdb, token: token).ConfigureAwait(false)).Item1;

                await api.SearchAsync(title.Id, false, token).ConfigureAwait(false);
                return new { ok = true, message = title.Title + (found != null ? ": Radarr sucht ihn jetzt." : " ist jetzt in Radarr, die Suche läuft.") };
            }
            catch (ArrException e) { return new { ok = false, message = e.Message }; }
            catch (HttpRequestException) { return new { ok = false, message = "Radarr ist gerade nicht erreichbar." }; }
        }

        [HttpPost("Issues/{id}/Redownload")]
        public async Task<ActionResult<object>> RedownloadIssue(string id, [FromBody] IssueRedownloadBody body, CancellationToken token)
        {
            var me = Replacer();
            if (me == null) return Forbid();

            var issue = WishIssueStore.Read(_paths).Find(i => i.Id == id);
            // Shared issues come from another instance and cannot be acted on here.
            if (issue == null || issue.Shared)
                return new { ok = false, message = "Diese Meldung gibt es nicht oder der Titel kommt von einer anderen Instanz." };

            try
            {
                var item = LibraryItem(issue.ItemId);
                // A missing library item skips the target lookup, and a null target is reported
                // through MediaReleases.Unknown.
                var target = item == null ? null : await MediaReleases.FindTargetAsync(_paths, item, null, body.WholeSeason, token).ConfigureAwait(false);
                if (target == null) return new { ok = false, message = MediaReleases.Unknown(item) };

                string note = await MediaReleases.ReplaceAsync(target, body.Guid, body.IndexerId, body.Title, body.KeepOld, token).ConfigureAwait(false);
                // The issue is looked up again inside the update because the list may have changed
                // since the first read; 0 is returned when it is gone, 1 after the note is stored.
                WishIssueStore.Update(_paths, list =>
                {
                    var hit = list.Find(i => i.Id == id);
                    if (hit == null) return 0;
                    hit.Note = note;
                    return 1;
                });
                MediaDownloads.Invalidate();

                // Only admin replacements are written to the activity log.
                if (me.Admin)
                    MediaActivityLog.Add(_paths, me.Name, "release", issue.Title, true, note + " (Meldung)");
                return new { ok = true, message = note + "." };
            }
            catch (ArrException e) { return new { ok = false, message = e.Message }; }
        }

        [HttpGet("Issues/{id}/Releases")]
        public async Task<ActionResult<object>> IssueReleases(string id, bool season, CancellationToken token)
        {
            // Same gate as RedownloadIssue, but a missing issue and a shared one get separate
            // messages.
            if (Replacer() == null) return Forbid();

            var issue = WishIssueStore.Read(_paths).Find(i => i.Id == id);
            if (issue == null) return new { ok = false, message = "Diese Meldung gibt es nicht mehr." };
            if (issue.Shared) return new { ok = false, message = "Dieser Titel kommt von einer anderen Instanz. Neu laden kann ihn nur deren Admin." };

            var item = LibraryItem(issue.ItemId);
            if (item == null) return new { ok = false, message = MediaReleases.Unknown(null) };
            return await ReleasesOf(item, null, season, token).ConfigureAwait(false);
        }
    }
}
