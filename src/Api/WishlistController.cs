/*
 * Builds the wishlist endpoints out of Seerr documents, library lookups and two plugin stores:
 * collection boxes that set each part of a TMDb collection against the library and against stored
 * wishes, collection search, cache drops, and problem reports with a message thread, a status,
 * deletion and the releases on offer. Each request reads the stores afresh through the application
 * paths, and writes to reports go through WishIssueStore.Update, which hands the stored list to a
 * lambda. Seerr calls all go through Fetch, which turns a SeerrException into null. Caller rights
 * come from Me and from Rights(...).Item2, the manage flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Globalization;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    /// <summary>
    /// Wishlist endpoints: collection boxes and problem reports.
    /// </summary>
    [ApiController]
    [Route("BetterJellyfin/Wishlist")]
    [Authorize]
    public partial class WishlistController : ControllerBase
    {
        private const int MaxPerUser = 300;

        private static int _backfillBusy;

        /// <summary>
        /// Passed to every store read and update, so each request sees the stores as they are when
        /// it runs.
        /// </summary>
        private readonly IApplicationPaths _paths;
        private readonly IUserManager _users;
        private readonly ILibraryManager _library;
        private readonly IProviderManager _providers;
        private static long _lastPurge;

        /// <summary>A collection box: the parts of a collection, the ones already in the library and
        /// the ones asked for, told apart.</summary>
        [HttpGet("Collection")]
        public async Task<ActionResult<object>> Collection(
            [FromQuery] string? itemId,
            [FromQuery] string? tmdb,
            [FromQuery] int? collection,
            CancellationToken token = default)
        {
            // Seerr must be set up and free of a pending failure; when only Ready is false,
            // FailureText is empty and Unavailable falls back to its own "not set up" text.
            if (!Services.SeerrStore.Read(_paths).Ready || !string.IsNullOrWhiteSpace(Services.SeerrApi.FailureText))
                return Unavailable(Services.SeerrApi.FailureText);

            // Either both itemId and tmdb are given (film mode) or neither is (collection mode,
            // using the collection query); itemId without tmdb, or the reverse, is a 400.
            var isFilm = !string.IsNullOrWhiteSpace(itemId);
            if (isFilm != !string.IsNullOrWhiteSpace(tmdb))
                return BadRequest();

            // A signed-in user or Seerr's own API key is enough; the credentials go only to the
            // collection fetch, while the film lookup and the view use the caller.
            var me = Me();
            var credentials = ControlCredentials();
            if (me is null && credentials is null)
                return Unauthorized();

            Jellyfin.Plugin.BetterJellyfin.Api.Seerr.Film film = null;
            if (isFilm)
            {
                // The film is read as the plugin, not as the user's linked account; a null result
                // means Seerr has no entry or the call failed.
                film = await Catalogue($"../api/v1/movie/{tmdb}", me, false, token);
                if (film is null)
                    return NotFound("Der Film steht bei Seerr nicht (mehr) in der Übersicht.");
                // In film mode the film's collection replaces any collection query value; a film
                // in no collection leaves it null, which ends in the 404 below.
                collection = film.BelongsToCollection?.Id;
            }
            // Null, zero and negative ids all end in 404.
            if (collection is null or <= 0)
                return NotFound();

            // SeerrCollections receives a fetcher that takes a collection id, a language and a
            // token, and always reads with the plugin's own Seerr access.
            var set = await Services.SeerrCollections.GetAsync(_paths, collection.Value, credentials,
                (t, lang, c) => Fetch($"../api/v1/collection/{t}?language={lang}", null, false, c), token);
            if (set is null)
                return NotFound("Diese Sammlung liefert Seerr nicht mehr.");

            // director is true only in film mode, and only when a crew member with job "Director"
            // on this film has the same id as the set's PersonId.
            return Ok(FilmsView(
                set,
                me,
                Services.WishlistStore.Read(_paths),
                isFilm ? tmdb : null,
                isFilm ? "movie" : "collection",
                isFilm && film?.Crew is not null && film.Crew.Any(c => c.Job == "Director" && c.Id == set.PersonId)));
        }

        /// <summary>Collections by name.</summary>
        [HttpGet("Collections/Search")]
        public async Task<ActionResult<object>> SearchCollections(
            [FromQuery] string? q,
            CancellationToken token = default)
        {
            if (!Services.SeerrStore.Read(_paths).Ready || !string.IsNullOrWhiteSpace(Services.SeerrApi.FailureText))
                return Unavailable(Services.SeerrApi.FailureText);

            // Null becomes empty, and a blank query returns an empty list without calling Seerr.
            q = (q ?? string.Empty).Trim();
            if (q.Length == 0)
                return Ok(new { results = new List<object>() });

            return Ok(await Services.SeerrCollections.SearchAsync(_paths, q,
                (t, lang, c) => Fetch($"../api/v1/collection/{t}?language={lang}", null, false, c), token));
        }

        /// <summary>Drops a cached person page.</summary>
        [HttpPost("Person/{person}/Refresh")]
        public ActionResult PersonRefresh([FromRoute] int person)
        {
            // Only a signed-in user may drop the cache; Seerr's API key is not accepted here.
            if (Me() is null)
                return Unauthorized();
            Services.SeerrCollections.ForgetPerson(person);
            return NoContent();
        }

        /// <summary>The parts of a collection with their library and wish state, plus the box around them.</summary>
        private object FilmsView(Services.SeerrCollection set, Caller me, Services.WishlistData data, string movieTmdb, string kind, bool director)
        {
            // Read once and reused for each part's mirror check.
            var mirrorRoot = Services.MultiCatalogStore.MirrorRoot(_paths);
            var parts = set.Parts.Select(p =>
            {
                // The library is searched by type and TMDb id; the returned id also leads through
                // LibraryItem to the file path used for the mirror check.
                var inLibrary = FindInLibrary("Movie", null, p.Tmdb);
                var path = inLibrary is null ? null : LibraryItem(inLibrary)?.Path;
                // The caller's own wish for this part; with several, the most recently added one
                // decides the shown status.
                var mine = data.Items
                    .Where(w => w.UserId == me?.Id && w.Type == "Movie" && w.Tmdb == p.Tmdb)
                    .OrderByDescending(w => w.Added)
                    .FirstOrDefault();
                // Counts every user's wishes, so a part wished by someone else still shows as
                // wished when that wish is open or in progress.
                var wished = data.Items.Any(w => w.Type == "Movie" && w.Tmdb == p.Tmdb && w.Status is "open" or "progress");
                return new
                {
                    tmdb = p.Tmdb,
                    title = p.Title,
                    year = p.Year,
                    releaseDate = p.ReleaseDate,
                    released = p.Released,
                    poster = Services.SeerrApi.PosterUrl(p.PosterPath),
                    overview = p.Overview,
                    inLibrary,
                    mirrored = inLibrary is not null && Services.MultiMapping.IsMirrored(path, mirrorRoot),
                    current = movieTmdb == p.Tmdb,
                    mine = mine?.Status,
                    wished,
                    seerrState = p.State
                };
            }).ToList();

            // left only applies to a collection box with a positive limit: with CollectionMax 5
            // and 3 open or in-progress wishes by the caller in this collection it is 2, more than
            // 5 clamps to 0, and without a limit it stays null.
            var isCollection = kind == "collection";
            int? left = null;
            if (isCollection && data.CollectionMax > 0)
                left = Math.Max(0, data.CollectionMax - data.Items.Count(w =>
                    w.UserId == me?.Id && w.Collection == set.Id && w.Status is "open" or "progress"));

            // canFetch needs an admin caller and at least one ready Radarr server; canWish needs a
            // signed-in caller allowed by the wishlist settings.
            return new
            {
                ok = true,
                kind,
                director,
                id = set.Id,
                name = set.Name,
                overview = isCollection ? set.Overview : null,
                poster = Services.SeerrApi.PosterUrl(set.PosterPath),
                backdrop = string.IsNullOrEmpty(set.BackdropPath) ? null : "https://image.tmdb.org/t/p/w780" + set.BackdropPath,
                have = parts.Count(p => p.inLibrary is not null),
                total = parts.Count,
                canWish = me is not null && data.MayWishCollections(me.Id, me.Admin),
                canFetch = me?.Admin == true && Services.ArrStore.Read(_paths).Radarr.Any(s => s.Ready),
                upcoming = data.CollectionUpcoming,
                left,
                parts
            };
        }

        /// <summary>Drops a cached collection.</summary>
        [HttpPost("Collection/{collection}/Refresh")]
        public ActionResult CollectionRefresh([FromRoute] int collection)
        {
            if (Me() is null)
                return Unauthorized();
            // The next Collection request for this id reads Seerr again.
            Services.SeerrCollections.Forget(collection);
            return NoContent();
        }

        /// <summary>
        /// kindName falls back to the raw kind when the kind has no display name, and the
        /// reporter's name is shown only to managers.
        /// </summary>
        private object IssueView(Services.WishIssue i, bool manage) => new
        {
            id = i.Id,
            itemId = i.ItemId,
            posterId = i.PosterId,
            title = i.Title,
            type = i.Type,
            kind = i.Kind,
            kindName = IssueKinds.GetValueOrDefault(i.Kind, i.Kind),
            message = i.Message,
            status = i.Status,
            created = i.Created,
            updated = i.Updated,
            action = i.Action,
            shared = i.Shared,
            userName = manage ? i.UserName : null,
            mine = i.UserId == Me()?.Id,
            messages = i.Messages.Select(m => new { at = m.At, author = m.Author, fromAdmin = m.FromAdmin, text = m.Text })
        };

        /// <summary>The reports you sent; an admin sees all of them.</summary>
        [HttpGet("Issues")]
        public ActionResult<object> Issues()
        {
            var me = Me();
            if (me is null)
                return Unauthorized();
            // Item2 of Rights is the manage flag: managers see every report, others only their
            // own.
            var manage = Rights(Services.WishlistStore.Read(_paths), me).Item2;
            // The list changes with every reply or status change, so the browser must check it
            // again before reuse.
            Response.Headers.CacheControl = "no-cache";
            // Closed reports (fixed or declined) go last; within each group the most recently
            // updated or created come first, and the list stops at 500 after sorting.
            var items = Services.WishIssueStore.Read(_paths)
                .Where(i => manage || i.UserId == me.Id)
                .OrderBy(i => i.Status is "fixed" or "declined" ? 1 : 0)
                .ThenByDescending(i => i.Updated ?? i.Created)
                .Take(500)
                .Select(i => IssueView(i, manage))
                .ToList();
            // Downloading needs a caller who may fetch releases and at least one ready Radarr or
            // Sonarr server.
            var canDownload = Replacer() is not null
                && Services.ArrStore.Read(_paths).Radarr.Concat(Services.ArrStore.Read(_paths).Sonarr).Any(s => s.Ready);
            return new { items, canManage = manage, canDownload };
        }

        /// <summary>Reports a problem with a film or an episode. A second report on the same title
        /// is appended to the open one.</summary>
        [HttpPost("Issues")]
        public ActionResult<object> Report([FromBody] IssueBody body)
        {
            var me = Me();
            // The caller's id must parse as a Guid and belong to an existing user, whose rights
            // then decide visibility.
            if (me is null || !Guid.TryParse(me.Id, out var userId) || _users.GetUserById(userId) is not { } user)
                return Unauthorized();
            // An id that is not a Guid gives null and falls through to the not-found answer, which
            // is sent with ok false rather than an error status.
            var item = Guid.TryParse(body.ItemId, out var itemId) ? _library.GetItemById(itemId) : null;
            // Only films and episodes the user can see may be reported.
            if (item is not (Movie or Episode) || !item.IsVisible(user, false))
                return new { ok = false, message = "Diesen Titel gibt es hier nicht." };
            // Unknown kinds are stored as "other".
            var kind = Services.WishIssueStore.Kinds.Contains(body.Kind) ? body.Kind : "other";
            var text = (body.Message ?? string.Empty).Trim();
            // Messages are cut to 1000 characters.
            if (text.Length > 1000)
                text = text[..1000];
            // Episodes read like "Show · S01E05 · Name", with 00 for a missing number; films read
            // like "Name (1999)", or just the name without a year.
            var title = item is Episode episode
                ? episode.SeriesName
                    + " · S" + episode.ParentIndexNumber.GetValueOrDefault().ToString("00", CultureInfo.InvariantCulture)
                    + "E" + episode.IndexNumber.GetValueOrDefault().ToString("00", CultureInfo.InvariantCulture)
                    + " · " + episode.Name
                : item.Name + (item.ProductionYear is int year ? $" ({year})" : string.Empty);
            // Marks reports on files under the mirror root.
            var shared = Services.MultiMapping.IsMirrored(item.Path, Services.MultiCatalogStore.MirrorRoot(_paths));
            // The "N" format gives 32 hex digits without dashes; this key is stored as ItemId and
            // PosterId.
            var itemKey = item.Id.ToString("N");

            // Returns true when a new report was added; one open or in-progress report per user
            // and item, so a closed one lets a fresh report start.
            var added = Services.WishIssueStore.Update<bool>(_paths, issues =>
            {
                var existing = issues.FirstOrDefault(i => i.UserId == me.Id && i.ItemId == itemKey && i.Status is "open" or "progress");
                if (existing is null)
                {
                    issues.Add(new Services.WishIssue
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        UserId = me.Id,
                        UserName = me.Name,
                        ItemId = itemKey,
                        Kind = kind,
                        Message = text,
                        Title = title,
                        Type = item is Episode ? "episode" : "movie",
                        PosterId = item.HasImage(ImageType.Primary) ? itemKey : null,
                        Shared = shared,
                        Created = DateTime.UtcNow
                    });
                    return true;
                }
                // A repeat report with no text changes nothing, yet still gets the "already
                // reported" answer; its kind is not stored.
                if (text.Length > 0)
                {
                    existing.Messages.Add(new Services.WishMessage
                    {
                        At = DateTime.UtcNow,
                        Author = me.Name,
                        FromAdmin = false,
                        Text = text
                    });
                    existing.Updated = DateTime.UtcNow;
                }
                return false;
            });
            // Admins are only notified of new reports, not of messages appended to an existing
            // one.
            if (added)
            {
                Services.PushCenter.Notify(_paths, "adminIssueReported", me.Name,
                    new Dictionary<string, string>
                    {
                        { "change", $"{title} – {IssueKinds.GetValueOrDefault(kind, kind)}{(text.Length > 0 ? $": {text}" : "")}" }
                    },
                    NullLogger.Instance);
            }
            return new
            {
                ok = true,
                message = added
                    ? "Gemeldet. Du siehst den Stand unter Wunschliste → Probleme."
                    : "Du hattest das schon gemeldet, deine Nachricht ist angehängt."
            };
        }

        /// <summary>A reply in a report's thread.</summary>
        [HttpPost("Issues/{id}/Message")]
        public ActionResult<object> IssueMessage([FromRoute] string id, [FromBody] IssueTextBody body)
        {
            var me = Me();
            if (me is null)
                return Unauthorized();
            // Managers may reply to any report, others only to their own.
            var manage = Rights(Services.WishlistStore.Read(_paths), me).Item2;
            var message = (body.Text ?? string.Empty).Trim();
            if (message.Length == 0)
                return new { ok = false, message = "Die Nachricht ist leer." };
            // A false result from Update means the report is gone or belongs to someone else; both
            // get the same answer.
            if (!Services.WishIssueStore.Update<bool>(_paths, issues =>
            {
                var i = issues.FirstOrDefault(j => j.Id == id && (manage || j.UserId == me.Id));
                if (i is null)
                    return false;
                i.Messages.Add(new Services.WishMessage
                {
                    At = DateTime.UtcNow,
                    Author = me.Name,
                    FromAdmin = i.UserId != me.Id,
                    Text = message
                });
                i.Updated = DateTime.UtcNow;
                return true;
            }))
                return new { ok = false, message = "Diese Meldung gibt es nicht mehr." };
            return new { ok = true };
        }

        /// <summary>Sets a report's state.</summary>
        [HttpPost("Issues/{id}/Status")]
        public ActionResult<object> IssueStatus([FromRoute] string id, [FromBody] IssueStatusBody body)
        {
            var me = Me();
            if (me is null)
                return Unauthorized();
            var manage = Rights(Services.WishlistStore.Read(_paths), me).Item2;
            var status = body.Status ?? string.Empty;
            // Only known states are accepted; anything else, including an empty one, is a 400.
            if (!Services.WishIssueStore.States.Contains(status))
                return BadRequest();
            if (!Services.WishIssueStore.Update<bool>(_paths, issues =>
            {
                var i = issues.FirstOrDefault(j => j.Id == id);
                // Missing reports and callers without manage rights both give the "not allowed"
                // answer.
                if (i is null || !manage)
                    return false;
                i.Status = status;
                i.Updated = DateTime.UtcNow;
                return true;
            }))
                return new { ok = false, message = "Das darfst du hier nicht ändern." };
            return new { ok = true };
        }

        /// <summary>Removes a report.</summary>
        [HttpDelete("Issues/{id}")]
        public ActionResult<object> IssueDelete([FromRoute] string id)
        {
            var me = Me();
            if (me is null)
                return Unauthorized();
            var manage = Rights(Services.WishlistStore.Read(_paths), me).Item2;
            // ok is true when at least one report was removed; non-managers can only remove their
            // own.
            return new
            {
                ok = Services.WishIssueStore.Update<bool>(_paths,
                    issues => issues.RemoveAll(i => i.Id == id && (manage || i.UserId == me.Id)) > 0)
            };
        }

        /// <summary>The caller if they may fetch a new release: with Seerr set up only its admins,
        /// otherwise the server's admins.</summary>
        private Caller Replacer()
        {
            // With Seerr set up, Seerr's admin list decides; without it, the server's admin flag
            // does.
            var me = Me();
            if (me is null)
                return null;
            if (!Services.SeerrStore.Read(_paths).Ready)
                return me.Admin ? me : null;
            return Services.SeerrWorker.IsSeerrAdmin(_paths, Services.WishlistStore.Read(_paths), me.Id) ? me : null;
        }

        private BaseItem LibraryItem(string id)
        {
            // Ids that are not Guids give null instead of an exception.
            if (!Guid.TryParse(id, out var guid))
                return null;
            return _library.GetItemById(guid);
        }

        private async Task<object> ReleasesOf(BaseItem item, int? season, bool wholeSeason, CancellationToken token)
        {
            // Release lists change quickly and must not be stored by the browser.
            Response.Headers.CacheControl = "no-store";
            return await Services.Media.MediaReleases.ItemReleasesAsync(_paths, item, season, wholeSeason, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes the release through to MediaReleases.Unblock.
        /// </summary>
        public static Services.ArrRelease Unblock(Services.ArrRelease r)
        {
            return Services.Media.MediaReleases.Unblock(r);
        }

        /// <summary>The releases on offer for a reported title.</summary>
        [HttpGet("Issues/{id}/Releases")]
        public async Task<ActionResult<object>> IssueReleases([FromRoute] string id, [FromQuery] bool season = false, CancellationToken token = default)
        {
            var me = Me();
            if (me is null)
                return Unauthorized();
            var manage = Rights(Services.WishlistStore.Read(_paths), me).Item2;
            // The same visibility rule as the list: managers reach any report, others only their
            // own.
            var issue = Services.WishIssueStore.Read(_paths)
                .FirstOrDefault(i => i.Id == id && (manage || i.UserId == me.Id));
            if (issue is null)
                return NotFound();
            var item = LibraryItem(issue.ItemId);
            if (item is null)
                return NotFound();
            // No season number is given; the season query only switches whole-season releases on.
            return Ok(await ReleasesOf(item, null, season, token));
        }

        /// <summary>The collection box without a working Seerr: 503 with the reason.</summary>
        private ObjectResult Unavailable(string failure)
            => StatusCode(503, new { ok = false, message = failure ?? "Seerr ist noch nicht eingerichtet." });

        /// <summary>Seerr's own API key in X-Api-Key: Seerr's side asking on its own behalf; else null.</summary>
        private string ControlCredentials()
        {
            // An empty header or an empty stored key gives null, so a key only counts when both
            // are set and equal.
            var key = Request.Headers["X-Api-Key"].ToString();
            var stored = Services.SeerrStore.Read(_paths).ApiKey;
            return key.Length > 0 && stored.Length > 0 && key == stored ? key : null;
        }

        /// <summary>A document of Seerr's API by a path relative to it ("../api/v1/movie/603"); as the
        /// caller's linked Seerr account when asUser is set. Null when Seerr has none or fails (the
        /// failure is then Seerr's FailureText for a while).</summary>
        private async Task<System.Text.Json.JsonElement?> Fetch(string path, Caller me, bool asUser, CancellationToken token)
        {
            // The Seerr user id is sent only when asUser is set, the caller is known and their
            // link is by id; otherwise Seerr is asked as the plugin.
            int? seerrUser = asUser && me is not null && Services.WishlistStore.Read(_paths).SeerrAccess.TryGetValue(me.Id, out var link) && link.ById ? link.SeerrId : null;
            try
            {
                // A client is built from the current settings on each call; only SeerrException is
                // caught, so other errors reach the caller.
                return await new Services.SeerrApi(Services.SeerrStore.Read(_paths)).DocumentAsync(path, seerrUser, token).ConfigureAwait(false);
            }
            catch (Services.SeerrException)
            {
                return null;
            }
        }

        /// <summary>A film's entry in Seerr's catalogue: its collection and crew.</summary>
        private async Task<Seerr.Film> Catalogue(string path, Caller me, bool asUser, CancellationToken token)
            => await Fetch(path, me, asUser, token) is { } doc ? System.Text.Json.JsonSerializer.Deserialize<Seerr.Film>(doc, System.Text.Json.JsonSerializerOptions.Web) : null;
    }

    namespace Seerr
    {
        /// <summary>A film as Seerr's movie route gives it, as far as the collection box reads it.</summary>
        public sealed class Film
        {
            public int Id { get; set; }
            public string Title { get; set; }
            /// <summary>
            /// Seerr calls the film's collection "collection".
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("collection")]
            public FilmCollection BelongsToCollection { get; set; }
            public FilmCredits Credits { get; set; }
            /// <summary>
            /// Shortcut to the crew under credits; null when credits are missing, and it is left
            /// out of JSON.
            /// </summary>
            [System.Text.Json.Serialization.JsonIgnore]
            public List<FilmCrew> Crew => Credits?.Crew;
        }

        /// <summary>
        /// The film's collection; the collection box reads only its id.
        /// </summary>
        public sealed class FilmCollection
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Holds the crew list under the film's credits.
        /// </summary>
        public sealed class FilmCredits
        {
            public List<FilmCrew> Crew { get; set; }
        }

        /// <summary>
        /// A crew entry; the director check compares its Job and Id.
        /// </summary>
        public sealed class FilmCrew
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Job { get; set; }
        }
    }
}
