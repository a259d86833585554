/*
 * Serves the wishlist API: it lists wishes, searches titles to wish for, sets a wish's status and
 * adds messages to a wish. Films and series are searched through the server's metadata providers
 * and Seerr, and artists and albums through MusicBrainz. Each endpoint first resolves the caller
 * with Me() and answers 401 if there is none. Writes go through WishlistStore.Update with a
 * private helper that changes the loaded data and reports follow-up work through an out parameter.
 * Once the update has returned, the endpoint starts that work, such as declining a Seerr request
 * or nudging the multi-instance service. Rights(data, me).Item2 gates every action on other
 * accounts' wishes.
 */
using System.Globalization;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Providers;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Wunschliste und Anforderungen: jedes Konto kann wünschen; die Administratoren lesen und antworten in derselben Liste.</summary>
public partial class WishlistController : ControllerBase {
    /// <summary>Setzt eine Meldung auf „in Arbeit“ und vermerkt die Notiz als Antwort des Verwalters.</summary>
    private static int MarkIssueWorking(List<WishIssue> list, string id, Caller me, string note)
    {
        // Only the first wish with this id is changed; an unknown id leaves the list as it was,
        // and 0 is returned either way.
        WishIssue? issue = list.Find(i => i.Id == id);
        if (issue is not null) {
            issue.Status = "working";
            issue.Action = note;
            issue.Updated = DateTime.UtcNow;
            // The note is also posted as an admin message with a trailing period, so the same text
            // appears both as the action and in the conversation.
            issue.Messages.Add(new WishMessage { Author = me.Name, FromAdmin = true, Text = note + "." });
        }
        return 0;
    }

    private static bool IsOwn(WishItem i, Caller me) => i.UserId == me.Id;

    /// <summary>
    /// A caller always sees their own wishes; with the read right (the third argument), every wish
    /// is visible.
    /// </summary>
    private static bool VisibleTo(WishItem i, Caller me, bool read) => i.UserId == me.Id | read;

    /// <summary>
    /// Release news applies only to the caller's own wishes, and only when the flag is set on them.
    /// </summary>
    private static bool WantsReleaseNews(WishItem i, Caller me) => i.UserId == me.Id && i.ReleaseNews;

    /// <summary>
    /// True when FindItem finds a match for the wish in the server library.
    /// </summary>
    private bool InLibrary(WishItem i) => FindItem(_library, i) != null;

    /// <summary>Ergänzt die Kennungen eines Suchtreffers um die fehlenden.</summary>
    private Task<Ids> ResultIdsAsync(bool series, RemoteSearchResult r, CancellationToken token)
    {
        // A result with no provider ids gives three null ids, which CompleteIdsAsync is then asked
        // to fill in.
        Dictionary<string, string> ids = r.ProviderIds ?? new Dictionary<string, string>();
        return CompleteIdsAsync(series, new Ids(ids.GetValueOrDefault("Imdb"), ids.GetValueOrDefault("Tmdb"), ids.GetValueOrDefault("Tvdb")), token);
    }

    /// <summary>Suchtreffer für die Karte, mit Bibliotheks- und Seerr-Stand.</summary>
    private object SearchView(bool series, RemoteSearchResult r, Ids ids, Dictionary<string, string> states)
    {
        // The same "Series"/"Movie" string is passed to FindInLibrary and sent to the client.
        string type = series ? "Series" : "Movie";
        // The year falls back to the premiere date. The Seerr state is looked up as "tv:" or
        // "movie:" plus the TMDb id, so a film with TMDb id 603 reads states["movie:603"]. Without
        // a TMDb id the state is null.
        return new {
            type,
            title = r.Name,
            year = r.ProductionYear ?? r.PremiereDate?.Year,
            imdb = ids.Imdb,
            tmdb = ids.Tmdb,
            tvdb = ids.Tvdb,
            poster = SmallPoster(r.ImageUrl),
            overview = r.Overview,
            inLibrary = FindInLibrary(type, ids.Imdb, ids.Tmdb),
            seerrState = ids.Tmdb == null ? null : states.GetValueOrDefault((series ? "tv:" : "movie:") + ids.Tmdb),
        };
    }

