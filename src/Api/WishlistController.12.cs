/*
 * Serves the wishlist and issue-report endpoints for signed-in users: listing, reporting,
 * messaging on, changing the status of and deleting issue reports, reading the caller's own
 * wishes, and searching or requesting titles on a remote instance. Most actions first resolve the
 * caller with Me() and return Unauthorized when that yields null. Management rights come from the
 * second item of Rights over the wishlist store. Issue changes run inside WishIssueStore.Update
 * callbacks whose boolean result says whether anything changed, and the endpoints turn false into
 * an Ok=false answer. Remote search and add take the master URL and key from the multi-instance
 * store and stop before any request when the key is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Querying;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

[ApiController]
[Route("BetterJellyfin/Wishlist")]
[Authorize]
public partial class WishlistController : ControllerBase
{
    /// <summary>
    /// Caps GetMine at the 300 most recently added wishes of the caller.
    /// </summary>
    private const int MaxPerUser = 300;
    private static int _backfillBusy;
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILibraryManager _library;
    private readonly IProviderManager _providers;
    private const string SwitchGone = "Dieser Titel lässt sich gerade nicht mehr umstellen.";
    private static long _lastPurge;

    public WishlistController(IApplicationPaths paths, IUserManager users, ILibraryManager library, IProviderManager providers)
    {
        _paths = paths;
        _users = users;
        _library = library;
        _providers = providers;
    }

    // Eine Meldung so, wie die Oberfläche sie zeigt. Wer gemeldet hat, sehen nur die Verwalter.
    private object IssueView(WishIssue i, bool manage)
        => new
        {
            i.Id,
            i.ItemId,
            i.PosterId,
            i.Title,
            i.Type,
            i.Kind,
            KindName = IssueKinds.GetValueOrDefault(i.Kind, i.Kind),
            i.Message,
            i.Status,
            i.Created,
            i.Updated,
            i.Action,
            i.Shared,
            UserName = manage ? i.UserName : null,
            Mine = i.UserId == Me()?.Id,
            Messages = i.Messages.Select(m => new { m.At, m.Author, m.FromAdmin, m.Text }),
        };

    [HttpGet("Issues")]
    public ActionResult<object> Issues()
    {
        var me = Me();
        if (me is null) return Unauthorized();
        // Rights returns a pair; its second item is the management flag that decides who sees
        // reporter names and who may act on other users' issues.
        var manage = Rights(WishlistStore.Read(_paths), me).Item2;
        Response.Headers.CacheControl = "no-cache";
        // The list is not narrowed to the caller, so every user sees all reports, while IssueView
        // blanks UserName for non-managers. Done issues stay only if updated within the last 14
        // days; a done issue with a null Updated fails the comparison and is dropped. Statuses
        // missing from StateOrder sort last with rank 99.
        var issues = WishIssueStore.Read(_paths)
            .Where(i => i.Status != "done" || i.Updated > DateTime.UtcNow.AddDays(-14))
            .OrderBy(i => StateOrder.IndexOf(i.Status) is var s && s < 0 ? 99 : StateOrder.IndexOf(i.Status))
            .ThenByDescending(i => i.Updated ?? i.Created)
            .Take(500)
            .Select(i => IssueView(i, manage))
            .ToList();
        // Only admins get the flag, and only when at least one Radarr or Sonarr server has
        // AnnounceMissing set.
        var announcements = me.Admin
            && ArrStore.Read(_paths).Radarr.Concat(ArrStore.Read(_paths).Sonarr).Any(s => s.AnnounceMissing);
        return new { Issues = issues, Manage = manage, Announcements = announcements };
    }

    // Melden: nur Filme und Folgen, die der Nutzer hier auch sehen darf.
    [HttpPost("Issues")]
    public ActionResult<object> Report([FromBody] IssueBody body)
    {
        var me = Me();
        // The user object is needed because the visibility check below runs against it, so an
        // unparsable id or an unknown user both end as Unauthorized.
        if (me is null || !Guid.TryParse(me.Id, out var userId) || _users.GetUserById(userId) is not { } user)
            return Unauthorized();
        var item = Guid.TryParse(body.ItemId, out var itemId) ? _library.GetItemById(itemId) : null;
        // An unparsable or unknown item id gives null, which fails the Movie-or-Episode pattern,
        // so anything but a visible movie or episode gets the same Ok=false reply.
        if (item is not (Movie or Episode) || !item.IsVisible(user, false))
            return new { Ok = false, Message = "Diesen Titel gibt es hier nicht." };
        // Unknown kinds are stored as "other" and not rejected.
        var kind = WishIssueStore.Kinds.Contains(body.Kind) ? body.Kind : "other";
        var text = (body.Message ?? string.Empty).Trim();
        if (text.Length > 1000) text = text.Substring(0, 1000);
        // An episode of series "X" with season 1, episode 5 named "Pilot" becomes "X · S01E05 ·
        // Pilot"; missing numbers print as 00. A movie gets its year in brackets only when
        // ProductionYear is set.
        var title = item is Episode episode
            ? episode.SeriesName
              + " · S" + episode.ParentIndexNumber.GetValueOrDefault().ToString("00", CultureInfo.InvariantCulture)
              + "E" + episode.IndexNumber.GetValueOrDefault().ToString("00", CultureInfo.InvariantCulture)
              + " · " + episode.Name
            : item.Name + (item.ProductionYear is int year ? " (" + year + ")" : string.Empty);
        // Records whether the item's path lies under the mirror root of the multi catalog.
        var shared = MultiMapping.IsMirrored(item.Path, MultiCatalogStore.MirrorRoot(_paths));
        var added = WishIssueStore.Update(_paths, list =>
        {
            var now = DateTime.UtcNow;
            // Item ids are stored as 32 hex digits without hyphens, and the duplicate lookup below
            // compares in that form.
            var key = itemId.ToString("N");
            // A user holds at most one open report per item: a repeat adds the text as a message,
            // ignores the new kind, and with empty text only bumps Updated. Returning false is
            // what selects the "already reported" reply.
            var open = list.FirstOrDefault(i => i.ItemId == key && i.UserId == me.Id && i.Status != "done");
            if (open is not null)
            {
                if (text.Length > 0) open.Messages.Add(new WishMessage { At = now, Author = me.Name, FromAdmin = false, Text = text });
                open.Updated = now;
                return false;
            }
            list.Add(new WishIssue
            {
                Id = Guid.NewGuid().ToString("N"),
                ItemId = key,
                PosterId = (item is Episode ep ? ep.SeriesId : item.Id).ToString("N"),
                Title = title,
                Type = item is Episode ? "Episode" : "Movie",
                Kind = kind,
                Message = text,
                Status = WishIssueStore.States[0],
                Created = now,
                Shared = shared,
                UserId = me.Id,
                UserName = me.Name,
            });
            return true;
        });
        return new
        {
            Ok = true,
            Message = added
                ? "Gemeldet. Du siehst den Stand unter Wunschliste → Probleme."
                : "Du hattest das schon gemeldet, deine Nachricht ist angehängt.",
        };
    }

    [HttpPost("Issues/{id}/Message")]
    public ActionResult<object> IssueMessage([FromRoute] string id, [FromBody] IssueTextBody body)
    {
        var me = Me();
        if (me is null) return Unauthorized();
        var manage = Rights(WishlistStore.Read(_paths), me).Item2;
        var text = (body.Text ?? string.Empty).Trim();
        // Empty or whitespace-only text is rejected before the store is touched.
        if (text.Length == 0) return new { Ok = false, Message = "Die Nachricht ist leer." };
        var done = WishIssueStore.Update(_paths, list =>
        {
            var issue = list.FirstOrDefault(i => i.Id == id);
            // Managers and the reporter may post. FromAdmin records the management flag, not the
            // Jellyfin admin flag. A missing issue and a forbidden one both get the same "no
            // longer exists" reply.
            if (issue is null || !(manage || issue.UserId == me.Id)) return false;
            var now = DateTime.UtcNow;
            issue.Messages.Add(new WishMessage { At = now, Author = me.Name, FromAdmin = manage, Text = text });
            issue.Updated = now;
            return true;
        });
        if (!done) return new { Ok = false, Message = "Diese Meldung gibt es nicht mehr." };
        return new { Ok = true };
    }

    [HttpPost("Issues/{id}/Status")]
    public ActionResult<object> IssueStatus([FromRoute] string id, [FromBody] IssueStatusBody body)
    {
        var me = Me();
        if (me is null) return Unauthorized();
        var manage = Rights(WishlistStore.Read(_paths), me).Item2;
        var status = body.Status ?? string.Empty;
        // Any status outside WishIssueStore.States is a 400, checked before the store is opened.
        if (!WishIssueStore.States.Contains(status)) return BadRequest();
        var done = WishIssueStore.Update(_paths, list =>
        {
            var issue = list.FirstOrDefault(i => i.Id == id);
            // Reporters may set any valid status on their own issues, just as managers may on all
            // of them.
            if (issue is null || !(manage || issue.UserId == me.Id)) return false;
            issue.Status = status;
            issue.Updated = DateTime.UtcNow;
            return true;
        });
        if (!done) return new { Ok = false, Message = "Das darfst du hier nicht ändern." };
        return new { Ok = true };
    }

    [HttpDelete("Issues/{id}")]
    public ActionResult<object> IssueDelete([FromRoute] string id)
    {
        var me = Me();
        if (me is null) return Unauthorized();
        var manage = Rights(WishlistStore.Read(_paths), me).Item2;
        // Ok is the Update result: false for an unknown id or when the caller is neither manager
        // nor reporter.
        return new
        {
            Ok = WishIssueStore.Update(_paths, list =>
            {
                var issue = list.FirstOrDefault(i => i.Id == id);
                if (issue is null || !(manage || issue.UserId == me.Id)) return false;
                list.Remove(issue);
                return true;
            }),
        };
    }

    // Wo der gemeldete Titel in Radarr oder Sonarr liegt: Dienst, Titel, Folge und Datei.
    private async Task<(ArrApi Api, int TitleId, int? EpisodeId, int? FileId)?> IssueTarget(WishIssue issue, CancellationToken token)
    {
        // Returns null when the stored id is not a GUID or the item is no longer in the library.
        if (!Guid.TryParse(issue.ItemId, out var itemId) || _library.GetItemById(itemId) is not { } item) return null;
        var arr = ArrStore.Read(_paths);
        if (item is Movie movie)
        {
            // Ready Radarr servers are tried in order and the first title found by TMDb id, name
            // and year wins. Its file id comes from MovieFileAsync, and the episode slot stays
            // null.
            foreach (var server in arr.Radarr.Where(s => s.Ready))
            {
                var api = new ArrApi("radarr", server);
                var title = await api.FindAsync(movie.GetProviderId(MediaBrowser.Model.Entities.MetadataProvider.Tmdb), null, movie.Name, movie.ProductionYear, token).ConfigureAwait(false);
                if (title is not null)
                    return (api, title.Id, (int?)null, await api.MovieFileAsync(title.Id, token).ConfigureAwait(false));
            }
            return null;
        }
        // Episodes need a series and both season and episode numbers; otherwise no Sonarr server
        // is asked and the result is null.
        if (item is Episode { Series: { } show } episode && episode.ParentIndexNumber is int season && episode.IndexNumber is int number)
        {
            foreach (var server in arr.Sonarr.Where(s => s.Ready))
            {
                var api = new ArrApi("sonarr", server);
                var title = await api.FindAsync(show.GetProviderId(MediaBrowser.Model.Entities.MetadataProvider.Tmdb), show.GetProviderId(MediaBrowser.Model.Entities.MetadataProvider.Tvdb), show.Name, show.ProductionYear, token).ConfigureAwait(false);
                // A series match counts only if EpisodeAsync resolves the episode, whose pair
                // supplies the episode id and the file id. On a miss the next server is tried.
                if (title is not null && await api.EpisodeAsync(title.Id, season, number, token).ConfigureAwait(false) is { } ep)
                    return (api, title.Id, ep.Item1, ep.Item2);
            }
        }
        return null;
    }

    // Meine Wünsche, jede Art, neueste zuerst.
    [HttpGet]
    public async Task<ActionResult<object>> GetMine(CancellationToken token = default)
    {
        var me = Me();
        if (me is null) return Unauthorized();
        var store = WishlistStore.Read(_paths);
        // The length check keeps wishes with an empty UserId out even when the caller's id is also
        // empty.
        var mine = store.Items
            .Where(w => w.UserId == me.Id && w.UserId.Length > 0)
            .OrderByDescending(w => w.Added)
            .Take(MaxPerUser)
            .ToList();
        Response.Headers.CacheControl = "no-cache";
        var (_, canManage) = Rights(store, me);
        // Same selection as Issues, but ties are ordered by Updated alone. A null Updated compares
        // lower than any date, so such issues come last within their status group.
        var issues = WishIssueStore.Read(_paths)
            .Where(i => i.Status != "done" || i.Updated > DateTime.UtcNow.AddDays(-14))
            .OrderBy(i => StateOrder.IndexOf(i.Status) is var s && s < 0 ? 99 : StateOrder.IndexOf(i.Status))
            .ThenByDescending(i => i.Updated)
            .Take(500)
            .Select(i => (object)IssueView(i, canManage))
            .ToList();
        var manage = canManage;
        // Unlike Issues, a non-empty WishOrder also turns announcements on for admins.
        var announcements = me.Admin
            && (MultiStore.Read(_paths).WishOrder.Count > 0
                || ArrStore.Read(_paths).Radarr.Concat(ArrStore.Read(_paths).Sonarr).Any(s => s.AnnounceMissing));
        return new
        {
            Tab = WishTab(me),
            Items = mine,
            Issues = issues,
            Manage = manage,
            Announcements = announcements,
            Genres = GenreChoices(store),
            POrder = store.ProviderOrder,
            PMovie = ProviderChoices("Movie"),
            PSeries = ProviderChoices("Series"),
            IssueCounts = IssueCounts(),
            ProblemAlerts = me.Admin && HealthStatusStore.Read(_paths).Notify && Rights(store, me).Item2,
            Stub = false,
            External = MultiWishRules.MayUseExternal(MultiStore.Read(_paths), me.Admin),
            Targets = MayChooseTarget() ? DownloadTargets() : new List<object>(),
            Approval = ApprovalMine(me, store),
        };
    }

    // Ob ich bestimmen darf, wohin mein Wunsch läuft.
    private bool MayChooseTarget()
        => !Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id)
           || !MultiAccess.Lacks(MultiStore.Read(_paths), id, "download.targets");

    // Ziele: wo Wünsche hinlaufen können. Der eigene Stack zuerst, dann die anderen.
    private List<object> DownloadTargets()
    {
        var multi = MultiStore.Read(_paths);
        var all = multi.Instances.Where(MultiWishRules.CanTarget).ToList();
        // With forwarding disallowed or no targetable instance, the list is empty, so the local
        // entry is not offered either.
        if (!MultiWishRules.MayForwardTo(multi) || all.Count == 0) return new List<object>();
        // The empty Id stands for this instance; "auto" is added only when a WishOrder exists. Two
        // targetable instances with a wish order give four entries.
        var list = new List<object> { new { Id = "", Name = "Diese Instanz" } };
        if (multi.WishOrder.Count > 0) list.Add(new { Id = "auto", Name = "Automatisch" });
        list.AddRange(all.Select(p => (object)new { p.Id, p.Name }));
        return list;
    }

    [HttpGet("Search")]
    public async Task<ActionResult<object>> Search([FromQuery] string term, [FromQuery] string type = "Movie", [FromQuery] int page = 1, CancellationToken token = default)
    {
        var me = Me();
        if (me is null) return Unauthorized();
        var multi = MultiStore.Read(_paths);
        // Wem der Vertrag drüben erlaubt, der darf hier suchen und anlegen.
        if (!MultiWishRules.MayUseExternal(multi, me.Admin)) return Forbid();
        var url = ExternalWishes.MasterUrl(multi);
        var key = ExternalWishes.MasterKey(multi);
        if (key.Length == 0) return Problem("Keine Verbindung zur Instanz, die die Suche beantwortet.");
        try
        {
            // Type and term are URL-escaped; page is passed on as given.
            using var message = new HttpRequestMessage(HttpMethod.Get, $"{url}/search?type={Uri.EscapeDataString(type)}&term={Uri.EscapeDataString(term)}&page={page}");
            // The shared key travels in a custom header, not in the URL.
            message.Headers.Add("X-Better-Jellyfin-Key", key);
            using var resp = await Http.Client.SendAsync(message, token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return Problem("Die Suche antwortet nicht.");
            // The answer must carry integer total, page and pages properties. GetProperty throws
            // when one is missing, and the catch below turns that into the "not reachable"
            // Problem.
            var body = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(token).ConfigureAwait(false));
            return new { Items = ExternalDone(body.RootElement), ServerIndex = SearchServerIndex(multi), Total = body.RootElement.GetProperty("total").GetInt32(), Page = body.RootElement.GetProperty("page").GetInt32(), Pages = body.RootElement.GetProperty("pages").GetInt32() };
        }
        catch (Exception e)
        {
            // Every failure, including cancellation through the token, is logged with the master
            // URL and reported as the same unreachable message.
            ApiHelpers.LogError($"Fernsuche ({url}): {e.Message}");
            return Problem("Der Server ist gerade nicht erreichbar.");
        }
    }

    // Aufnehmen.
    [HttpPost]
    public async Task<ActionResult<object>> Add([FromBody] WishItem wish, CancellationToken token = default)
    {
        // Trims the incoming wish fields before any check; Message is passed 1000 as an extra
        // argument.
        HttpHelpers.Trim(ref wish.Title);
        HttpHelpers.Trim(ref wish.Kind);
        HttpHelpers.Trim(ref wish.Target);
        HttpHelpers.Trim(ref wish.Esid);
        HttpHelpers.Trim(ref wish.Message, 1000);
        var multi = MultiStore.Read(_paths);
        // Wem der Vertrag drüben erlaubt, der darf hier aufnehmen.
        if (!MultiWishRules.MayUseExternal(multi, Me()?.Admin == true))
            return Problem("Fernwünsche ist ausgeschaltet.");
        // First duplicate check: any local title, read through the admin view, whose TMDb id
        // equals the wish id rejects the request.
        if (_library.GetUserRootFolder().GetChildren(MultiView.Locals(multi, LocalReader.Admin), true)
            .Any(i => i.GetProviderId(MediaBrowser.Model.Entities.MetadataProvider.Tmdb) == wish.Id))
            return Problem("Das gibt es hier schon.");
        var url = ExternalWishes.MasterUrl(multi);
        var key = ExternalWishes.MasterKey(multi);
        if (key.Length == 0) return Problem("Noch keine Verbindung.");
        var me = Me();
        // Admins read the cap with an empty name, everyone else with their user name (or empty
        // when no user). A null cap means the target instance could not be reached.
        var cap = ExternalWishes.ReadCap(_paths, wish.Instance, me?.Admin == true ? "" : me?.Name ?? "");
        if (cap is null) return Problem("Keine Verbindung zum Zielserver.");
        // Second duplicate check, over the titles visible through the cap's reader for the chosen
        // instance.
        var titles = _library.GetUserRootFolder().GetChildren(MultiView.TitleReader(multi, cap.Reader), true);
        if (titles.Any(i => i.GetProviderId(MediaBrowser.Model.Entities.MetadataProvider.Tmdb) == wish.Id))
            return Problem("Das gibt es hier schon.");
        try
        {
            // Any exception from forwarding is logged with the URL and answered with "Nicht
            // angekommen."
            return await RequestExternally(url, key, wish, token);
        }
        catch (Exception e)
        {
            ApiHelpers.LogError($"Fernwunsch ({url}): {e.Message}");
            return Problem("Nicht angekommen.");
        }
    }
}
