/*
 * Manages per-user wish profiles, release notices, admin access settings and size estimates for
 * wishes kept through WishlistStore. ProfileRights decides from admin status and the caller's
 * ProfileRule whether the caller picks freely or from a restricted set, and the editor view, the
 * saving of a default and ApplyProfile all build on its result. Writes go through
 * WishlistStore.Update with a callback that changes the loaded data and returns the response,
 * while reads use WishlistStore.Read. Each endpoint other than the two elevated admin ones
 * resolves the caller through Me first and answers Unauthorized when that fails. Match combines a
 * stored wish with Seerr lookups to estimate download size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Enums;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class WishlistController : ControllerBase
{
    /// <summary>
    /// Own profiles count only while CanCreateProfiles allows it, so a user who loses that right
    /// falls back to an empty list even though their stored profiles remain.
    /// </summary>
    private static List<WishProfile> OwnProfiles(WishlistData data, Caller me) =>
        CanCreateProfiles(data, me) && data.UserProfiles.TryGetValue(me.Id, out var own) ? own : [];

    /// <summary>
    /// Returns the mode, the profiles the caller may pick and the default to apply.
    /// </summary>
    private static (string Mode, List<WishProfile> Pickable, WishProfile? Default) ProfileRights(WishlistData data, Caller me)
    {
        var standard = data.Profiles.FirstOrDefault(p => p.Id == "standard");
        var own = OwnProfiles(data, me);
        data.UserDefaultProfile.TryGetValue(me.Id, out var mine);
        // Admins, users without a rule and users whose rule has any mode other than "default" or
        // "some" are unrestricted.
        if (me.Admin || !data.ProfileRules.TryGetValue(me.Id, out var rule) || (rule.Mode != "default" && rule.Mode != "some"))
        {
            var all = data.Profiles.Concat(own).ToList();
            // A saved default that is no longer among the profiles falls back to the profile with
            // id "standard", which may be null.
            return ("free", all, all.FirstOrDefault(p => p.Id == mine) ?? standard);
        }
        // "default" offers no shared profiles, and "some" offers only shared profiles named in
        // Allowed. Ids in Allowed that match no profile are dropped here.
        var allowed = rule.Mode == "some"
            ? data.Profiles.Where(p => rule.Allowed.Contains(p.Id)).ToList()
            : [];
        // An empty selection still offers "standard" if it exists. For example, Allowed ["x"] with
        // no profile "x" gives [standard], and the mode is reported as "default" unless the caller
        // has own profiles.
        List<WishProfile> offered = allowed.Count == 0 && standard != null ? [standard] : allowed;
        var pickable = offered.Concat(own).ToList();
        return (allowed.Count > 0 || own.Count > 0 ? "some" : "default", pickable, Pickable(pickable, mine) ?? standard);
    }

    /// <summary>Das gewählte Profil, wenn es unter den wählbaren steht.</summary>
    private static WishProfile? Pickable(List<WishProfile> pickable, string? id) => pickable.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Accepts at most 50 profiles and drops those whose clipped name is blank. The stored lists of
    /// allowed options are the filter for quality, languages, audio and video, so values not
    /// offered by the options cannot be saved.
    /// </summary>
    private static List<WishProfile> CleanProfiles(List<WishProfile>? list, WishOptions options, IEnumerable<string> taken)
    {
        var ids = taken.ToHashSet();
        var clean = new List<WishProfile>();
        foreach (var p in (list ?? []).Take(50))
        {
            var name = Clip(p.Name, 40);
            if (string.IsNullOrWhiteSpace(name)) continue;
            // A blank id, an id over 40 characters or an id already taken by a shared profile or
            // an earlier entry gets a fresh 32-digit GUID, so ids stay unique across shared and
            // own profiles.
            var id = string.IsNullOrWhiteSpace(p.Id) || p.Id.Length > 40 || !ids.Add(p.Id) ? Guid.NewGuid().ToString("N") : p.Id;
            clean.Add(new WishProfile
            {
                Id = id,
                Name = name,
                Quality = WishlistStore.CleanOne(p.Quality, options.Qualities),
                Languages = WishlistStore.CleanMany(p.Languages, options.Languages),
                Audio = WishlistStore.CleanMany(p.Audio, options.Audio),
                Video = WishlistStore.CleanMany(p.Video, options.Video),
            });
        }
        return clean;
    }

    // Die eigenen und die freigegebenen Profile fuer den Editor.
    private static object MyProfilesView(WishlistData data, Caller me)
    {
        // The shared list is whatever is pickable minus the caller's own profiles, so in
        // restricted mode it shows only the allowed or standard profiles.
        var (mode, pickable, defaultProfile) = ProfileRights(data, me);
        var mine = OwnProfiles(data, me);
        return new
        {
            canCreate = CanCreateProfiles(data, me),
            own = mine.Select(ProfileView).ToList(),
            shared = pickable.Except(mine).Select(ProfileView).ToList(),
            defaultId = defaultProfile?.Id,
            mode,
            options = OptionsView(WishlistStore.OptionsOf(data)),
        };
    }

    [HttpGet("MyProfiles")]
    public ActionResult<object> GetMyProfiles()
    {
        if (Me() is not { } me) return Unauthorized();
        return new ActionResult<object>(MyProfilesView(WishlistStore.Read(_paths), me));
    }

    [HttpPost("MyProfiles")]
    public ActionResult<object> SetMyProfiles([FromBody] WishlistData body)
    {
        if (Me() is not { } me) return Unauthorized();
        return new ActionResult<object>(WishlistStore.Update(_paths, data =>
        {
            // Callers without the create right keep their stored own profiles untouched. Sending
            // an empty list removes their entry entirely.
            if (CanCreateProfiles(data, me))
            {
                var own = CleanProfiles(body.Profiles, WishlistStore.OptionsOf(data), data.Profiles.Select(p => p.Id));
                if (own.Count > 0) data.UserProfiles[me.Id] = own; else data.UserProfiles.Remove(me.Id);
            }
            // The default is checked after own profiles are replaced, so a profile saved in this
            // same request can become the default. An unknown or missing default clears the stored
            // one.
            if (body.DefaultProfile is { } p && ProfileRights(data, me).Pickable.Any(x => x.Id == p))
                data.UserDefaultProfile[me.Id] = p;
            else
                data.UserDefaultProfile.Remove(me.Id);
            return MyProfilesView(data, me);
        }));
    }

    [HttpPost("{id}/NotifyRelease")]
    public ActionResult SetNotifyRelease([FromRoute] string id, [FromQuery] bool on)
    {
        if (Me() is not { } me) return Unauthorized();
        return WishlistStore.Update<ActionResult>(_paths, data =>
        {
            // Only the caller's own wish can be toggled. Another user's id gives NotFound, just
            // like a missing one.
            var item = data.Items.FirstOrDefault(x => x.Id == id && x.UserId == me.Id);
            if (item == null) return NotFound();
            item.NotifyRelease = on;
            return NoContent();
        });
    }

    [HttpGet("ReleaseNews")]
    public ActionResult<object> ReleaseNews()
    {
        if (Me() is not { } me) return Unauthorized();
        Response.Headers.CacheControl = "no-store";
        // "available" is the release state (the wish's status never is); a tuple's fields would not
        // reach the client, so each entry is written with names.
        var news = WishlistStore.Read(_paths).Items.Where(i => i.UserId == me.Id && i.NotifyRelease && i.ReleaseState == "available" && i.ReleaseNews)
            .Select(i => new { id = i.Id, title = i.Title }).ToList();
        return news;
    }

    [HttpPost("ReleaseNews/Seen")]
    public ActionResult ReleaseNewsSeen()
    {
        if (Me() is not { } me) return Unauthorized();
        WishlistStore.Update(_paths, data =>
        {
            // Clears the flag on every wish of the caller, including wishes whose notification is
            // off.
            foreach (var i in data.Items.Where(i => i.UserId == me.Id)) i.ReleaseNews = false;
            // The return value is unused. Update only needs the callback to return something.
            return 0;
        });
        return NoContent();
    }

    /// <summary>
    /// Quality names not listed, and also null or empty quality, fall through to 3.5 GB per hour,
    /// which Match labels as 1080p.
    /// </summary>
    private static double GbPerHour(string quality) => quality switch
    {
        "720p" => 1.2,
        "4k" => 14,
        "4khdr" => 18,
        "3d" => 6,
        _ => 3.5,
    };

    /// <summary>
    /// Uses German formatting: 5.83 becomes "ca. 5,8 GB", and values from 100 up are rounded to
    /// whole numbers, so 150.4 becomes "ca. 150 GB".
    /// </summary>
    private static string SizeText(double gb) => "ca. " + (gb >= 100 ? Math.Round(gb).ToString("0", CultureInfo.GetCultureInfo("de-DE")) : gb.ToString("0.#", CultureInfo.GetCultureInfo("de-DE"))) + " GB";

    private static void ApplyProfile(WishItem item, (string Mode, List<WishProfile> Pickable, WishProfile? Default) rights, string? wanted)
    {
        // Wishes that are not video keep whatever profile fields they already have.
        if (!SeerrWorker.IsVideo(item)) return;
        if (rights.Mode == "free")
        {
            // In free mode only the profile id is recorded, and only when it names a pickable
            // profile. The wish's own quality and language choices stay as they are.
            item.ProfileId = rights.Pickable.Any(p => p.Id == wanted) ? wanted : null;
            return;
        }
        // In restricted mode the profile's settings overwrite the wish's. When neither the wanted
        // profile nor a default exists, all of them are cleared. The lists are copied so the wish
        // does not share list instances with the profile.
        var p = rights.Pickable.FirstOrDefault(x => x.Id == wanted) ?? rights.Default;
        item.ProfileId = p?.Id;
        item.Quality = p?.Quality;
        item.Languages = p?.Languages.ToList() ?? [];
        item.Audio = p?.Audio.ToList() ?? [];
        item.Video = p?.Video.ToList() ?? [];
    }

    [HttpPost("Profiles")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SetProfiles([FromBody] WishlistData body)
        => WishlistStore.Update(_paths, data =>
        {
            // Stored rules replace whatever the body carries, so Merge cannot change per-user
            // profile rules. Those are set only through Access.
            body.ProfileRules = data.ProfileRules;
            return WishlistStore.Merge(data, body);
        });

    [HttpPost("Access")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult SetAccess([FromBody] WishlistData body)
    {
        var known = _users.GetUsers().Select(u => u.Id.ToString("N")).ToHashSet();
        // Ids not belonging to a current user are dropped. Editors are added to forwarders and
        // forwarders to readers, so each level includes the one above it.
        var editors = (body.Editors ?? []).Where(known.Contains).Distinct().ToList();
        var forwarders = (body.Forwarders ?? []).Concat(editors).Where(known.Contains).Distinct().ToList();
        var readers = (body.Readers ?? []).Concat(forwarders).Where(known.Contains).Distinct().ToList();
        WishlistStore.Update(_paths, data =>
        {
            data.Readers = readers;
            data.Editors = editors;
            data.Forwarders = forwarders;
            data.ForwardOwn = body.ForwardOwn;
            data.RejectedKeepDays = Math.Clamp(body.RejectedKeepDays, 0, 3650);
            data.ProfileCreators = (body.ProfileCreators ?? []).Where(known.Contains).Distinct().ToList();
            data.ProgressViewers = (body.ProgressViewers ?? []).Where(known.Contains).Distinct().ToList();
            data.ReleaseCheckHours = Math.Clamp(body.ReleaseCheckHours, 1, 168);
            // Jellyfin-Sammlungen -- 0..100
            data.CollectionsOn = body.CollectionsOn;
            data.CollectionMax = Math.Clamp(body.CollectionMax, 0, 100);
            data.CollectionUpcoming = body.CollectionUpcoming;
            data.CollectionUsersOnly = body.CollectionUsersOnly;
            data.CollectionUsers = (body.CollectionUsers ?? []).Where(known.Contains).Distinct().ToList();
            // Die Anfragemengen-Grenze -- 0..1000, 1..365 Tage
            data.QuotaMovies = Math.Clamp(body.QuotaMovies, 0, 1000);
            data.QuotaSeries = Math.Clamp(body.QuotaSeries, 0, 1000);
            data.QuotaDays = Math.Clamp(body.QuotaDays, 1, 365);
            // Die gesperrten Genres: gesaeubert -- leere und ueberlange raus, 50 je Liste
            data.BlockedGenres = (body.BlockedGenres ?? []).Select(g => g.Trim()).Where(g => g.Length is > 0 and <= 60).Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToList();
            // Only rules for known users with mode "default" or "some" are kept. A user without a
            // rule is unrestricted in ProfileRights, so any other mode is removed here.
            data.ProfileRules = (body.ProfileRules ?? new()).Where(r => known.Contains(r.Key) && r.Value.Mode is "default" or "some")
                .ToDictionary(r => r.Key, r => new ProfileRule { Mode = r.Value.Mode, Allowed = (r.Value.Allowed ?? []).Distinct().Take(100).ToList() });
            return 0;
        });
        // Runs after the update has finished, with the new keep-days value already stored.
        PurgeRejected(true);
        return NoContent();
    }

    /// <summary>
    /// User ids use the "N" format (32 hex digits, no dashes), the same format Me produces and the
    /// stored lists hold.
    /// </summary>
    private List<(string Id, string Name)> UserList()
        => _users.GetUsers().Select(u => (u.Id.ToString("N"), u.Username)).ToList();

    private Caller? Me()
    {
        // A missing or unparseable user-id claim, or a user that no longer exists, yields null,
        // which callers turn into Unauthorized.
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id)) return null;
        var u = _users.GetUserById(id);
        return u == null ? null : new Caller(id.ToString("N"), u.Username, u.HasPermission(PermissionKind.IsAdministrator));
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
        // Only the third element of Rights is used here.
        var (_, _, admin) = Rights(data, caller);
        var author = data.Items.Any(x => x.Id == id && x.UserId == caller.Id);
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
        var unknown = new { known = false };
        // Every case where no estimate can be made, including Seerr errors below, returns the same
        // { known = false } shape.
        if (!settings.Ready || !SeerrWorker.IsVideo(item) || item.Tmdb is null)
        {
            return unknown;
        }
        try
        {
            var api = new SeerrApi(settings);
            // Staffelzahl und -laufzeiten
            var info = await api.DetailsAsync(item.Type, item.Tmdb, token).ConfigureAwait(false);
            if (info is null)
            {
                return unknown;
            }
            // Schätzung: Laufzeit × Datenrate der Qualität
            var rate = GbPerHour(item.Quality);
            var basis = "Geschätzt aus Laufzeit und Qualität " + (string.IsNullOrEmpty(item.Quality) ? "1080p (keine angegeben)" : item.Quality);
            if (item.Type == "Movie")
            {
                var movieMinutes = info.Runtime;
                if (movieMinutes is null or <= 0)
                {
                    return unknown;
                }
                // Movie size is rate times runtime in hours. For example, 4k with 120 minutes
                // gives 14 × 2 = 28, which is shown as "ca. 28 GB".
                return new { known = true, total = SizeText(rate * movieMinutes.Value / 60.0), parts = Array.Empty<object>(), basis };
            }
            // Staffel-Aufstellung aus der TMDB-Liste von Seerr (alle Staffeln mit Folgenzahl)
            var title = await api.TitleAsync("Series", item.Tmdb, false, null, token).ConfigureAwait(false);
            if (title is null)
            {
                return unknown;
            }
            // Season 0 is excluded, so specials do not count toward the total.
            var seasons = title.Seasons.Where(s => s.Number > 0).ToList();
            if (seasons.Count == 0)
            {
                return unknown;
            }
            // With no quality and no runtime, each episode is 3.5 × 45 / 60 = 2.625 GB, so a
            // season of 8 episodes shows "ca. 21 GB". Seasons without an episode count add zero.
            var perEpisode = rate * (info.Runtime is > 0 ? info.Runtime.Value : 45) / 60.0; // Fallback: 45 min
            if (info.Runtime is null or <= 0)
            {
                basis += ", Folgenlänge angenommen";
            }
            return new { known = true, total = SizeText(seasons.Sum(s => s.Episodes ?? 0) * perEpisode), parts = seasons.Select(s => (object)new { s.Number, text = s.Episodes + " Folgen, " + SizeText((s.Episodes ?? 0) * perEpisode) }).ToArray(), basis };
        }
        catch (SeerrException)
        {
            return unknown;
        }
    }
}

// ---- Anfragen: Review und Korrektur ----
public class FetchBody
{
    /// <summary>
    /// Carries a TMDB id as a string from a request body.
    /// </summary>
    public string Tmdb { get; set; }
}