    /// <summary>Nimmt einen Wunsch auf, sofern Liste, Kontingent und Reihen-Grenze es zulassen.</summary>
    private ActionResult<object> AddWish(WishlistData data, Caller me, WishItem item, bool exempt, out bool added)
    {
        added = false;
        // The caller's own wishes are collected once and reused for the size cap, the collection
        // limit and the duplicate check.
        List<WishItem> mine = data.Items.Where(x => x.UserId == me.Id).ToList();
        // The cap counts every own wish, whatever its status.
        if (mine.Count >= MaxPerUser) {
            return BadRequest("Deine Wunschliste ist voll");
        }
        // Upgrades and season additions skip the quota; only a remaining quota of exactly 0 blocks
        // a new wish.
        if (!item.Upgrade && !item.AddSeasons && data.QuotaLeft(me.Id, exempt, item.Type, DateTime.UtcNow) == 0) {
            // The span is at least one day. Example: QuotaDays 7 with QuotaMovies 3 gives
            // "höchstens 3 Filme pro Woche", and QuotaDays 14 gives " in 14 Tagen".
            int days = Math.Max(1, data.QuotaDays);
            string count = item.Type == "Series"
                ? data.QuotaSeries + (data.QuotaSeries != 1 ? " Serien" : " Serie")
                : data.QuotaMovies + (data.QuotaMovies != 1 ? " Filme" : " Film");
            string span = days switch {
                1 => " pro Tag",
                7 => " pro Woche",
                30 => " pro Monat",
                _ => " in " + days + " Tagen",
            };
            return BadRequest("Dein Kontingent ist erreicht: höchstens " + count + span);
        }
        // Only own wishes in the same collection that are open or in progress count; CollectionMax
        // 0 turns the limit off.
        if (item.Collection is int cid && data.CollectionMax > 0
            && mine.Count(x => x.Collection == cid && x.Status is "open" or "progress") >= data.CollectionMax) {
            return BadRequest("Höchstens " + data.CollectionMax + " offene Wünsche pro Reihe");
        }
        // For season additions, a wish counts as a duplicate only while it is open or in progress
        // and shares a season. Example: an open wish for seasons {1,2} lets {3} through, but {2,3}
        // conflicts.
        WishItem? existing = mine.FirstOrDefault(x => Same(x, item)
            && (!item.AddSeasons || (x.Status is "open" or "progress" && x.Seasons.Intersect(item.Seasons).Any())));
        if (existing is not null) {
            // The 409 carries the existing wish so the client can show it, and added stays false.
            return Conflict(View(existing, false));
        }
        // The list is changed in place; added tells the caller that a wish was really appended.
        data.Items.Add(item);
        added = true;
        return View(item, false);
    }

    /// <summary>Ausgestrahlte Staffel, die noch nicht vollständig vorliegt.</summary>
    private static bool MissingSeason(SeerrTitle title, HashSet<int> complete, int n)
        => title.Seasons.Any(s => s.Number == n && s.Aired) && !complete.Contains(n);

    /// <summary>Hängt eine Nachricht an einen Wunsch; fremde Wünsche nur mit Verwalterrechten.</summary>
    private ActionResult<object> AddMessage(WishlistData data, string id, Caller me, string text, out bool linked)
    {
        linked = false;
        WishItem? item = data.Items.FirstOrDefault(x => x.Id == id);
        if (item is null) {
            return NotFound();
        }
        // Whether the message counts as from an admin depends on ownership, not role: an admin
        // writing on their own wish is treated as the owner.
        bool fromAdmin = item.UserId != me.Id;
        if (fromAdmin && !Rights(data, me).Item2) {
            return Forbid();
        }
        // At most 100 messages are kept; the oldest is dropped before the new one is added.
        if (item.Messages.Count >= 100) {
            item.Messages.RemoveAt(0);
        }
        // A wish linked to another instance marks the message as pending, and the endpoint then
        // nudges the sync service.
        linked = item.TargetInstance != null || item.OriginInstance != null;
        item.Messages.Add(new WishMessage { Author = me.Name, FromAdmin = fromAdmin, Text = text, Pending = linked });
        item.Updated = DateTime.UtcNow;
        return new { messages = Messages(item) };
    }

    private object NamedView(WishItem i, Dictionary<string, string> names, bool edit)
    {
        // The stored name is replaced by the current account name when the id is known, otherwise
        // kept; the item itself is changed, not copied.
        i.UserName = names.GetValueOrDefault(i.UserId, i.UserName);
        return View(i, edit);
    }

