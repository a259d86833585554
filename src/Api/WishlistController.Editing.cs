/*
 * Serves the editing side of the wishlist: it reports which replacement services exist, edits and
 * removes wishes, toggles per-user auto-download, and sets or resets the shared option lists, with
 * helpers for download-target choices, Seerr search hits and permission checks. Every change goes
 * through WishlistStore.Update, whose callback changes the loaded data and returns the HTTP
 * result. Follow-up work such as nudging MultiWishService or withdrawing and unwatching in Seerr
 * is only recorded inside that callback and runs after Update returns. Rights(data, me).Item2
 * decides whether a caller may act on another user's wish.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Querying;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Wunschliste der Nutzer.</summary>
public partial class WishlistController : ControllerBase
{
    public WishlistController(IApplicationPaths paths, IUserManager users, ILibraryManager library, IProviderManager providers)
    {
        _paths = paths;
        _users = users;
        _library = library;
        _providers = providers;
    }

    [HttpGet("Replace/Available")]
    public ActionResult<object> ReplaceAvailable()
    {
        // Without a replacer the movie and series flags report false; otherwise a kind is true
        // when at least one configured Radarr, Sonarr or Lidarr entry is not marked IsController.
        if (Replacer() == null)
        {
            return new { movies = false, series = false };
        }
        var a = ArrStore.Read(_paths);
        return new
        {
            movies = a.Radarr.Any(s => !s.IsController),
            series = a.Sonarr.Any(s => !s.IsController),
            music = a.Lidarr.Any(s => !s.IsController),
        };
    }

    private bool MayChooseTarget()
    {
        // Returns true unless the caller's Jellyfin-UserId claim parses as a Guid and
        // MultiAccess.Lacks reports the download.targets right missing for that id.
        return !Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id)
            || !MultiAccess.Lacks(MultiStore.Read(_paths), id, "download.targets");
    }

    private List<string> TargetChoices(MultiData multi)
    {
        // The shadow lookup matches the id in "N" format, which is 32 hex digits without hyphens;
        // with no match RequestOn is passed as null.
        var shadow = Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id)
            ? multi.Shadows.Find(s => s.LocalId == id.ToString("N"))
            : null;
        var downloads = MultiWishRules.Usable(MultiFeatures.Local(_paths)).Contains("downloads");
        return MultiWishRules.Choices(multi, downloads, shadow?.RequestOn, MayChooseTarget());
    }

    private List<object> DownloadTargets()
    {
        var multi = MultiStore.Read(_paths);
        var choices = TargetChoices(multi);
        // No choices, or a single empty-string choice that stands for this instance, leaves
        // nothing to pick, so no targets are offered.
        if (choices.Count == 0 || choices.Count == 1 && choices[0].Length == 0)
        {
            return new List<object>();
        }
        // An empty id is labelled "Diese Instanz"; any other id shows the matching instance's name
        // and falls back to the id itself when no instance matches.
        var list = choices.Select(c => (object)new
        {
            id = c,
            name = c.Length != 0 ? (multi.Instances.Find(i => i.Id == c)?.Name ?? c) : "Diese Instanz",
        }).ToList();
        // The "auto" entry is prepended only when there are at least two choices and a WishOrder
        // is configured.
        if (choices.Count > 1 && multi.WishOrder.Count > 0)
        {
            list.Insert(0, new { id = "auto", name = "Automatisch" });
        }
        return list;
    }

    [HttpPost("{id}/Note")]
    public ActionResult SetNote([FromRoute] string id, [FromBody] WishItem body)
    {
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }
        // Set inside the callback so that MultiWishService.Nudge runs only after the store update
        // has finished.
        var nudge = false;
        var result = WishlistStore.Update<ActionResult>(_paths, data =>
        {
            var item = data.Items.FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                return NotFound();
            }
            // Edits by someone other than the owner stamp HandledBy and Updated, while the owner's
            // own edits leave both unchanged.
            var foreign = item.UserId != me.Id;
            if (foreign && !Rights(data, me).Item2)
            {
                return Forbid();
            }
            if (foreign)
            {
                item.HandledBy = me.Name;
                item.Updated = DateTime.UtcNow;
            }
            var options = WishlistStore.OptionsOf(data);
            var note = Clip(body.Note, 500);
            // A changed note on a wish that already has a TargetInstance is marked NotePending, so
            // that the nudge after the update can deliver it.
            if (note != item.Note && item.TargetInstance != null)
            {
                item.NotePending = true;
                nudge = true;
            }
            item.Note = note;
            // Each field is cleaned against its configured option list, with the item's current
            // value passed as the third argument.
            item.Quality = WishlistStore.CleanOne(body.Quality, options.Qualities, item.Quality);
            item.Languages = WishlistStore.CleanMany(body.Languages, options.Languages, item.Languages);
            item.Audio = WishlistStore.CleanMany(body.Audio, options.Audio, item.Audio);
            item.Video = WishlistStore.CleanMany(body.Video, options.Video, item.Video);
            item.MusicFormats = WishlistStore.CleanMany(body.MusicFormats, options.MusicFormats, item.MusicFormats);
            // Only the owner can change the profile here, so staff editing someone else's wish
            // keep the existing profile.
            if (!foreign)
            {
                ApplyProfile(item, ProfileRights(data, me), body.ProfileId);
            }
            if (item.Type == "Series")
            {
                // Seasons can be changed only until the wish has been sent to Seerr; after
                // SeerrSent is set, the submitted seasons are ignored.
                if (!item.SeerrSent.HasValue)
                {
                    item.Seasons = WishlistStore.CleanSeasons(body.Seasons);
                }
            }
            return NoContent();
        });
        if (nudge)
        {
            MultiWishService.Nudge();
        }
        return result;
    }

    private static object Messages(WishItem i)
    {
        return i.Messages.Select(m => new
        {
            id = m.Id,
            at = m.At,
            author = m.Author,
            fromAdmin = m.FromAdmin,
            origin = m.Origin,
            text = m.Text,
            pending = m.Pending,
            failed = m.Failed,
        }).ToList();
    }

    [HttpDelete("{id}")]
    public ActionResult Remove([FromRoute] string id)
    {
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }
        // Forget fills these inside the callback, and the Seerr calls run after the update
        // returns; both stay null when the item is missing or the caller is refused.
        int? withdraw = null;
        (int, string, string)? unwatch = null;
        var result = WishlistStore.Update<ActionResult>(_paths, data =>
        {
            var item = data.Items.FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                return NotFound();
            }
            // The owner may always delete; others need the second right from Rights.
            if (item.UserId != me.Id && !Rights(data, me).Item2)
            {
                return Forbid();
            }
            data.Items.Remove(item);
            (unwatch, withdraw) = Forget(data, item);
            return NoContent();
        });
        if (withdraw.HasValue)
        {
            SeerrWorker.Withdraw(_paths, withdraw.Value);
        }
        if (unwatch.HasValue)
        {
            var watch = unwatch.Value;
            SeerrWorker.Unwatch(_paths, watch.Item1, watch.Item2, watch.Item3);
        }
        return result;
    }

    private static string PublicDetail(BoardItem i)
    {
        // Returns null when the detail is blank or only repeats Release.
        if (string.IsNullOrWhiteSpace(i.Detail) || i.Detail == i.Release)
        {
            return null;
        }
        // Drops the one-time-search hint, then masks path-like text. A match may start with a
        // drive letter, must begin with a slash or backslash not preceded by a word character or
        // slash, and must contain a second separator: "Fehler in /data/movies/x.mkv" becomes
        // "Fehler in …", but "/x" stays.
        return Regex.Replace(
            i.Detail.Replace(" Du kannst einmalig suchen lassen.", string.Empty, StringComparison.Ordinal),
            @"(?<![\w/])(?:[A-Za-z]:)?[\\/][^\s""']*[\\/][^\s""']*",
            "…");
    }

    private async Task<object> MoreHitsAsync(string name, int? year, bool series, int page, CancellationToken token)
    {
        var settings = SeerrStore.Read(_paths);
        // Search is skipped when Seerr is not ready or the name is empty.
        if (!settings.Ready || name.Length == 0)
        {
            return Array.Empty<object>();
        }
        try
        {
            var type = series ? "Series" : "Movie";
            var hits = await new SeerrApi(settings).SearchAsync(name, series ? "tv" : "movie", page, token).ConfigureAwait(false);
            return hits
                .Where(h => !year.HasValue || h.Year == year)
                .Select(h => (object)new
                {
                    type,
                    title = h.Title,
                    year = h.Year,
                    tmdb = h.Tmdb,
                    poster = SeerrApi.PosterUrl(h.PosterPath),
                    overview = h.Overview,
                    seerrState = h.State,
                    inLibrary = FindItem(_library, new WishItem { Type = type, Tmdb = h.Tmdb }),
                })
                .ToList();
        }
        catch (SeerrException)
        {
            // Seerr failures reach the client as an empty result, not as an error.
            return Array.Empty<object>();
        }
    }

    private bool CanSwitchProfile(WishlistData data, Caller me)
    {
        // Staff with the second right and Seerr admins may switch profiles.
        return Rights(data, me).Item2 || SeerrWorker.IsSeerrAdmin(_paths, data, me.Id);
    }

    [HttpPost("AutoDownload")]
    public ActionResult SetAutoDownload([FromBody] AutoDownloadBody body)
    {
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }
        WishlistStore.Update(_paths, data =>
        {
            // Removing before an optional re-add means repeated "on" requests do not add the
            // caller twice; the returned 0 only satisfies Update's result type.
            data.AutoDownload.Remove(me.Id);
            if (body.On)
            {
                data.AutoDownload.Add(me.Id);
            }
            return 0;
        });
        return NoContent();
    }

    [HttpDelete("Options")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> ResetOptions()
    {
        // Passing null makes SetOptions clear data.Options.
        return SetOptions(null);
    }

    private static object ProfileView(WishProfile p)
    {
        return new
        {
            id = p.Id,
            name = p.Name,
            quality = p.Quality,
            languages = p.Languages,
            audio = p.Audio,
            video = p.Video,
        };
    }

    private bool CanSeeProgress(WishlistData data, Caller me)
    {
        // Progress is shown to Jellyfin admins, users listed in ProgressViewers, and Seerr admins.
        return me.Admin || data.ProgressViewers.Contains(me.Id) || SeerrWorker.IsSeerrAdmin(_paths, data, me.Id);
    }

    private static bool CanCreateProfiles(WishlistData data, Caller me)
    {
        return me.Admin || data.ProfileCreators.Contains(me.Id);
    }

    [HttpPost("Options")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SetOptions([FromBody] Jellyfin.Plugin.BetterJellyfin.Services.WishOptions body) =>
        WishlistStore.Update(_paths, data =>
        {
            // A null body clears the options; otherwise each submitted list is passed through
            // CleanOptions before being stored.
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
}
