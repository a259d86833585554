/*
 * Submit turns a posted wish into a stored WishItem and List returns the stored wishes. Submit
 * rebuilds the posted data field by field and looks up missing IDs. It then applies profile
 * rights, checks seasons against Seerr and the library, and decides between a new wish, an upgrade
 * or added seasons. Next it resolves a download target, adds the item inside WishlistStore.Update,
 * and only when it was added notifies admins and starts Seerr watching. List needs the caller's
 * read right and projects every item, together with library and Seerr state, into an uncached
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    public partial class WishlistController : ControllerBase
    {
        /// <summary>
        /// A new WishItem is built instead of storing the posted one, so only these fields reach
        /// the store. Type falls back to "Movie" for anything but Series, Album or Artist. Year
        /// survives only strictly between 1870 and 2200, so 1870 becomes null. Poster must be an
        /// absolute https URL, and quality, language, audio, video and music choices are filtered
        /// against the configured options.
        /// </summary>
        [HttpPost("Submit")]
        public async Task<ActionResult<object>> Submit(
            [FromBody] WishItem wish,
            CancellationToken token)
        {
            Caller caller = Me();
            if (caller is null) return Unauthorized();
            if (string.IsNullOrWhiteSpace(wish.Title)) return BadRequest("Titel fehlt");

            // Options come from the current store data, so choices are checked against the lists
            // admins have configured right now.
            WishOptions options = WishlistStore.OptionsOf(WishlistStore.Read(_paths));
            var item = new WishItem
            {
                UserId = caller.Id,
                UserName = caller.Name,
                Type = wish.Type == "Series" || wish.Type == "Album" || wish.Type == "Artist"
                    ? wish.Type : "Movie",
                Title = Clip(wish.Title, 200),
                Year = wish.Year is > 1870 and < 2200 ? wish.Year : null,
                Imdb = wish.Imdb is not null && ImdbRe().IsMatch(wish.Imdb)
                    ? wish.Imdb.ToLowerInvariant() : null,
                Tmdb = Digits(wish.Tmdb),
                Tvdb = Digits(wish.Tvdb),
                Mbid = Guid.TryParse(wish.Mbid, out Guid mbid) ? mbid.ToString("D") : null,
                Artist = Clip(wish.Artist, 200),
                Poster = wish.Poster is not null
                    && Uri.TryCreate(wish.Poster, UriKind.Absolute, out Uri? poster)
                    && poster.Scheme == Uri.UriSchemeHttps
                    ? Clip(wish.Poster, 500) : null,
                Overview = Clip(wish.Overview, 2000),
                Note = Clip(wish.Note, 500),
                Quality = WishlistStore.CleanOne(wish.Quality, options.Qualities),
                Languages = WishlistStore.CleanMany(wish.Languages, options.Languages),
                Audio = WishlistStore.CleanMany(wish.Audio, options.Audio),
                Video = WishlistStore.CleanMany(wish.Video, options.Video),
                MusicFormats = WishlistStore.CleanMany(wish.MusicFormats, options.MusicFormats),
                Seasons = wish.Type == "Series" ? WishlistStore.CleanSeasons(wish.Seasons) : []
            };

            // IDs nachtragen, die uns beim Suchen noch nicht kannten
            if (SeerrWorker.IsVideo(item))
            {
                // Video wishes get missing IMDb, TMDb and TVDb IDs completed, and the returned
                // values pass the same checks as posted ones before replacing them.
                Ids ids = await CompleteIdsAsync(
                    item.Type == "Series", new Ids(item.Imdb, item.Tmdb, item.Tvdb), token
                ).ConfigureAwait(false);
                item.Imdb = ids.Imdb is not null && ImdbRe().IsMatch(ids.Imdb)
                    ? ids.Imdb.ToLowerInvariant() : null;
                item.Tmdb = Digits(ids.Tmdb);
                item.Tvdb = Digits(ids.Tvdb);
            }

            // The store is read again here to work out the caller's profile rights before the
            // requested profile is applied.
            ApplyProfile(item, ProfileRights(WishlistStore.Read(_paths), caller), wish.ProfileId);

            SeerrSettings seerr = SeerrStore.Read(_paths);
            // Only a series with a TMDb ID is checked, and only when Seerr is ready.
            if (item.Type == "Series" && item.Tmdb is not null && seerr.Ready)
            {
                try
                {
                    SeerrTitle? title = await new SeerrApi(seerr).TitleAsync("Series", item.Tmdb, false, null, token)
                        .ConfigureAwait(false);
                    if (title is not null && title.Seasons.Count > 0)
                    {
                        // This is taken before filtering and is true when the user picked seasons.
                        // For example, with seasons 1 and 2 picked, AddSeasons set and both
                        // complete in the library, the list ends empty and the wish is refused.
                        // With no seasons picked, the wish is refused only when no season has
                        // aired.
                        bool onlyUpgrade = item.Seasons.Count > 0;
                        HashSet<int> complete = wish.AddSeasons
                            ? WishDone.CompleteSeasons(_library, item.Tmdb, title.Seasons)
                            : [];
                        item.Seasons = item.Seasons.Where(n => !complete.Contains(n)).ToList();
                        if (!title.Seasons.Any(s => s.Aired) || onlyUpgrade && item.Seasons.Count == 0)
                            return BadRequest("Diese Staffeln sind noch nicht erschienen oder schon vorhanden");
                    }
                }
                catch (SeerrException)
                {
                    // Seerr gerade nicht erreichbar: der Anfragezettel wird wie gehabt angelegt
                }
            }

            // This counts as a duplicate when the library already holds a matching item.
            bool duplicate = FindItem(_library, item) is not null;
            // AddSeasons and Upgrade exclude each other, because Upgrade is only set when
            // AddSeasons is not.
            item.AddSeasons = wish.AddSeasons && item.Type == "Series" && duplicate && item.Seasons.Count > 0;
            item.Upgrade = wish.Upgrade && duplicate && !item.AddSeasons;
            // An upgrade needs at least one preference that says what should differ.
            if (item.Upgrade && !HasPrefs(item))
                return BadRequest("Wähle aus, was an der Fassung anders sein soll");
            // When the library already satisfies the wish, it is stored directly as done.
            if (WishDone.Satisfied(_library, item))
            {
                item.Status = "done";
                item.HandledBy = "Automatisch";
            }

            item.NoDownload = wish.NoDownload;

            if (!wish.NoDownload)
            {
                // Choosing an explicit target needs the MayChooseTarget right, and the local
                // "downloads" feature decides whether local downloading is usable.
                if (!string.IsNullOrEmpty(wish.TargetInstance) && !MayChooseTarget())
                    return BadRequest("Du darfst kein Downloadziel auswählen");
                (bool valid, string? resolved) = MultiWishRules.Resolve(
                    MultiStore.Read(_paths), wish.TargetInstance, MultiWishRules.Usable(
                        MultiFeatures.Local(_paths)).Contains("downloads"));
                if (!valid) return BadRequest("Dieses Downloadziel ist nicht verfügbar");
                // Once a remote target is resolved, the wish is kept with NoDownload, and the
                // watch block below is skipped because TargetInstance is set.
                if (resolved is not null) { item.TargetInstance = resolved; item.NoDownload = true; }
            }

            // The release check runs only for brand-new open video wishes that have a TMDb ID.
            if (item.Status != "done" && !duplicate && !item.Upgrade && !item.AddSeasons
                && SeerrWorker.IsVideo(item) && item.Tmdb is not null)
            {
                await WishRelease.CheckAsync(_paths, item, token).ConfigureAwait(false);
            }

            bool added = false;
            // The lambda returns a Conflict to refuse the wish, or null once it has added the
            // item. The added flag tells the code after the update which case happened.
            ActionResult<object> result = WishlistStore.Update<ActionResult<object>>(_paths, data =>
            {
                // Matching is done by Key, not Id. An existing entry blocks the new wish unless it
                // failed, and a failed entry is replaced by the new item with a fresh Id.
                WishItem? existing = data.Items.FirstOrDefault(i => i.Key == item.Key);
                if (existing is not null && existing.Status != "failed")
                {
                    string? by = existing.HandledBy?.Trim();
                    // The handler's name is hidden when it matches the caller or "unknown",
                    // case-insensitively. It is also hidden when it is empty, and it is never
                    // reported for done entries.
                    bool admin = by?.Equals(caller.Name, StringComparison.OrdinalIgnoreCase) == true
                                 || by?.Equals("unknown", StringComparison.OrdinalIgnoreCase) == true;
                    return Conflict(new
                    {
                        code = existing.Status == "done" ? "already_available" : "already_requested",
                        progress = existing.Status != "done" ? WishProgress.Of(existing) : null,
                        handledBy = existing.Status != "done" ? (by is null || admin ? null : by) : null
                    });
                }

                if (existing is not null)
                    data.Items.Remove(existing);
                item.Id = Guid.NewGuid().ToString("N");
                data.Items.Add(item);
                added = true;
                return null;
            });

            if (added)
            {
                // The change text carries the title and, when known, the year, for example "Dune
                // (2021)".
                MailCenter.NotifyAdmins(_paths, _users, caller.Name, "adminWishCreated", new Dictionary<string, string>
                {
                    ["change"] = item.Year is { } year
                        ? $"{item.Title} ({year})"
                        : item.Title
                }, NullLogger.Instance);
            }
            // Watching starts only for newly added open wishes without a remote target. Auto-send
            // is skipped when the user asked for no download, and ForceDownload is passed through.
            if (added
                && item.Status != "done" && item.TargetInstance is null)
            {
                SeerrWorker.Watch(_paths, item);
                if (!wish.NoDownload)
                    SeerrWorker.AutoSend(_paths, item, caller.Name, wish.ForceDownload);
            }
            return result;
        }

        /// <summary>
        /// Both routes serve the same list.
        /// </summary>
        [HttpGet("List")]
        [HttpGet("Queue")]
        public async Task<ActionResult<object>> List()
        {
            Caller caller = Me();
            if (caller is null) return Unauthorized();
            PurgeRejected(false);

            WishlistData data = WishlistStore.Read(_paths);
            (bool read, bool edit, bool reorder) = Rights(data, caller);
            // Read right is required, while edit is passed on to the client and to every item.
            if (!read) return Forbid();

            BackfillLater(data, item => item.Status != "done");

            SeerrWorker.KickSync(_paths, UserList(), item => item.Status != "done");

            // Current usernames are keyed by id string, and items whose user is not found keep
            // their stored UserName.
            var names = _users.GetUsers().ToDictionary(u => u.Id.ToString(), u => u.Username);
            Response.Headers.CacheControl = "no-cache";
            return new
            {
                edit,
                options = OptionsView(WishlistStore.OptionsOf(data)),
                items = data.Items.OrderByDescending(i => i.Created).Select(i => (object)new
                {
                    // HasMedia is true for a linked ItemId or a library match. Manual marks
                    // non-music wishes without a SeerrId, and Manageable re-reads the Seerr
                    // settings for each item. Seen is true when any user's SeenBy stamp equals the
                    // item's Updated value.
                    i.Id,
                    i.Type,
                    i.Title,
                    i.Year,
                    i.ItemId,
                    HasMedia = i.ItemId is not null || FindItem(_library, i) is not null,
                    JfType = i.ItemId is null ? null : ItemType(_library, i.ItemId),
                    i.Status,
                    Progress = i.Status != "done" ? WishProgress.Of(i) : null,
                    i.Mbid,
                    i.Artist,
                    i.UserId,
                    UserName = names.GetValueOrDefault(i.UserId, i.UserName),
                    i.Created,
                    MayEdit = edit,
                    i.Reseller,
                    i.Replace,
                    i.Seasons,
                    Manual = i.SeerrId is null && i.Type != "Album" && i.Type != "Artist",
                    Stuck = StuckReason(i),
                    Rejected = WishRelease.IsBroken(i.Reason),
                    Extended = WishRelease.IsExtended(i.Reason),
                    UpgradeReason = WishRelease.Upgrade(i.Reason),
                    i.Upgrade,
                    i.AddSeasons,
                    i.NoDownload,
                    Manageable = i.SeerrId is null || SeerrStore.Read(_paths).Ready,
                    HandledBy = i.Status == "done" ? null : i.HandledBy,
                    Seen = i.SeenBy.Values.Any(s => s.Wish == i.Updated),
                    i.Quality,
                    i.Languages,
                    i.Audio,
                    i.Video,
                    i.MusicFormats
                }).ToList()
            };
        }
    }
}