    /// <summary>Setzt den Status eines Wunsches; eine Ablehnung zieht eine offene Seerr-Anfrage zurück.</summary>
    private ActionResult<object> SetStatus(WishlistData data, Caller me, string id, WishItem body, out int? decline)
    {
        decline = null;
        // Changing a status needs the edit right, even for the caller's own wishes.
        if (!Rights(data, me).Item2) {
            return Forbid();
        }
        WishItem? item = data.Items.FirstOrDefault(x => x.Id == id);
        if (item is null) {
            return NotFound();
        }
        item.Status = body.Status;
        item.Reply = Clip(body.Reply, 500);
        item.HandledBy = me.Name;
        item.Updated = DateTime.UtcNow;
        // Every rejection restarts RejectedAt, and any other status clears it; PurgeRejected
        // counts its deadline from this stamp.
        item.RejectedAt = body.Status == "rejected" ? DateTime.UtcNow : null;
        item.KeepOpen = body.Status is "open" or "progress";
        if (body.Status is "rejected" or "done") {
            item.ForApproval = false;
        }
        // Only a Seerr request that is still pending and has an id is declined. The id is handed
        // out through decline so that the caller acts only after the store update.
        if (body.Status == "rejected" && item.SeerrState == "pending" && item.SeerrRequestId is int request) {
            decline = request;
        }
        return View(item, false);
    }

    /// <summary>Eintrag im öffentlichen Board, mit dem Stand aus der Download-Warteschlange.</summary>
    private static object BoardView(BoardItem i, Dictionary<string, SabItem> queue, Dictionary<string, double> speeds, bool read, bool canSwitch)
    {
        // Without a download id, or with one missing from the queue, sab is null and the stored
        // percent is used.
        SabItem? sab = i.DownloadId != null && queue.TryGetValue(i.DownloadId, out SabItem? found) ? found : null;
        double? speed = i.DownloadId != null && speeds.TryGetValue(i.DownloadId, out double value) ? value : null;
        return new {
            key = i.Key,
            title = i.Title,
            year = i.Year,
            type = i.Type,
            kind = i.Kind,
            stage = i.Stage,
            level = i.Level,
            headline = i.Headline,
            detail = PublicDetail(i),
            percent = sab is null ? i.Percent : sab.Percent,
            eta = i.Eta,
            timeLeft = sab?.TimeLeft,
            sizeLeft = sab?.SizeLeft,
            speed,
            seasons = i.Seasons,
            is4k = i.Is4k,
            user = read ? i.User : null,
            canProfile = canSwitch && MediaDownloads.Switchable(i),
            profile = canSwitch ? i.Profile : null,
        };
    }

    /// <summary>
    /// A wish is on the board when it is open and its Key is present in the board dictionary.
    /// </summary>
    private static bool OnBoard(WishItem i, Dictionary<string, BoardItem> board)
        => i.Status == "open" && board.ContainsKey(Key(i));

    /// <summary>Offene Wünsche, die schon laden, gelten als in Bearbeitung.</summary>
    private static int MarkInProgress(WishlistData d, Dictionary<string, BoardItem> board)
    {
        // Moving a wish to "progress" takes it out of the OnBoard filter, so later runs leave it
        // alone.
        foreach (WishItem h in d.Items.Where(i => OnBoard(i, board))) {
            h.Status = "progress";
            h.Updated = DateTime.UtcNow;
        }
        return 0;
    }

    private static object SaveOptions(WishlistData data, WishOptions options)
    {
        // The options are replaced as a whole, and the answer is built from
        // WishlistStore.OptionsOf rather than the raw input.
        data.Options = options;
        return OptionsView(WishlistStore.OptionsOf(data));
    }

    private static bool IsDefaultProfile(WishProfile p, WishlistData data) => p.Id == data.DefaultProfile;

    private static bool ProfileAllowed(WishProfile p, ProfileRule rule) => rule.Allowed.Contains(p.Id);

    /// <summary>Eigenes Profil, sonst das Standardprofil, sonst das erste der Liste.</summary>
    private static WishProfile? PickProfile(List<WishProfile> list, string mine, WishProfile? standard)
        => list.FirstOrDefault(p => p.Id == mine)
           ?? (standard != null && list.Contains(standard) ? standard : list.FirstOrDefault());

    /// <summary>Ausgestrahlte Staffel mit Folgen, die der Wunsch betrifft.</summary>
    private static bool WantedSeason(SeerrSeason s, WishItem item)
        => s.Aired
           && (item.Seasons.Count > 0 ? item.Seasons.Contains(s.Number) : s.Number > 0 && s.State == null)
           && s.Episodes > 0;

    /// <summary>
    /// Episodes is taken to have a value; WantedSeason's Episodes &gt; 0 test is false for null.
    /// Example: 10 episodes at 2.5 per episode gives SizeText(25).
    /// </summary>
    private static object SeasonSize(SeerrSeason s, double perEpisode)
        => new { label = "Staffel " + s.Number, size = SizeText(s.Episodes!.Value * perEpisode) };

