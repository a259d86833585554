/*
 * Part of the wishlist API controller. It holds the endpoints that edit a wish's note and
 * preferences, remove a wish, switch auto-download and set or reset the shared option lists, plus
 * helpers for caching and permissions. Each write runs inside WishlistStore.Update: a lambda
 * changes the loaded data and returns the response, and any calls to other services are saved in
 * locals and run only after Update returns. Board notes and live downloader states are cached in
 * shared fields, each guarded by its own semaphore. SwitchTarget reads the _board list that
 * BoardNotesAsync fills, so it finds nothing until a board load has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    public partial class WishlistController : ControllerBase
    {
        /// <summary>
        /// Only the owner, or a caller with edit rights, may change the note and preferences; when
        /// someone else edits, HandledBy and Updated record who did it and when.
        /// </summary>
        [HttpPost("{id}/Note")]
        public ActionResult SetNote([FromRoute] string id, [FromBody] WishItem body)
        {
            var me = Me();
            if (me == null) return Unauthorized();
            // Set inside the update lambda and acted on afterwards, so MultiWishService.Nudge is
            // called only after the store update has finished.
            var nudge = false;
            var result = WishlistStore.Update<ActionResult>(_paths, data =>
            {
                var item = data.Items.FirstOrDefault(x => x.Id == id);
                if (item == null) return NotFound();
                var foreign = item.UserId != me.Id;
                if (foreign && !Rights(data, me).Edit) return Forbid();
                if (foreign)
                {
                    item.HandledBy = me.Name;
                    item.Updated = DateTime.UtcNow;
                }
                var options = WishlistStore.OptionsOf(data);
                // The note is cut to 500 characters, and a changed note is flagged pending only
                // when the wish has a TargetInstance. For example, changing "a" to "b" on such a
                // wish sets NotePending and triggers the nudge.
                var note = Clip(body.Note, 500);
                if (note != item.Note && item.TargetInstance != null)
                {
                    item.NotePending = true;
                    nudge = true;
                }
                item.Note = note;
                // Each preference is checked against its list from OptionsOf, and the wish's
                // current value is passed as the third argument.
                item.Quality = WishlistStore.CleanOne(body.Quality, options.Qualities, item.Quality);
                item.Languages = WishlistStore.CleanMany(body.Languages, options.Languages, item.Languages);
                item.Audio = WishlistStore.CleanMany(body.Audio, options.Audio, item.Audio);
                item.Video = WishlistStore.CleanMany(body.Video, options.Video, item.Video);
                item.MusicFormats = WishlistStore.CleanMany(body.MusicFormats, options.MusicFormats, item.MusicFormats);
                // Only the owner's own edit applies a profile, checked against the owner's
                // ProfileRights.
                if (!foreign) ApplyProfile(item, ProfileRights(data, me), body.ProfileId);
                // Seasons can be replaced only on a series that has not yet been sent to Seerr
                // (SeerrSent is null).
                if (item.Type == "Series" && item.SeerrSent == null)
                    item.Seasons = WishlistStore.CleanSeasons(body.Seasons);
                return NoContent();
            });
            if (nudge) MultiWishService.Nudge();
            return result;
        }

        /// <summary>
        /// Turns the messages into anonymous objects with lowercase names for the JSON response,
        /// built at once with ToList.
        /// </summary>
        private static object Messages(WishItem i)
            => i.Messages.Select(m => new
            {
                id = m.Id,
                at = m.At,
                author = m.Author,
                fromAdmin = m.FromAdmin,
                origin = m.Origin,
                text = m.Text,
                pending = m.Pending,
                failed = m.Failed
            }).ToList();

        /// <summary>
        /// Deletes a wish if the caller owns it or has edit rights; Forget reports what Seerr still
        /// has to withdraw or stop watching.
        /// </summary>
        [HttpDelete("{id}")]
        public ActionResult Remove([FromRoute] string id)
        {
            var me = Me();
            if (me == null) return Unauthorized();
            // These stay null when nothing needs doing, so the Seerr calls below are skipped.
            int? withdraw = null;
            (int, string, string)? unwatch = null;
            var result = WishlistStore.Update<ActionResult>(_paths, data =>
            {
                var item = data.Items.FirstOrDefault(x => x.Id == id);
                if (item == null) return NotFound();
                if (item.UserId != me.Id && !Rights(data, me).Edit) return Forbid();
                data.Items.Remove(item);
                (unwatch, withdraw) = Forget(data, item);
                return NoContent();
            });
            if (withdraw is int request) SeerrWorker.Withdraw(_paths, request);
            if (unwatch is { } watch) SeerrWorker.Unwatch(_paths, watch.Item1, watch.Item2, watch.Item3);
            return result;
        }

        /// <summary>
        /// Maps each WishKey to its first board item with Stage above 0 and below 4, Level "bad",
        /// "wait" or "ok", and not the "Noch nicht in Lidarr" headline. It also refreshes _board.
        /// NotesGate lets only one caller load at a time, and the others then get the cached map.
        /// </summary>
        private async Task<Dictionary<string, BoardItem>> BoardNotesAsync(CancellationToken token)
        {
            await NotesGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // The cache lasts one minute: a map built 30 seconds ago is returned without
                // loading the board.
                if (DateTime.UtcNow - _notes.At < TimeSpan.FromMinutes(1)) return _notes.Notes;
                var load = await ArrController.LoadBoardAsync(_paths, _library, token).ConfigureAwait(false);
                // Grouping and keeping First means several items with the same WishKey do not make
                // ToDictionary throw.
                var map = load.Items.Where(i => i.WishKey != null && i.Stage > 0 && i.Stage < 4
                                             && i.Level is "bad" or "wait" or "ok"
                                             && i.Headline != "Noch nicht in Lidarr")
                    .GroupBy(i => i.WishKey).ToDictionary(g => g.Key, g => g.First());
                _notes = (DateTime.UtcNow, map);
                _board = load.Items.ToList();
                return map;
            }
            catch (Exception e) when (e is ArrException or SeerrException or SabException)
            {
                // If the Arr, Seerr or SAB services fail, the previous map is returned, which may
                // be stale or empty.
                return _notes.Notes;
            }
            finally { NotesGate.Release(); }
        }

        /// <summary>Der Hinweis ohne die Aufforderung zur Suche und ohne Pfade, die nur der Server kennt.</summary>
        private static string PublicDetail(BoardItem i)
        {
            // Returns null when there is no detail or the detail only repeats the release name.
            if (string.IsNullOrWhiteSpace(i.Detail) || i.Detail == i.Release) return null;
            var t = i.Detail.Replace(" Du kannst einmalig suchen lassen.", "", StringComparison.Ordinal);
            // Replaces path-like text with an ellipsis: an optional drive letter, then a slash or
            // backslash followed by text containing another separator. For example, "file
            // C:\data\x.mkv missing" becomes "file … missing"; the lookbehind stops a match from
            // starting in the middle of a word or path.
            return Regex.Replace(t, @"(?<![\w/])(?:[A-Za-z]:)?[\\/][^\s""']*[\\/][^\s""']*", "…");
        }

        /// <summary>Weitere Treffer einer Suche bei Seerr, Seite für Seite; antwortet Seerr nicht, bleibt die Liste leer.</summary>
        private async Task<object> MoreHitsAsync(string name, int? year, bool series, int page, CancellationToken token)
        {
            var settings = SeerrStore.Read(_paths);
            // Gives an empty list, without calling Seerr, when Seerr is not ready or the name is
            // empty.
            if (!settings.Ready || name.Length == 0) return Array.Empty<object>();
            try
            {
                var type = series ? "Series" : "Movie";
                var found = await new SeerrApi(settings).SearchAsync(name, series ? "tv" : "movie", page, token).ConfigureAwait(false);
                // When a year is given, only hits from that exact year are kept. inLibrary is
                // looked up with a temporary WishItem that holds only the type and TMDB id.
                return found.Where(h => year == null || h.Year == year)
                    .Select(h => new
                    {
                        type = type,
                        name = h.Title,
                        year = h.Year,
                        tmdb = h.Tmdb,
                        poster = SeerrApi.PosterUrl(h.PosterPath),
                        overview = h.Overview,
                        state = h.State,
                        inLibrary = FindItem(_library, new WishItem {Type = type, Tmdb = h.Tmdb})
                    }).ToList<object>();
            }
            catch (SeerrException) { return Array.Empty<object>(); }
        }

        /// <summary>
        /// Asks every ready SAB server at the same time. A server that throws SabException gives
        /// null and is dropped by OfType, and the result is reused for five seconds behind SabGate.
        /// </summary>
        private async Task<SabStatus[]> LiveSabAsync(CancellationToken token)
        {
            await SabGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (DateTime.UtcNow - _sabLive.At < TimeSpan.FromSeconds(5)) return _sabLive.Data;
                var states = await Task.WhenAll(SabStore.Read(_paths).All().Where(s => s.Ready).Select(async s =>
                {
                    try { return await SabApi.StatusAsync(s, token).ConfigureAwait(false); }
                    catch (SabException) { return null; }
                })).ConfigureAwait(false);
                _sabLive = (DateTime.UtcNow, states.OfType<SabStatus>().ToArray());
                return _sabLive.Data;
            }
            finally { SabGate.Release(); }
        }

        /// <summary>
        /// Switching a profile needs edit rights or Seerr admin status.
        /// </summary>
        private bool CanSwitchProfile(WishlistData data, Caller me)
            => Rights(data, me).Edit || SeerrWorker.IsSeerrAdmin(_paths, data, me.Id);

        /// <summary>
        /// Only radarr or sonarr board items with that exact headline and with both ArrId and
        /// InstanceId set can be switched.
        /// </summary>
        private static bool Switchable(BoardItem i)
            => i.Headline == "Noch kein passendes Release" && i.ArrId != null && i.InstanceId != null
            && i.Kind is "radarr" or "sonarr";

        /// <summary>
        /// Returns null when the key is not on the cached board, the item cannot be switched, or no
        /// ready server has the item's InstanceId.
        /// </summary>
        private (ArrApi Api, BoardItem Item)? SwitchTarget(string key)
        {
            var item = _board.FirstOrDefault(i => i.Key == key);
            if (item == null || !Switchable(item)) return null;
            var server = ArrStore.Read(_paths).Of(item.Kind).FirstOrDefault(s => s.Id == item.InstanceId && s.Ready);
            return server == null ? null : (new ArrApi(item.Kind, server), item);
        }

        [HttpPost("AutoDownload")]
        public ActionResult SetAutoDownload([FromBody] AutoDownloadBody body)
        {
            var me = Me();
            if (me == null) return Unauthorized();
            WishlistStore.Update(_paths, data =>
            {
                // Removing the id before adding it means that turning auto-download on twice still
                // leaves a single entry.
                data.AutoDownload.Remove(me.Id);
                if (body.On) data.AutoDownload.Add(me.Id);
                return 0;
            });
            return NoContent();
        }

        [HttpPost("Options")]
        [Authorize(Policy = "RequiresElevation")]
        public ActionResult<object> SetOptions([FromBody] Jellyfin.Plugin.BetterJellyfin.Services.WishOptions body) =>
            WishlistStore.Update(_paths, data =>
            {
                // A null body clears Options, which is how ResetOptions works; otherwise each list
                // goes through CleanOptions.
                data.Options = body == null ? null : new WishOptions
                {
                    Qualities = WishlistStore.CleanOptions(body.Qualities),
                    Languages = WishlistStore.CleanOptions(body.Languages),
                    Audio = WishlistStore.CleanOptions(body.Audio),
                    Video = WishlistStore.CleanOptions(body.Video),
                    MusicFormats = WishlistStore.CleanOptions(body.MusicFormats),
                };
                return (object)NoContent();
            });

        /// <summary>
        /// Resets the options through SetOptions(null), which sets Options to null.
        /// </summary>
        [HttpDelete("Options")]
        [Authorize(Policy = "RequiresElevation")]
        public ActionResult<object> ResetOptions() => SetOptions(null);

        private static object ProfileView(WishProfile p) => new
        {
            id = p.Id,
            name = p.Name,
            quality = p.Quality,
            languages = p.Languages,
            audio = p.Audio,
            video = p.Video
        };

        /// <summary>
        /// Progress is shown to admins, to users in ProgressViewers, and to Seerr admins.
        /// </summary>
        private bool CanSeeProgress(WishlistData data, Caller me)
            => me.Admin || data.ProgressViewers.Contains(me.Id) || SeerrWorker.IsSeerrAdmin(_paths, data, me.Id);

        /// <summary>Eigene Profile anlegen darf, wer dafür eingetragen ist, und die Verwaltung überall.</summary>
        private static bool CanCreateProfiles(WishlistData data, Caller me)
            => me.Admin || data.ProfileCreators.Contains(me.Id);

        /// <summary>
        /// Returns the caller's stored profiles only if they may create profiles; otherwise it
        /// returns a new empty list that is not part of data, so changes to it are not saved.
        /// </summary>
        private static System.Collections.Generic.List<WishProfile> OwnProfiles(WishlistData data, Caller me)
            => CanCreateProfiles(data, me) && data.UserProfiles.TryGetValue(me.Id, out var owned) ? owned : new System.Collections.Generic.List<WishProfile>();

    }
}
