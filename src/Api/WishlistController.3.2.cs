/*
 * Serves the caller's wishlist profiles, release notifications and size estimates, plus admin-only
 * endpoints that set global profiles and access rights. Reads go through WishlistStore.Read; every
 * change runs inside a WishlistStore.Update callback, whose return value becomes the response.
 * ProfileRights decides which profiles a user may pick and in which mode, and MyProfilesView,
 * SetMyProfiles and ApplyProfile all build on that result. Each endpoint without the elevation
 * policy first resolves the caller with Me and answers Unauthorized when that yields null.
 */
using Jellyfin.Data;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class WishlistController : ControllerBase
{
    // Was DIESER nicht-Leser tatsaechlich nutzen darf. Der globale
    // Frontend-Zustand steuert auch die Konfigurationsseite, darum die
    // Ansicht zusaetzlich unter einem eigenen Endpunkt.
    //
    // Modus und Liste reisen als Paar: ohne das schreibt der Client den
    // Effektiv-Modus zurueck und die persoenliche Wahl wird zur
    // dauerhaften Regel.
    private static (string Mode, List<WishProfile> Profiles, WishProfile? Default) ProfileRights(WishlistData data, Caller me)
    {
        // Null when no profile carries the IsStandard flag.
        var standard = data.Profiles.FirstOrDefault(p => p.IsStandard);
        var mine = OwnProfiles(data, me);
        // The caller's stored preferred profile id, or null when none was saved.
        var current = data.UserDefaultProfile.TryGetValue(me.Id, out var cur) ? cur : null;

        // Admins, users without a rule, and users whose rule mode is neither "default" nor "some"
        // get free mode: all global profiles plus their own.
        if (me.Admin || !data.ProfileRules.TryGetValue(me.Id, out var rule)
             || (rule.Mode is not ("default" or "some")))
        {
            var all = data.Profiles.Concat(mine).ToList();
            // In free mode a stored choice that is no longer listed falls back to the standard
            // profile.
            return ("free", all, all.FirstOrDefault(p => p.Id == current) ?? standard);
        }

        // Only "some" draws a pool from the Allowed ids; "default" leaves the pool empty.
        var pool = rule.Mode == "some"
            ? data.Profiles.Where(p => rule.Allowed.Contains(p.Id)).ToList()
            : new List<WishProfile>();
        // With an empty pool only the standard profile is offered, or nothing if there is none.
        // For example, "some" with Allowed ids that match no existing profile yields just the
        // standard profile.
        var shown = pool.Count > 0 ? pool : (standard == null ? new List<WishProfile>() : new() { standard });
        var profiles = shown.Concat(mine).ToList();
        // The reported mode is "some" when an allowed pool or own profiles exist, otherwise
        // "default". Unlike free mode, there is no fallback here, so an unlisted stored choice
        // gives a null default.
        return (pool.Count > 0 || mine.Count > 0 ? "some" : "default",
            profiles, profiles.FirstOrDefault(p => p.Id == current));
    }

    // Bereinigt eine eingesandte Profilliste; Ausweitung bei denen, die es
    // koennen, erfolgte bereits beim Lesen.
    private static List<WishProfile> CleanProfiles(List<WishProfile>? list, WishOptions options, IEnumerable<string> taken)
    {
        // The reserved ids seed the set, so a submitted id that collides with them or with an
        // earlier entry is replaced.
        var ids = taken.ToHashSet();
        var profiles = new List<WishProfile>();
        // A null list counts as empty. The cap of 50 applies before blank names are skipped, so
        // fewer than 50 profiles may survive.
        foreach (var p in (list ?? new List<WishProfile>()).Take(50))
        {
            // Entries whose clipped name is blank are dropped entirely.
            var name = Clip(p.Name, 40);
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            // Eine neue Id legt der Server an: so kann niemand ein Profil
            // mit der Standard-Kennung oder einer fremden Id anlegen.
            var id = string.IsNullOrWhiteSpace(p.Id) || p.Id.Length > 40 || !ids.Add(p.Id)
                ? Guid.NewGuid().ToString("N") : p.Id;
            // Example: two entries both with id "x" give the first "x" and the second a fresh
            // 32-character hex Guid, because ids.Add returns false the second time.
            profiles.Add(new WishProfile
            {
                Id = id,
                Name = name,
                Quality = WishlistStore.CleanOne(p.Quality, options.Qualities),
                Languages = WishlistStore.CleanMany(p.Languages, options.Languages),
                Audio = WishlistStore.CleanMany(p.Audio, options.Audio),
                Video = WishlistStore.CleanMany(p.Video, options.Video),
            });
        }
        return profiles;
    }

    // Die Profile sind Server-Zustand und reisen durch den globalen Vertrag
    // mit dem Frontend. Darum hat jeder Nutzer einen eigenen Endpunkt: die
    // Konfigurationsseite denkt vom globalen Zustand aus und bekaeme
    // sonst jedes Mal das eigene Profil des Admins mitgeliefert.
    private static object MyProfilesView(WishlistData data, Caller me)
    {
        // `fleet` is whatever ProfileRights allows beyond the caller's own profiles.
        var (mode, profiles, current) = ProfileRights(data, me);
        var mine = OwnProfiles(data, me);
        return new
        {
            canCreate = CanCreateProfiles(data, me),
            profiles = mine.Select(ProfileView).ToList(),
            fleet = profiles.Except(mine).Select(ProfileView).ToList(),
            current = current?.Id,
            mode,
            options = OptionsView(WishlistStore.OptionsOf(data)),
        };
    }

    [HttpGet("MyProfiles")]
    public ActionResult<object> GetMyProfiles()
    {
        // Null when the user-id claim is missing or unparsable, or the user no longer exists.
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }
        return MyProfilesView(WishlistStore.Read(_paths), me);
    }

    [HttpPost("MyProfiles")]
    public ActionResult<object> SetMyProfiles([FromBody] WishlistData body)
    {
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }
        // The response is built from the data as mutated inside the same update.
        return WishlistStore.Update<object>(_paths, data =>
        {
            // Users who may not create profiles leave their stored own profiles untouched but can
            // still set a preferred profile.
            if (CanCreateProfiles(data, me))
            {
                // Global profile ids are reserved, so own profiles can never shadow a global one.
                var profiles = CleanProfiles(body.Profiles, WishlistStore.OptionsOf(data),
                    data.Profiles.Select(p => p.Id));
                // An empty cleaned list removes the user's entry instead of storing an empty list.
                if (profiles.Count > 0)
                {
                    data.UserProfiles[me.Id] = profiles;
                }
                else
                {
                    data.UserProfiles.Remove(me.Id);
                }
            }
            // Die bevorzugte Wahl nur, wenn sie es gerade gibt.
            var chosen = body.DefaultProfile;
            // This check runs after own profiles are replaced, so a choice pointing at a
            // just-deleted own profile is cleared. A cleared choice makes ProfileRights fall back
            // to the standard profile in free mode and to none otherwise.
            if (chosen != null && ProfileRights(data, me).Profiles.Any(p => p.Id == chosen))
            {
                data.UserDefaultProfile[me.Id] = chosen;
            }
            else
            {
                data.UserDefaultProfile.Remove(me.Id);
            }
            return MyProfilesView(data, me);
        });
    }

    [HttpPost("{id}/NotifyRelease")]
    public ActionResult SetNotifyRelease([FromRoute] string id, [FromQuery] bool on)
    {
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }
        return WishlistStore.Update<ActionResult>(_paths, data =>
        {
            // Matching on the caller's id means another user's wish answers NotFound.
            var item = data.Items.FirstOrDefault(x => x.Id == id && x.UserId == me.Id);
            if (item == null)
            {
                return NotFound();
            }
            // ReleaseNews only reports items where this flag is set.
            item.NotifyRelease = on;
            return NoContent();
        });
    }

    [HttpGet("ReleaseNews")]
    public ActionResult<object> ReleaseNews()
    {
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }
        // Dieser Endpunkt liest nur, darum schreibt er auch nicht.
        Response.Headers.CacheControl = "no-store";
        // Only the caller's completed items that are flagged as news and opted in to notification.
        var news = WishlistStore.Read(_paths).Items
            .Where(i => i.UserId == me.Id && i.ReleaseNews && i.Status == "complete" && i.NotifyRelease)
            .Select(i => new { id = i.Id, title = i.Title });
        return news.ToList<object>();
    }

    [HttpPost("ReleaseNews/Seen")]
    public ActionResult ReleaseNewsSeen()
    {
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }
        WishlistStore.Update(_paths, data =>
        {
            // Clears the news flag on all the caller's items, including those with notification
            // turned off.
            foreach (var i in data.Items.Where(i => i.UserId == me.Id)) i.ReleaseNews = false;
            // The return value is unused; Update just needs a result.
            return 0;
        });
        return NoContent();
    }

    /// <summary>
    /// Any unmatched quality, including 1080p, uses 3.5 GB per hour.
    /// </summary>
    private static double GbPerHour(string quality) => quality switch
    {
        "720p" => 1.2,
        "4k" => 14.0,
        "4khdr" => 18.0,
        "3d" => 6.0,
        _ => 3.5, // 1080p
    };
    /// <summary>
    /// German formatting: 12.34 gives "ca. 12,3 GB"; 250.4 gives "ca. 250 GB".
    /// </summary>
    private static string SizeText(double gb) =>
        "ca. " + (gb >= 100 ? Math.Round(gb).ToString("0", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))
                            : gb.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))) + " GB";

    [HttpGet("{id}/Size")]
    public async Task<ActionResult<object>> Size([FromRoute] string id, CancellationToken token = default)
    {
        var me = Me();
        if (me == null)
        {
            return Unauthorized();
        }
        // The lookup is limited to the caller's own wishes.
        var item = WishlistStore.Read(_paths).Items.FirstOrDefault(i => i.Id == id && i.UserId == me.Id);
        if (item == null)
        {
            return NotFound();
        }
        // Non-video types and missing or non-numeric TMDB ids give a null size with status 200
        // rather than an error.
        if ((item.Type != "Movie" && item.Type != "Series") || item.Tmdb == null || !int.TryParse(item.Tmdb, out var tmdb))
        {
            return Ok(new { size = (string?)null });
        }
        var kind = item.Type == "Series" ? "tv" : "movie";
        try
        {
            // Without an access entry no Seerr lookup is possible, so the size stays null.
            var access = await _seerr.AccessOf(item.UserId, token).ConfigureAwait(false);
            if (access == null)
            {
                return Ok(new { size = (string?)null });
            }
            var detail = await _seerr.DetailOf(access.SeerrId, kind, tmdb, token).ConfigureAwait(false);
            // Filme liegen in `runtime`, Serien in `episodeRuntime` (Minuten je Folge).
            var minutes = detail.Runtime > 0 ? detail.Runtime : detail.EpisodeRuntime;
            if (minutes <= 0)
            {
                return Ok(new { size = (string?)null });
            }
            // Example: a series with seasons of 10 and 8 episodes, 45 minutes each, in "4k": 18 ×
            // 45 / 60 × 14 = 189, shown as "ca. 189 GB". Null seasons make gb null.
            var gb = item.Type == "Series"
                ? detail.Seasons?.Sum(s => s.EpisodeCount) * minutes / 60.0 * GbPerHour(item.Quality)
                : minutes / 60.0 * GbPerHour(item.Quality);
            return Ok(new { size = gb == null ? null : SizeText(gb.Value) });
        }
        catch (Exception e)
        {
            // Any failure, cancellation included, is logged at information level and reported as a
            // null size.
            _log.LogInformation("BetterJellyfin: Groesse zu Wunsch {Id} nicht ermittelbar: {Message}", id, e.Message);
            return Ok(new { size = (string?)null });
        }
    }

    private static void ApplyProfile(WishItem item, (string Mode, List<WishProfile> Profiles, WishProfile? Default) rights, string? wanted)
    {
        // Non-video items keep their settings unchanged.
        if (!SeerrWorker.IsVideo(item)) return;
        // Free mode records only the profile id and keeps the item's own quality and lists; an
        // unlisted id clears it.
        if (rights.Mode == "free")
        {
            item.ProfileId = rights.Profiles.Any(p => p.Id == wanted) ? wanted : null;
            return;
        }
        // Restricted modes fall back to the default and copy its settings into new lists. Without
        // a profile, quality becomes null and the lists become empty.
        var profile = rights.Profiles.FirstOrDefault(p => p.Id == wanted) ?? rights.Default;
        item.ProfileId = profile?.Id;
        item.Quality = profile?.Quality;
        item.Languages = profile?.Languages?.ToList() ?? new List<string>();
        item.Audio = profile?.Audio?.ToList() ?? new List<string>();
        item.Video = profile?.Video?.ToList() ?? new List<string>();
    }

    [HttpPost("Profiles")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SetProfiles([FromBody] WishlistData body)
        => WishlistStore.Update(_paths, data =>
        {
            var options = WishlistStore.OptionsOf(data);
            // Only the standard id is reserved here, so a submitted profile using it gets a new
            // id.
            data.Profiles = CleanProfiles(body.Profiles, options, new[] { WishlistData.StandardProfileId });
            // The default must match a cleaned profile id or the standard id. A submitted default
            // whose profile was given a new id is therefore dropped.
            data.GlobalDefaultProfile = body.DefaultProfile != null
                && (data.Profiles.Any(p => p.Id == body.DefaultProfile)
                    || body.DefaultProfile == WishlistData.StandardProfileId)
                    ? body.DefaultProfile : null;
            return (ActionResult<object>)NoContent();
        });

    // Leser, Bearbeiter, Weiterleiter und Profilregeln setzt nur der Betreiber.
    // Wer weiterleitet, liest auch; wer bearbeitet, leitet auch weiter.
    [HttpPost("Access")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult SetAccess([FromBody] WishlistData body)
    {
        // Ids use the "N" format, matching the keys Me produces.
        var known = _users.GetUsers().Select(u => u.Id.ToString("N")).ToHashSet();
        // Roles cascade: editors join forwarders and forwarders join readers. Example: editors
        // [A], forwarders [B] and no readers give forwarders [B, A] and readers [B, A]. Unknown
        // ids are dropped.
        var editors = (body.Editors ?? new List<string>()).Where(known.Contains).Distinct().ToList();
        var forwarders = (body.Forwarders ?? new List<string>()).Concat(editors).Where(known.Contains).Distinct().ToList();
        var readers = (body.Readers ?? new List<string>()).Concat(forwarders).Where(known.Contains).Distinct().ToList();
        WishlistStore.Update(_paths, data =>
        {
            data.Readers = readers;
            data.Editors = editors;
            data.Forwarders = forwarders;
            data.ForwardOwn = body.ForwardOwn;
            // Zero through ten years of days.
            data.RejectedKeepDays = Math.Clamp(body.RejectedKeepDays, 0, 3650);
            data.ProfileCreators = (body.ProfileCreators ?? new List<string>()).Where(known.Contains).Distinct().ToList();
            data.ProgressViewers = (body.ProgressViewers ?? new List<string>()).Where(known.Contains).Distinct().ToList();
            // Between one hour and one week.
            data.ReleaseCheckHours = Math.Clamp(body.ReleaseCheckHours, 1, 168);
            // Rules for unknown users or with other modes are dropped. Allowed is deduplicated and
            // capped at 100 but not checked against existing profiles; ProfileRights filters it
            // when reading.
            data.ProfileRules = (body.ProfileRules ?? new Dictionary<string, ProfileRule>())
                .Where(r => known.Contains(r.Key) && r.Value.Mode is "default" or "some")
                .ToDictionary(r => r.Key, r => new ProfileRule
                {
                    Mode = r.Value.Mode,
                    Allowed = (r.Value.Allowed ?? new List<string>()).Distinct().Take(100).ToList(),
                });
            return 0;
        });
        // Called only after the store update has returned.
        PurgeRejected(true);
        return NoContent();
    }

    private List<(string Id, string Name)> UserList() =>
        _users.GetUsers().Select(u => (u.Id.ToString("N"), u.Username)).ToList();

    private Caller? Me()
    {
        // Returns null when the claim is missing or not a Guid.
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id)) return null;
        var u = _users.GetUserById(id);
        if (u == null) return null;
        // The "N" format gives 32 hex digits without hyphens, the key form used throughout the
        // stored data.
        return new Caller(id.ToString("N"), u.Username, u.HasPermission(Jellyfin.Database.Implementations.Enums.PermissionKind.IsAdministrator));
    }

    // Vergisst einen Wunsch gegenueber Seerr: liefert, was dort noch abzumelden ist,
    // und merkt sich dessen Anfrage als ignoriert, sobald kein anderer Wunsch sie traegt.
    // Eine noch offene Anfrage kommt zusaetzlich zurueck.
    private static ((int UserId, string Endpoint, string Tmdb)?, int?) Forget(WishlistData data, WishItem item)
    {
        (int UserId, string Endpoint, string Tmdb)? subject = null;
        int? pending = null;
        // A Seerr subject exists only for watched items with a TMDB id whose owner has a Seerr
        // access entry.
        if (item.SeerrWatch && item.Tmdb != null && data.SeerrAccess.TryGetValue(item.UserId, out var access))
        {
            subject = (access.SeerrId, item.Type == "Series" ? "tv" : "movie", item.Tmdb);
        }
        // The check also matches the item itself, so the request is only recorded once the item is
        // no longer in Items.
        if (item.SeerrRequestId is int request && !data.Items.Any(x => x.SeerrRequestId == request))
        {
            if (!data.SeerrIgnored.Contains(request)) data.SeerrIgnored.Add(request);
            // The list holds at most 1000 ids; the oldest entry is dropped first.
            if (data.SeerrIgnored.Count > 1000) data.SeerrIgnored.RemoveAt(0);
            // A pending request is returned only when no other wish still carries it.
            if (item.SeerrState == "pending") pending = request;
        }
        return (subject, pending);
    }
}