    /// <summary>Löscht abgelehnte Wünsche nach Ablauf der Frist.</summary>
    private int PurgeRejected(WishlistData data, int days, DateTime now, List<(int, string, string)> unwatch)
    {
        // The loop runs over a snapshot, so wishes can be removed from data.Items inside it.
        foreach (WishItem item in data.Items.ToList()) {
            // A rejected wish without a stamp gets now, which starts its deadline; any other
            // status clears the stamp.
            item.RejectedAt = item.Status == "rejected" ? item.RejectedAt ?? now : null;
            // days 0 or less turns deletion off. Example: with days 30, a wish rejected 31 days
            // ago is removed.
            if (days > 0 && item.Status == "rejected" && item.RejectedAt is DateTime at && now - at >= TimeSpan.FromDays(days)) {
                data.Items.Remove(item);
                // When Forget returns a watch entry in Item1, it is collected in unwatch for the
                // caller to handle.
                if (Forget(data, item).Item1 is { } watch) {
                    unwatch.Add(watch);
                }
                SeerrLog.Add(_paths, "info", item.Title, "Abgelehnter Wunsch nach " + days + " Tagen automatisch gelöscht.");
            }
        }
        return 0;
    }

    /// <summary>Alben nur des gesuchten Künstlers; Künstler selbst immer.</summary>
    private static bool ArtistMatches(BaseItem n, string type, string? artist)
        => type == "Artist" || artist == null
           || (n is MusicAlbum album && album.AlbumArtists.Any(a => artist.Contains(a, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The library check uses the MusicBrainz id together with title and artist.
    /// </summary>
    private object MusicView(MusicHit h, string type) => new {
        type,
        title = h.Title,
        year = h.Year,
        mbid = h.Id,
        artist = h.Artist,
        poster = h.Poster,
        overview = h.Overview,
        inLibrary = FindMusic(_library, type, h.Id, h.Title, h.Artist),
    };

    /// <summary>Die eigenen Wünsche, mit Leserechten alle, neueste zuerst, mit den aktuellen Kontonamen.</summary>
    [HttpGet]
    public ActionResult<object> Get() {
        Caller? me = Me();
        if (me is null) {
            return Unauthorized();
        }
        // Rejected wishes past their deadline are purged before reading, so the list does not show
        // them.
        PurgeRejected();
        WishlistData data = WishlistStore.Read(_paths);
        (bool read, bool edit, _) = Rights(data, me);
        // Ids and Seerr's states are filled in in the background; the answer is built from the data as read.
        BackfillLater(data, i => i.Imdb is null || i.Tmdb is null || i.Poster is null);
        // The account list serves both the Seerr sync and the name lookup; ToDictionary needs the
        // account ids to be unique.
        List<(string Id, string Name)> users = UserList();
        SeerrWorker.KickSync(_paths, users, InLibrary);
        Dictionary<string, string> names = users.ToDictionary(u => u.Id, u => u.Name);
        // no-cache makes the browser revalidate instead of showing a stale list.
        Response.Headers.CacheControl = "no-cache";
        return new {
            canEdit = edit,
            options = OptionsView(WishlistStore.OptionsOf(data)),
            items = data.Items.Where(i => VisibleTo(i, me, read)).OrderByDescending(i => i.Added).Select(i => NamedView(i, names, edit)).ToList(),
        };
    }

    /// <summary>Suche: Filme und Serien über die Anbieter des Servers, Künstler und Alben über MusicBrainz.</summary>
    [HttpGet("Search")]
    public async Task<ActionResult<object>> Search([FromQuery] string? term, [FromQuery] string? type, [FromQuery] int page, CancellationToken token) {
        // A missing term becomes empty and is then rejected as too short.
        term = (term ?? string.Empty).Trim();
        // Terms outside 2 to 200 characters return an empty list without asking anyone.
        if (term.Length is < 2 or > 200) {
            return Array.Empty<object>();
        }
        bool artist = string.Equals(type, "Artist", StringComparison.OrdinalIgnoreCase);
        if (artist || string.Equals(type, "Album", StringComparison.OrdinalIgnoreCase)) {
            // Music results have just one page.
            if (page > 1) {
                return Array.Empty<object>();
            }
            return (await MusicBrainzSearch.SearchAsync(term, artist, token).ConfigureAwait(false)).Select(h => MusicView(h, artist ? "Artist" : "Album")).ToList();
        }
        // Any type other than Series, including none at all, searches films.
        bool series = string.Equals(type, "Series", StringComparison.OrdinalIgnoreCase);
        Dictionary<string, string> ids = new(StringComparer.OrdinalIgnoreCase);
        string name = term;
        int? year = null;
        var imdb = ImdbRe().Match(term);
        // With an IMDb id the search goes by id alone; otherwise a trailing year filters ("Blade Runner 2049").
        if (imdb.Success) {
            // The IMDb id is lowercased before it is passed as a provider id.
            ids["Imdb"] = imdb.Value.ToLowerInvariant();
            name = string.Empty;
        } else if (YearRe().Match(term) is { Success: true } ym) {
            year = int.Parse(ym.Groups[1].Value, CultureInfo.InvariantCulture);
            // The name keeps only the text before the year match.
            name = term[..ym.Index].Trim();
        }
        // Later pages come from Seerr's search, capped at page 50.
        if (page > 1) {
            // Pages 0 and 1 both take the provider path below; higher pages go to MoreHitsAsync.
            return await MoreHitsAsync(name, year, series, Math.Min(page, 50), token).ConfigureAwait(false);
        }
        IEnumerable<RemoteSearchResult> results;
        try {
            results = series
                ? await _providers.GetRemoteSearchResults<Series, SeriesInfo>(new RemoteSearchQuery<SeriesInfo> {
                    SearchInfo = new SeriesInfo { Name = name, Year = year, ProviderIds = ids }, IncludeDisabledProviders = true }, token).ConfigureAwait(false)
                : await _providers.GetRemoteSearchResults<Movie, MovieInfo>(new RemoteSearchQuery<MovieInfo> {
                    SearchInfo = new MovieInfo { Name = name, Year = year, ProviderIds = ids }, IncludeDisabledProviders = true }, token).ConfigureAwait(false);
        } catch (HttpRequestException) {
            // Only unreachable providers map to 502; other exceptions propagate.
            return StatusCode(502, "Metadaten-Anbieter nicht erreichbar");
        }
        // At most 20 hits, each completed once, while Seerr is asked for the states of the term.
        List<RemoteSearchResult> list = results.Take(20).ToList();
        // The Seerr lookup is started before the ids are completed, so both run at the same time.
        Task<Dictionary<string, string>> lookup = SeerrWorker.LookupAsync(_paths, name, token);
        // Task.WhenAll keeps the input order, so complete[k] belongs to list[k] in the Select
        // below.
        Ids[] complete = await Task.WhenAll(list.Select(r => ResultIdsAsync(series, r, token))).ConfigureAwait(false);
        Dictionary<string, string> states = await lookup.ConfigureAwait(false);
        return list.Select((r, k) => SearchView(series, r, complete[k], states)).ToList();
    }

    /// <summary>Setzt den Status eines Wunsches; eine abgelehnte offene Anfrage lehnt Seerr danach ab.</summary>
    [HttpPost("{id}/Status")]
    public ActionResult<object> Status([FromRoute] string id, [FromBody] WishItem body) {
        Caller? me = Me();
        if (me is null) {
            return Unauthorized();
        }
        // An unknown status is refused before the store is touched.
        if (!WishlistStore.Statuses.Contains(body.Status)) {
            return BadRequest();
        }
        int? decline = null;
        // decline is set inside the update delegate and read only after Update has returned.
        ActionResult<object> result = WishlistStore.Update(_paths, data => SetStatus(data, me, id, body, out decline));
        if (decline is int request) {
            // The Seerr decline is queued after the store change, in the name of the acting admin.
            SeerrWorker.DeclineLater(_paths, request, me.Name);
        }
        return result;
    }

    /// <summary>Eine Nachricht an einem Wunsch; ist er mit einer anderen Instanz verbunden, geht sie dorthin.</summary>
    [HttpPost("{id}/Message")]
    public ActionResult<object> Message([FromRoute] string id, [FromBody] IssueTextBody body) {
        Caller? me = Me();
        if (me is null) {
            return Unauthorized();
        }
        // Text is cut to 2000 characters; a null result is answered as an empty message.
        string? text = Clip(body.Text, 2000);
        if (text is null) {
            return BadRequest("Die Nachricht ist leer.");
        }
        bool linked = false;
        ActionResult<object> result = WishlistStore.Update(_paths, data => AddMessage(data, id, me, text, out linked));
        if (linked) {
            // The sync service is nudged only when the wish is linked to another instance, so the
            // pending message can be sent there.
            MultiWishService.Nudge();
        }
        return result;
    }
}
