/*
 * Handles a POST that turns a user's request into a stored wish and, where allowed, passes it on
 * to the Seerr worker. The posted WishItem is never stored as it arrives. A fresh item is built
 * from the caller's identity and from whitelisted, range-checked or option-filtered copies of the
 * posted fields, and then its video ids are completed. A chain of checks follows (blocked genres,
 * collection rights, aired and missing seasons, upgrade preferences, target instance), and each of
 * them can end the request with 400. The list is then changed inside WishlistStore.Update, where a
 * duplicate is returned instead of added. Only after a real addition are admins mailed and, for
 * unfinished local wishes, the worker set to watch and possibly send.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Querying;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    public partial class WishlistController : ControllerBase
    {
        /// <summary>Macht aus Prüfen und Herunterladen einen Wunsch und schickt ihn an Seerr.</summary>
        [HttpPost("Seerr")]
        public async Task<ActionResult<object>> SeerrVorMerken([FromBody] WishItem wish, CancellationToken token)
        {
            var me = Me();
            // A null result ends the request with 401 before any store is read.
            if (me == null)
            {
                return Unauthorized();
            }

            if (string.IsNullOrWhiteSpace(wish.Title))
            {
                return BadRequest("Titel fehlt");
            }

            // The configured option lists filter quality, languages, audio, video and music
            // formats, so only values the server offers reach the stored wish.
            var options = WishlistStore.OptionsOf(WishlistStore.Read(_paths));
            // Type falls back to Movie for anything but Series, Album or Artist. Year survives
            // only from 1871 to 2199, so 1870 becomes null. Mbid is re-emitted in hyphenated D
            // form. Poster is kept only as an absolute https URI. Seasons stay empty for every
            // non-series type.
            var item = new WishItem
            {
                UserId = me.Id,
                UserName = me.Name,
                Type = wish.Type is "Series" or "Album" or "Artist" ? wish.Type : "Movie",
                Title = Clip(wish.Title, 200),
                Year = wish.Year is > 1870 and < 2200 ? wish.Year : null,
                Imdb = wish.Imdb is not null && ImdbRe().IsMatch(wish.Imdb) ? wish.Imdb.ToLowerInvariant() : null,
                Tmdb = Digits(wish.Tmdb),
                Tvdb = Digits(wish.Tvdb),
                Mbid = Guid.TryParse(wish.Mbid, out var mbid) ? mbid.ToString("D") : null,
                Artist = Clip(wish.Artist, 200),
                Poster = wish.Poster is not null && Uri.TryCreate(wish.Poster, UriKind.Absolute, out var poster) && poster.Scheme == Uri.UriSchemeHttps ? Clip(wish.Poster, 500) : null,
                Overview = Clip(wish.Overview, 2000),
                Note = Clip(wish.Note, 500),
                Quality = WishlistStore.CleanOne(wish.Quality, options.Qualities),
                Languages = WishlistStore.CleanMany(wish.Languages, options.Languages),
                Audio = WishlistStore.CleanMany(wish.Audio, options.Audio),
                Video = WishlistStore.CleanMany(wish.Video, options.Video),
                MusicFormats = WishlistStore.CleanMany(wish.MusicFormats, options.MusicFormats),
                Seasons = wish.Type == "Series" ? WishlistStore.CleanSeasons(wish.Seasons) : new List<int>()
            };

            if (SeerrWorker.IsVideo(item))
            {
                // Completed ids come from outside the request, so they go through the same IMDb
                // pattern, lowercasing and Digits checks as the posted ones.
                var resolved = await CompleteIdsAsync(item.Type == "Series", new Ids(item.Imdb, item.Tmdb, item.Tvdb), token).ConfigureAwait(false);
                item.Imdb = resolved.Imdb != null && ImdbRe().IsMatch(resolved.Imdb) ? resolved.Imdb.ToLowerInvariant() : null;
                item.Tmdb = Digits(resolved.Tmdb);
                item.Tvdb = Digits(resolved.Tvdb);
            }

            // Und erst jetzt gegen die gesperrten Genres prüfen: davor kennt der Wunsch TMDB oft noch nicht,
            // und eine Serie ohne TMDB-ID fand keine Genres und rutschte am Riegel vorbei.
            var stored = WishlistStore.Read(_paths);
            var (_, canWrite, _) = Rights(stored, me);
            // The genre block needs a TMDB id, which is why it runs only after the ids have been
            // completed. Users with write rights are never blocked.
            if (!canWrite && stored.BlockedGenres.Count > 0 && SeerrWorker.IsVideo(item) && item.Tmdb != null && SeerrStore.Read(_paths) is { Ready: true } seerr)
            {
                try
                {
                    // A null details response yields no blocked genre, and the wish passes.
                    var details = await new SeerrApi(seerr).DetailsAsync(item.Type, item.Tmdb, token).ConfigureAwait(false);
                    var blocked = details == null ? null : stored.BlockedGenre(details.Genres);
                    if (blocked != null)
                    {
                        return BadRequest($"Wünsche aus dem Genre „{blocked}“ sind auf diesem Server gesperrt");
                    }
                }
                catch (SeerrException)
                {
                    // Seerr hat auf dieser Instanz nichts mehr zu melden, also auch nichts zu sperren.
                }
            }

            // Eine Filmreihe wünscht der Nutzer, dem die Reihen gezeigt werden, dem sie aber
            // noch fehlt. Entscheidend ist die Reihe des Teils, der gewünscht wird.
            if (wish.Collection is > 0 && item.Type == "Movie")
            {
                var stored2 = WishlistStore.Read(_paths);
                // The store is read again here. Only non-empty collection ids on movies reach this
                // point, because a null or non-positive Collection skips the block.
                if (!stored2.MayWishCollections(me.Id, me.Admin))
                {
                    return BadRequest("Filmreihen wünschen ist für dich nicht freigegeben");
                }

                if (!stored2.CollectionUpcoming)
                {
                    // When upcoming parts are not allowed, an unreleased part is rejected. A part
                    // that PartOf cannot find is let through.
                    var part = SeerrCollections.PartOf(wish.Collection.Value, item.Tmdb);
                    if (part != null && !part.Released)
                    {
                        return BadRequest("Noch nicht erschienene Teile lassen sich nicht vormerken");
                    }
                }

                item.Collection = wish.Collection;
            }

            ApplyProfile(item, ProfileRights(WishlistStore.Read(_paths), me), wish.ProfileId);

            var seerrSettings = SeerrStore.Read(_paths);
            // Seasons are filtered by what is already complete in the library, but only when
            // AddSeasons was asked; otherwise the completed set is empty. For example, a request
            // for [1,2,3] with {1,2} complete keeps [3]. A request for [1,2] with both complete
            // becomes empty and is rejected. An empty request is rejected only when no season has
            // aired.
            if (item.Type == "Series" && item.Tmdb != null && seerrSettings.Ready)
            {
                try
                {
                    var api = new SeerrApi(seerrSettings);
                    var title = await api.TitleAsync("Series", item.Tmdb, false, null, token: token).ConfigureAwait(false);
                    if (title != null && title.Seasons.Count > 0)
                    {
                        var askedForSeasons = item.Seasons.Count > 0;
                        var complete = wish.AddSeasons ? WishDone.CompleteSeasons(_library, item.Tmdb, title.Seasons) : new HashSet<int>();
                        item.Seasons = item.Seasons.Where(number => !complete.Contains(number)).ToList();
                        if (!title.Seasons.Any(season => season.Aired) || (askedForSeasons && item.Seasons.Count == 0))
                        {
                            return BadRequest("Diese Staffeln sind noch nicht erschienen oder schon vorhanden");
                        }
                    }
                }
                catch (SeerrException)
                {
                    // Ohne Antwort von Seerr bleiben die Staffeln, wie sie gewünscht wurden.
                }
            }

            var onServer = FindItem(_library, item) != null;
            // AddSeasons needs a series that is already on the server with at least one season
            // left after filtering.
            item.AddSeasons = wish.AddSeasons && item.Type == "Series" && onServer && item.Seasons.Count > 0;

            // Upgrade and AddSeasons exclude each other, and an upgrade with no chosen preferences
            // is refused.
            item.Upgrade = wish.Upgrade && onServer && !item.AddSeasons;
            if (item.Upgrade && !HasPrefs(item))
            {
                return BadRequest("Wähle aus, was an der Fassung anders sein soll");
            }

            // An already satisfied wish is stored as done. That skips the duplicate check, the
            // release check and the worker steps below.
            if (WishDone.Satisfied(_library, item))
            {
                item.Status = "done";
                item.HandledBy = "Automatisch";
            }

            item.NoDownload = wish.NoDownload;

            if (!wish.NoDownload)
            {
                var multi = MultiStore.Read(_paths);
                var choices = TargetChoices(multi);
                // Pick decides whether the requested target is allowed. A remote target marks the
                // wish NoDownload so that this server does not fetch it.
                var (allowed, remote) = MultiWishRules.Pick(multi, choices, wish.TargetInstance);
                if (!allowed)
                {
                    return BadRequest(MayChooseTarget() ? "Auf dieser Instanz darfst du nicht anfragen" : "Du darfst nur auf deiner Instanz anfragen");
                }

                if (remote != null)
                {
                    item.TargetInstance = remote;
                    item.NoDownload = true;
                }
            }

            // The release check runs only for new video wishes that are neither on the server nor
            // upgrades or season additions.
            if (item.Status != "done" && !onServer && !item.Upgrade && !item.AddSeasons && SeerrWorker.IsVideo(item) && item.Tmdb != null)
            {
                await WishRelease.CheckAsync(_paths, item, token).ConfigureAwait(false);
            }

            var added = false;
            // added is set inside the update callback and read after it returns, so the mail and
            // worker steps depend on what happened under the store update.
            var result = WishlistStore.Update<ActionResult<object>>(_paths, data =>
            {
                // All seven fields must match. Null equals null here, so two id-less wishes with
                // the same title and year count as one. The existing wish is returned with added
                // false.
                var duplicate = item.Status == "done" ? null : data.Items.FirstOrDefault(existing =>
                        existing.Type == item.Type &&
                        existing.Tmdb == item.Tmdb &&
                        existing.Tvdb == item.Tvdb &&
                        existing.Imdb == item.Imdb &&
                        existing.Mbid == item.Mbid &&
                        existing.Title == item.Title &&
                        existing.Year == item.Year);
                if (duplicate != null)
                {
                    added = false;
                    return Ok(new { added, wish = duplicate });
                }

                // The list, the quota and the per-collection cap decide; users with write
                // rights have no quota.
                var made = AddWish(data, me, item, canWrite, out added);
                if (!added)
                {
                    return made;
                }

                // The counter is raised before use, so a Nextid of 41 gives the id w42.
                data.Nextid++;
                item.Id = $"w{data.Nextid}";
                return Ok(new { added, wish = item });
            });

            if (added)
            {
                MailCenter.NotifyAdmins(_paths, _users, me.Name, "adminWishCreated", new Dictionary<string, string>
                {
                    ["change"] = item.Year is { } year ? $"{item.Title} ({year})" : item.Title
                }, NullLogger.Instance);
            }

            // Remote-target wishes and done wishes are not watched. AutoSend follows the posted
            // NoDownload flag and passes ForceDownload through.
            if (added && item.Status != "done" && item.TargetInstance == null)
            {
                SeerrWorker.Watch(_paths, item);
                if (!wish.NoDownload)
                {
                    SeerrWorker.AutoSend(_paths, item, me.Name, wish.ForceDownload);
                }
            }

            // The response is whatever the update callback produced: the duplicate, AddWish's
            // refusal, or the new wish.
            return result;
        }
    }
}
