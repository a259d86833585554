using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Alles, was mit Seerr zusammenhängt: die Verbindung einrichten und prüfen, Wünsche an Seerr senden, zur Freigabe weitergeben und den Stand abgleichen.
/// </summary>
[ApiController]
[Route("BetterJellyfin/Seerr")]
[Authorize]
public class SeerrController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILibraryManager _library;
    /// <summary>
    /// Baut den Controller mit den Diensten, die er braucht. Jellyfin reicht sie von selbst durch.
    /// </summary>
    /// <param name="paths">Wo die Plugin-Daten liegen.</param>
    /// <param name="users">Jellyfins Nutzerverwaltung.</param>
    /// <param name="library">Die Jellyfin-Bibliothek.</param>
    public SeerrController(IApplicationPaths paths, IUserManager users, ILibraryManager library)
    {
        _paths = paths;
        _users = users;
        _library = library;
    }

    /// <summary>
    /// Was der eingeloggte Nutzer zum Button in der Seitenleiste braucht: ob Seerr eingerichtet ist und wohin der Knopf führt. Darf jeder lesen, der Schlüssel bleibt verborgen.
    /// </summary>
    [HttpGet("Info")]
    public ActionResult<object> Info()
    {
        var settings = SeerrStore.Read(_paths);
        // The button is active only when the connection is ready and the caller may edit wishes.
        // openUrl is handed out only in that case.
        var active = settings.Ready && Editor() != null;
        Response.Headers.CacheControl = "no-cache";

        var data = WishlistStore.Read(_paths);
        var idRaw = User.FindFirst("Jellyfin-UserId")?.Value;
        // Ids are compared in "N" format, 32 hex digits without dashes, which is the form the
        // wish-list sets use as keys.
        var key = Guid.TryParse(idRaw, out var idGuid) ? idGuid.ToString("N") : string.Empty;

        return new
        {
            ready = settings.Ready,
            active,
            openUrl = active ? settings.Url : null,
            self = settings.Ready ? Self() : null,
            forwarder = Editor() != null || data.Forwarders.Contains(key),
            forwardOwn = data.ForwardOwn
        };
    }

    /// <summary>
    /// Die Verbindung, wie die Einstellungsseite sie holt: Adresse, Haken, Rang-Regeln — ohne den Schlüssel.
    /// </summary>
    [HttpGet("Settings")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> GetSettings()
    {
        var settings = SeerrStore.Read(_paths);
        Response.Headers.CacheControl = "no-cache";
        return new
        {
            url = settings.Url,
            hasKey = settings.ApiKey.Length > 0,
            autoSend = settings.AutoSend,
            use4k = settings.Use4k,
            import = settings.Import,
            syncWatchlist = settings.SyncWatchlist,
            usePermissions = settings.UsePermissions,
            profiles = settings.Profiles.Select(r => new { quality = r.Quality, kind = r.Kind, serverId = r.ServerId, profileId = r.ProfileId, is4k = r.Is4k })
        };
    }

    /// <summary>
    /// Speichert Adresse, API-Schlüssel, die Haken und die Rang-Regeln. Ein leeres Schlüsselfeld lässt den gespeicherten Schlüssel stehen.
    /// </summary>
    [HttpPost("Settings")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult SaveSettings([FromBody] SeerrSettingsBody body)
    {
        var url = (body.Url ?? SeerrStore.Read(_paths).Url).Trim().TrimEnd('/');
        if (url.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase)) url = url[..^"/api/v1".Length];

        // An empty address passes and is saved as empty. Any other value must be an absolute http
        // or https URI, or nothing is written.
        if (url.Length > 0 && (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)))
            return BadRequest("Die Adresse muss mit http:// oder https:// beginnen.");

        // The settings are read again here because the read above only supplies a default for the
        // address. All fields are then overwritten on this fresh copy.
        var settings = SeerrStore.Read(_paths);
        settings.Url = url;
        // The checkboxes are always taken from the body, so leaving a field out of the body saves
        // it as false.
        settings.AutoSend = body.AutoSend;
        settings.Use4k = body.Use4k;
        settings.Import = body.Import;
        settings.SyncWatchlist = body.SyncWatchlist;
        settings.UsePermissions = body.UsePermissions;
        // A null list leaves the stored rules untouched, while an empty list clears them. A null
        // Quality is grouped as an empty string, the first rule per quality and service wins, and
        // at most 200 are kept.
        if (body.Profiles != null)
        {
            // Nur gültige Regeln für Radarr oder Sonarr, je Qualität und Dienst eine.
            settings.Profiles = body.Profiles
                .Where(r => r.Kind is "radarr" or "sonarr" && r.ServerId >= 0 && r.ProfileId > 0 && (r.Quality?.Length ?? 0) <= 40)
                .GroupBy(r => (r.Quality ?? string.Empty, r.Kind))
                .Select(g => g.First())
                .Take(200)
                .ToList();
        }
        // Ein leerer Schlüssel wird nicht gespeichert, der bisherige bleibt.
        if (body.ClearKey) settings.ApiKey = string.Empty;
        else if (!string.IsNullOrWhiteSpace(body.ApiKey)) settings.ApiKey = body.ApiKey.Trim();
        // The write happens only after the address check has passed, so a rejected address changes
        // nothing.
        SeerrStore.Write(_paths, settings);
        return NoContent();
    }

    /// <summary>
    /// Prüft die gespeicherte Verbindung und zeigt, welche Jellyfin-Nutzer in Seerr verknüpft sind.
    /// </summary>
    [HttpPost("Test")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Test(CancellationToken token = default)
    {
        var settings = SeerrStore.Read(_paths);
        // A missing address or key is answered with ok = false and a message, not an HTTP error,
        // so the settings page can show the text.
        if (!settings.Ready) return new { ok = false, message = "Adresse und API-Schlüssel fehlen noch." };

        try
        {
            var api = new SeerrApi(settings);
            var check = await api.CheckAsync(token).ConfigureAwait(false);
            // Ids use "N" format to match the keys that LinkUsersAsync returns. Names are sorted
            // case-insensitively so the linked and unlinked lists read alphabetically.
            var users = _users.GetUsers().Select(u => (id: u.Id.ToString("N"), name: u.Username))
                .OrderBy(u => u.name, StringComparer.OrdinalIgnoreCase).ToList();
            // A Jellyfin user counts as linked only if their id appears as a key in the result.
            // Everyone else lands in the unlinked list.
            var links = await api.LinkUsersAsync(users, token).ConfigureAwait(false);
            return new
            {
                ok = true,
                appVersion = check.Item1,
                userCount = check.Item2,
                linked = users.Where(u => links.ContainsKey(u.id)).Select(u => u.name).ToList(),
                unlinked = users.Where(u => !links.ContainsKey(u.id)).Select(u => u.name).ToList(),
                has4k = new
                {
                    movie = await api.Has4kServerAsync("radarr", token).ConfigureAwait(false),
                    series = await api.Has4kServerAsync("sonarr", token).ConfigureAwait(false),
                    movieUsed = await api.SearchOffAsync("radarr", token).ConfigureAwait(false),
                    seriesUsed = await api.SearchOffAsync("sonarr", token).ConfigureAwait(false)
                }
            };
        }
        catch (SeerrException ex)
        {
            return new { ok = false, message = ex.Message };
        }
    }

    /// <summary>
    /// Was gerade zwischen Seerr und Radarr oder Sonarr vorgeht, plus die letzten Protokolleinträge. Die Einstellungsseite zeigt es zur Diagnose.
    /// </summary>
    [HttpGet("Activity")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Activity(CancellationToken token = default)
    {
        Response.Headers.CacheControl = "no-cache";
        var settings = SeerrStore.Read(_paths);
        // The log is read before the readiness check, so entries still show when the connection is
        // not set up. Only the first 60 entries are returned.
        var log = SeerrLog.Read(_paths).Take(60).Select(e => new { at = e.At, level = e.Level, title = e.Title, message = e.Message }).ToList();
        if (!settings.Ready) return new { ready = false, ok = false, log };

        // A null error means the lookup succeeded; ok is derived from that alone.
        var (error, items) = await SeerrWorker.ActivityAsync(_paths, settings, token).ConfigureAwait(false);
        return new
        {
            ready = true,
            ok = error == null,
            message = error,
            running = items.Select(r => new { id = r.Wish.Id, title = r.Wish.Title, type = r.Wish.Type, year = r.Wish.Year, name = r.Wish.UserName, state = r.State, is4k = r.Wish.Seerr4k, requestId = r.Wish.SeerrRequestId, seasons = r.Wish.Seasons, noServer = r.NoServer, percent = r.Progress?.Percent, eta = r.Progress?.Eta, count = r.Progress?.Count }).ToList(),
            log
        };
    }

    /// <summary>
    /// Die fertigen Dienste und ihre Profile, damit man sie den Rang-Regeln zuordnen kann. Listet nur, was schon eingerichtet ist — anlegen geht in Seerr.
    /// </summary>
    [HttpGet("Services")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Services(CancellationToken token = default)
    {
        var settings = SeerrStore.Read(_paths);
        // Unlike Test, a missing connection is answered here with an HTTP 400.
        if (!settings.Ready) return BadRequest("Adresse und API-Schlüssel fehlen noch.");

        try
        {
            // Movies and series are two separate calls. If either throws, both lists come back
            // empty with ok = false.
            return new
            {
                ok = true,
                movie = (await new SeerrApi(settings).ServicesAsync("radarr", token).ConfigureAwait(false)).Select(s => new { id = s.Id, name = s.Name, is4k = s.Is4k, isDefault = s.IsDefault, activeProfile = s.ActiveProfile, profiles = s.Profiles.Select(p => new { id = p.Id, name = p.Name }) }),
                series = (await new SeerrApi(settings).ServicesAsync("sonarr", token).ConfigureAwait(false)).Select(s => new { id = s.Id, name = s.Name, is4k = s.Is4k, isDefault = s.IsDefault, activeProfile = s.ActiveProfile, profiles = s.Profiles.Select(p => new { id = p.Id, name = p.Name }) })
            };
        }
        catch (SeerrException ex)
        {
            return new { ok = false, message = ex.Message, movie = Array.Empty<object>(), series = Array.Empty<object>() };
        }
    }

    /// <summary>
    /// Wie der Titel bei Seerr steht. Ohne Verbindung, bei ungültigen Angaben oder einem Fehler kommt nur found = false zurück.
    /// </summary>
    /// <param name="type">„Movie“ oder „Series“.</param>
    /// <param name="tmdb">Die TMDB-Nummer des Titels.</param>
    [HttpGet("Title")]
    public async Task<ActionResult<object>> Title([FromQuery] string type, [FromQuery] string tmdb, CancellationToken token = default)
    {
        var settings = SeerrStore.Read(_paths);
        // tmdb must parse as a positive integer. It is passed on in invariant form, so "0042" goes
        // out as "42".
        if (!settings.Ready || type is not ("Movie" or "Series") || !int.TryParse(tmdb, out var nr) || nr <= 0) return new { found = false };

        try
        {
            var title = await new SeerrApi(settings).TitleAsync(type, nr.ToString(System.Globalization.CultureInfo.InvariantCulture), false, null, token: token).ConfigureAwait(false);
            if (title == null) return new { found = false };

            // Bei einer Serie zählt auch, welche Staffeln Jellyfin schon vollständig hat.
            return new
            {
                found = true,
                state = title.Info.State,
                seasons = SeasonView(title, type == "Series" ? WishDone.CompleteSeasons(_library, tmdb, title.Seasons) : null)
            };
        }
        catch (SeerrException) { return new { found = false }; }
    }

    /// <summary>
    /// Weitere Angaben zum Titel aus Seerr: Tagline, Bewertung, Laufzeit, Genres, Besetzung und mehr.
    /// </summary>
    /// <param name="type">„Movie“ oder „Series“.</param>
    /// <param name="tmdb">Die TMDB-Nummer des Titels.</param>
    [HttpGet("Details")]
    public async Task<ActionResult<object>> Details([FromQuery] string type, [FromQuery] string tmdb, CancellationToken token = default)
    {
        var settings = SeerrStore.Read(_paths);
        if (!settings.Ready || type is not ("Movie" or "Series") || !int.TryParse(tmdb, out var nr) || nr <= 0) return new { found = false };

        try
        {
            var details = await new SeerrApi(settings).DetailsAsync(type, nr.ToString(System.Globalization.CultureInfo.InvariantCulture), token).ConfigureAwait(false);
            if (details == null) return new { found = false };

            return new
            {
                found = true,
                tagline = details.Tagline,
                rating = details.Rating,
                runtime = details.Runtime,
                released = details.Released,
                status = details.Status,
                genres = details.Genres,
                creators = details.Creators,
                studios = details.Studios,
                cast = details.Cast,
                seasons = details.Seasons,
                episodes = details.Episodes
            };
        }
        catch (SeerrException) { return new { found = false }; }
    }

    /// <summary>
    /// Der aktuelle Stand eines Wunsches bei Seerr, mit Staffeln und Download-Fortschritt. Sehen darf ihn nur, wer den Wunsch auch sonst einsehen darf.
    /// </summary>
    /// <param name="id">Die Nummer des Wunsches.</param>
    [HttpGet("Live/{id}")]
    public async Task<ActionResult<object>> Live([FromRoute] string id, CancellationToken token = default)
    {
        // no-store rather than no-cache, because download progress changes between calls.
        Response.Headers.CacheControl = "no-store";
        var settings = SeerrStore.Read(_paths);
        var data = WishlistStore.Read(_paths);
        var wish = data.Items.FirstOrDefault(x => x.Id == id);
        // The order is fixed: the wish must exist, then the caller must be allowed to see it, and
        // only then is Seerr asked.
        if (wish == null) return NotFound();
        if (!CanSee(data, wish)) return Forbid();
        // A wish without a TMDB number, or one that is not a video, has nothing to look up, so
        // found = false comes back.
        if (!settings.Ready || wish.Tmdb == null || !SeerrWorker.IsVideo(wish)) return new { found = false };

        try
        {
            var title = await SeerrWorker.LiveAsync(_paths, settings, wish, token).ConfigureAwait(false);
            if (title == null) return new { found = false };

            var progress = title.Progress;
            return new
            {
                found = true,
                state = title.Info.State ?? wish.SeerrState,
                seasons = SeasonView(title, null),
                progress = progress == null ? null : new { percent = Math.Round(progress.Percent, 1), eta = progress.Eta, count = progress.Count }
            };
        }
        catch (SeerrException) { return new { found = false }; }
    }

    /// <summary>
    /// Was bei Seerr gerade angesagt ist, seitenweise, mit dem Hinweis, ob der Titel schon in der Bibliothek liegt.
    /// </summary>
    /// <param name="type">„Movie“ oder „Series“.</param>
    /// <param name="page">Die Seite, von 1 bis 50.</param>
    [HttpGet("Trending")]
    public async Task<ActionResult<object>> Trending([FromQuery] string type = "Movie", [FromQuery] int page = 1, CancellationToken token = default)
    {
        var settings = SeerrStore.Read(_paths);
        if (!settings.Ready || type is not ("Movie" or "Series")) return Array.Empty<object>();

        try
        {
            // The page is clamped to 1 through 50, so 0 becomes 1 and 99 becomes 50. "Series" is
            // sent to Seerr as "tv".
            var hits = await new SeerrApi(settings).TrendingAsync(type == "Series" ? "tv" : "movie", Math.Clamp(page, 1, 50), token).ConfigureAwait(false);
            return hits.Select(h => (object)new
            {
                type,
                title = h.Title,
                year = h.Year,
                tmdb = h.Tmdb,
                poster = SeerrApi.PosterUrl(h.PosterPath),
                overview = h.Overview,
                state = h.State,
                item = WishlistController.FindItem(_library, new WishItem { Type = type, Tmdb = h.Tmdb })
            }).ToList();
        }
        catch (SeerrException) { return Array.Empty<object>(); }
    }

    /// <summary>
    /// Gibt eine Anfrage in Seerr frei, lehnt sie ab oder versucht sie erneut.
    /// </summary>
    /// <param name="id">Die Nummer des Wunsches.</param>
    /// <param name="action">„approve“, „decline“ oder „retry“.</param>
    // "action" is a reserved route name, so the route calls it "verb".
    [HttpPost("Request/{id}/{verb}")]
    public async Task<ActionResult<object>> Act([FromRoute] string id, [FromRoute(Name = "verb")] string action, CancellationToken token = default)
    {
        var editor = Editor();
        if (editor == null) return Forbid();
        if (action is not ("approve" or "decline" or "retry")) return BadRequest("Unbekannte Aktion");

        var settings = SeerrStore.Read(_paths);
        if (!settings.Ready) return BadRequest("Seerr ist noch nicht eingerichtet.");

        // A missing wish and a wish without a request id both fail this pattern and get the same
        // answer.
        if (WishlistStore.Read(_paths).Items.FirstOrDefault(x => x.Id == id)?.SeerrRequestId is not int requestId)
            return new { ok = false, message = "Zu diesem Wunsch gibt es keine Anfrage in Seerr." };

        // manage = true means only the "manage requests" right counts here; auto-approve is not
        // enough.
        var missing = MissingRight(settings, false, false, true);
        if (missing != null) return new { ok = false, rights = true, message = missing };

        var outcome = await SeerrWorker.ActAsync(_paths, settings, requestId, action, editor, token).ConfigureAwait(false);
        return new { ok = outcome.Ok, message = outcome.Message };
    }

    /// <summary>
    /// Löst einen Wunsch von seiner Anfrage in Seerr.
    /// </summary>
    /// <param name="id">Die Nummer des Wunsches.</param>
    [HttpDelete("Request/{id}")]
    public async Task<ActionResult<object>> Forget([FromRoute] string id, CancellationToken token = default)
    {
        if (Editor() == null) return Forbid();

        var settings = SeerrStore.Read(_paths);
        if (!settings.Ready) return BadRequest("Seerr ist noch nicht eingerichtet.");

        if (WishlistStore.Read(_paths).Items.FirstOrDefault(x => x.Id == id)?.SeerrRequestId is not int requestId)
            return new { ok = false, message = "Zu diesem Wunsch gibt es keine Anfrage in Seerr." };

        var outcome = await SeerrWorker.ForgetAsync(_paths, settings, requestId, token).ConfigureAwait(false);
        return new { ok = outcome.Ok, message = outcome.Message };
    }

    /// <summary>
    /// Schickt einen Wunsch im Namen dessen, der ihn angelegt hat, an Seerr und gibt ihn dabei frei.
    /// </summary>
    /// <param name="id">Die Nummer des Wunsches.</param>
    [HttpPost("Send/{id}")]
    public async Task<ActionResult<object>> Send([FromRoute] string id, CancellationToken token = default)
    {
        var editor = Editor();
        if (editor == null) return Forbid();

        var settings = SeerrStore.Read(_paths);
        if (!settings.Ready) return BadRequest("Seerr ist noch nicht eingerichtet.");

        var data = WishlistStore.Read(_paths);
        var wish = data.Items.FirstOrDefault(x => x.Id == id);
        if (wish == null) return NotFound();

        // The target decides whether the request goes to 4K. Both the blocker check and the rights
        // check depend on it, so it is worked out first.
        var target = SeerrWorker.Target(settings, wish, data);
        var blocker = SeerrWorker.Blocker(wish, target.Is4k, WishlistController.FindItem(_library, wish));
        if (blocker != null) return new { ok = false, message = blocker };

        var missing = MissingRight(settings, wish.Type == "Series", target.Is4k, false);
        if (missing != null) return new { ok = false, rights = true, message = missing };

        SeerrUser? user;
        try
        {
            var links = await LinkOf(settings, [wish], token).ConfigureAwait(false);
            // If the creator has no linked Seerr account, SendAsync gets null as the user.
            user = links.TryGetValue(wish.UserId, out var linked) ? linked : null;
        }
        catch (SeerrException ex)
        {
            return new { ok = false, message = ex.Message };
        }

        // The last argument is true, so a send by an editor always approves the request at the
        // same time.
        var outcome = await SeerrWorker.SendAsync(_paths, settings, wish, target, user, editor, token, true).ConfigureAwait(false);
        return new { ok = outcome.Ok, message = outcome.Message };
    }

    /// <summary>
    /// Der Nutzer bestätigt seinen eigenen Wunsch und schickt ihn mit seinem Seerr-Konto ab. Was er dort darf, entscheidet, ob die Anfrage gleich freigegeben wird.
    /// </summary>
    /// <param name="id">Die Nummer des Wunsches.</param>
    [HttpPost("Confirm/{id}")]
    public async Task<ActionResult<object>> Confirm([FromRoute] string id, CancellationToken token = default)
    {
        // The caller must exist as a Jellyfin user, not merely carry a parseable id.
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var userId) || _users.GetUserById(userId) is not { } caller)
            return Unauthorized();

        var settings = SeerrStore.Read(_paths);
        var data = WishlistStore.Read(_paths);
        var wish = data.Items.FirstOrDefault(x => x.Id == id);
        if (wish == null) return NotFound();
        // Only the wish's own creator may confirm it.
        if (wish.UserId != userId.ToString("N")) return Forbid();
        // Once a send time is set, the wish cannot be confirmed again.
        if (!settings.Ready || wish.SeerrSent.HasValue)
            return new { ok = false, message = "Dieser Wunsch lässt sich nicht mehr bestätigen." };

        var target = SeerrWorker.Target(settings, wish, data);
        var blocker = SeerrWorker.Blocker(wish, target.Is4k, WishlistController.FindItem(_library, wish));
        if (blocker != null) return new { ok = false, message = blocker };

        SeerrUser? user;
        try
        {
            user = (await LinkOf(settings, [wish], token).ConfigureAwait(false)).GetValueOrDefault(wish.UserId);
        }
        catch (SeerrException ex)
        {
            return new { ok = false, message = ex.Message };
        }

        var series = wish.Type == "Series";
        // Unlike Send, there is no editor to fall back on here. Without a linked account the wish
        // must be forwarded instead.
        if (user == null)
            return new { ok = false, rights = true, message = "Dein Konto ist nicht mit Seerr verbunden. Gib den Wunsch zur Freigabe weiter, dann kann ihn jemand mit den passenden Rechten freigeben." };
        if (!SeerrPerm.CanRequest(user.Permissions, series))
            return new { ok = false, rights = true, message = "Dein Seerr-Konto darf " + (series ? "keine Serien" : "keine Filme") + " anfragen. Gib den Wunsch zur Freigabe weiter, dann kann ihn jemand mit den passenden Rechten freigeben." };

        // Approval happens only if the Seerr permissions allow auto-approval for this type and
        // this 4K target. Otherwise the request waits in Seerr.
        var outcome = await SeerrWorker.SendAsync(_paths, settings, wish, target, user, caller.Username, token, SeerrPerm.CanAuto(user.Permissions, series, target.Is4k)).ConfigureAwait(false);
        return new { ok = outcome.Ok, message = outcome.Message };
    }

    /// <summary>
    /// Gibt einen offenen Wunsch zur Freigabe weiter, damit ihn jemand mit den passenden Rechten an Seerr schickt.
    /// </summary>
    /// <param name="id">Die Nummer des Wunsches.</param>
    [HttpPost("Forward/{id}")]
    public ActionResult<object> Forward([FromRoute] string id)
    {
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var userId) || _users.GetUserById(userId) is not { } caller)
            return Unauthorized();

        var key = userId.ToString("N");
        // The editor check runs outside the Update callback. All checks on the wish itself run
        // inside it, against the same data that is then changed.
        var editor = Editor() != null;
        return WishlistStore.Update<ActionResult<object>>(_paths, data =>
        {
            var wish = data.Items.FirstOrDefault(x => x.Id == id);
            if (wish == null) return NotFound();

            var forwarder = editor || data.Forwarders.Contains(key);
            // Someone without the forwarding right may forward only their own wish, and only while
            // ForwardOwn is on.
            if (!forwarder && (wish.UserId != key || !data.ForwardOwn))
                return new { ok = false, message = "Dir fehlt das Recht, Wünsche zur Freigabe zu geben." };
            // Rejected or done wishes, already sent wishes and release-gated titles are turned
            // away in that order, each with its own message.
            if (wish.Status is "rejected" or "done")
                return new { ok = false, message = "Dieser Wunsch ist schon entschieden." };
            if (wish.SeerrSent.HasValue)
                return new { ok = false, message = "Dieser Wunsch ist schon an Seerr gegangen." };
            if (WishRelease.Gated(wish))
                return new { ok = false, message = "Dieser Titel ist noch nicht verfügbar. Der Wunsch kann erst freigegeben werden, wenn Radarr oder Sonarr die Verfügbarkeit bestätigt." };

            wish.ForApproval = true;
            wish.Updated = DateTime.UtcNow;
            SeerrLog.Add(_paths, "info", wish.Title, "Zur Freigabe weitergegeben von " + caller.Username + ".");
            return new { ok = true, message = "„" + wish.Title + "“ wartet jetzt auf Freigabe." };
        });
    }

    /// <summary>
    /// Nimmt die Weitergabe zur Freigabe zurück, solange der Wunsch noch nicht an Seerr gegangen ist.
    /// </summary>
    /// <param name="id">Die Nummer des Wunsches.</param>
    [HttpPost("Forward/{id}/Undo")]
    public ActionResult<object> UndoForward([FromRoute] string id)
    {
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var userId) || _users.GetUserById(userId) is not { } caller)
            return Unauthorized();

        var key = userId.ToString("N");
        var editor = Editor() != null;
        return WishlistStore.Update<ActionResult<object>>(_paths, data =>
        {
            var wish = data.Items.FirstOrDefault(x => x.Id == id);
            if (wish == null) return NotFound();

            // The creator, an editor or a listed forwarder may take a forward back.
            if (wish.UserId != key && !editor && !data.Forwarders.Contains(key))
                return new { ok = false, message = "Dir fehlt das Recht, diese Weitergabe zurückzunehmen." };
            // Undo applies only while the wish is forwarded and not yet sent.
            if (!wish.ForApproval || wish.SeerrSent.HasValue)
                return new { ok = false, message = "Dieser Wunsch wartet nicht mehr auf Freigabe." };

            wish.ForApproval = false;
            wish.Updated = DateTime.UtcNow;
            SeerrLog.Add(_paths, "info", wish.Title, "Weitergabe zurückgenommen von " + caller.Username + ".");
            return new { ok = true, message = "„" + wish.Title + "“ wartet nicht mehr auf Freigabe." };
        });
    }

    /// <summary>
    /// Schickt alle offenen, noch nicht gesendeten Wünsche an Seerr, die nichts mehr aufhält.
    /// </summary>
    [HttpPost("SendOpen")]
    public async Task<ActionResult<object>> SendOpen(CancellationToken token = default)
    {
        var editor = Editor();
        if (editor == null) return Forbid();

        var settings = SeerrStore.Read(_paths);
        // Sending in bulk requires the management right, just like approve and decline.
        var missing = MissingRight(settings, false, false, true);
        if (missing != null) return new { ok = false, rights = true, message = missing };
        if (!settings.Ready) return BadRequest("Seerr ist noch nicht eingerichtet.");

        var data = WishlistStore.Read(_paths);
        // Upgrade wishes never go out through this bulk send.
        var open = data.Items
            .Where(i => i.Status == "open" && !i.SeerrSent.HasValue && !i.Upgrade)
            .Select(i => (wish: i, target: SeerrWorker.Target(settings, i, data)))
            .ToList();
        // Blocked wishes stay out of the send and are later counted as skipped.
        var ready = open
            .Where(t => SeerrWorker.Blocker(t.wish, t.target.Is4k, WishlistController.FindItem(_library, t.wish)) == null)
            .ToList();

        var created = 0;
        var existing = 0;
        var errors = new List<string>();
        Dictionary<string, SeerrUser> links;
        try
        {
            // Accounts are looked up once for all creators. A failure here aborts before anything
            // is sent.
            links = await LinkOf(settings, ready.Select(t => t.wish), token).ConfigureAwait(false);
        }
        catch (SeerrException ex)
        {
            return new { ok = false, message = ex.Message, created, existing, open = open.Count, errors };
        }

        foreach (var (wish, target) in ready)
        {
            // A failed wish does not stop the loop; its message is collected. A success that
            // created nothing counts as existing.
            var outcome = await SeerrWorker.SendAsync(_paths, settings, wish, target, links.GetValueOrDefault(wish.UserId), editor, token, true).ConfigureAwait(false);
            if (!outcome.Ok) errors.Add(outcome.Message);
            else if (outcome.Created) created++;
            else existing++;
        }

        // skipped is open minus ready, e.g. 10 open and 7 ready gives 3.
        return new { ok = errors.Count == 0, created, existing, skipped = open.Count - ready.Count, errors };
    }

    /// <summary>
    /// Gleicht den Stand mit Seerr ab, übernimmt auf Wunsch Anfragen aus Seerr, frischt die Seerr-Rechte auf und spiegelt die Merklisten.
    /// </summary>
    [HttpPost("Sync")]
    public async Task<ActionResult<object>> Sync(CancellationToken token = default)
    {
        if (Editor() == null) return Forbid();

        var settings = SeerrStore.Read(_paths);
        if (!settings.Ready) return BadRequest("Seerr ist noch nicht eingerichtet.");

        try
        {
            // The order is sync, then the optional import, then the rights refresh, then the
            // watchlist mirror. Any SeerrException stops the remaining steps.
            var updated = await SeerrWorker.SyncAsync(_paths, settings, token).ConfigureAwait(false);
            var imported = 0;
            var users = _users.GetUsers().Select(u => (id: u.Id.ToString("N"), name: u.Username)).ToList();
            if (settings.Import) imported = await SeerrWorker.ImportAsync(_paths, settings, users, token).ConfigureAwait(false);
            await SeerrWorker.RefreshAccessAsync(_paths, settings, users, token).ConfigureAwait(false);
            // The mirror runs whether or not Import is on. Its count is added to imported.
            imported += await SeerrWorker.MirrorWatchlistAsync(_paths, settings, InLibrary, token).ConfigureAwait(false);
            return new { ok = true, updated, imported };
        }
        catch (SeerrException ex)
        {
            return new { ok = false, message = ex.Message };
        }
    }

    /// <summary>
    /// Sucht für die Anlegenden der Wünsche ihr Konto in Seerr.
    /// </summary>
    private Task<Dictionary<string, SeerrUser>> LinkOf(SeerrSettings settings, IEnumerable<WishItem> wishes, CancellationToken token)
    {
        // Creators unknown to Jellyfin are dropped, and each remaining id is looked up only once.
        var known = _users.GetUsers().ToDictionary(u => u.Id.ToString("N"), u => u.Username);
        var users = wishes.Select(w => w.UserId).Distinct().Where(known.ContainsKey).Select(id => (id, known[id])).ToList();
        return new SeerrApi(settings).LinkUsersAsync(users, token);
    }

    /// <summary>
    /// Die Staffeln, wie Seerr sie kennt — mit ihrem Stand und, ob sie in Jellyfin schon vollständig ist.
    /// </summary>
    /// <param name="owned">Die Staffelnummern, die Jellyfin schon vollständig hat; ohne Angabe nur, was Seerr sagt.</param>
    private static object SeasonView(SeerrTitle title, HashSet<int>? owned = null)
        => title.Seasons.Select(s => new
        {
            number = s.Number,
            name = s.Name,
            episodes = s.Episodes,
            state = s.State ?? (owned?.Contains(s.Number) == true ? "available" : null),
            aired = s.Aired
        }).ToList();

    /// <summary>
    /// Wo der eingeloggte Nutzer bei Seerr steht: ob sein Konto verknüpft ist, was er anfragen darf und ob seine Anfragen automatisch durchgehen.
    /// </summary>
    private object? Self()
    {
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id)) return null;
        var key = id.ToString("N");

        var data = WishlistStore.Read(_paths);
        // Without an entry in SeerrAccess the user counts as unlinked, even if the connection is
        // ready.
        if (!data.SeerrAccess.TryGetValue(key, out var access))
            return new { linked = false, key };

        return new
        {
            linked = true,
            key,
            movie = SeerrPerm.CanRequest(access.Permissions, false),
            series = SeerrPerm.CanRequest(access.Permissions, true),
            auto = SeerrPerm.CanAuto(access.Permissions, false, false) || SeerrPerm.CanAuto(access.Permissions, true, false),
            autoBlocked = data.AutoDownload.Contains(key),
            globalAuto = SeerrStore.Read(_paths).AutoSend
        };
    }

    /// <summary>
    /// Ob der eingeloggte Nutzer diesen Wunsch einsehen darf: wer ihn angelegt hat, Admins, eingetragene Lesende, Weitergebende und Bearbeitende sowie wer diese Rechte über Seerr hat.
    /// </summary>
    private bool CanSee(WishlistData data, WishItem wish)
    {
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id)) return false;
        var caller = _users.GetUserById(id);
        if (caller == null) return false;
        var key = id.ToString("N");
        var granted = SeerrWorker.Granted(_paths, data, key);

        // Either of the two Seerr-granted rights is enough to see the wish.
        return wish.UserId == key || caller.HasPermission(Jellyfin.Database.Implementations.Enums.PermissionKind.IsAdministrator)
            || data.Readers.Contains(key) || data.Forwarders.Contains(key) || data.Editors.Contains(key)
            || granted.Item1 || granted.Item2;
    }

    /// <summary>
    /// Fehlt dem Nutzer in Seerr ein Recht, das dieses Vorhaben braucht, kommt der Grund als Text zurück. Ohne Rechteprüfung in den Einstellungen und für Admins ist alles erlaubt.
    /// </summary>
    /// <param name="settings">Die gespeicherte Verbindung.</param>
    /// <param name="series">True bei einer Serie, sonst ein Film.</param>
    /// <param name="is4k">Geht die Anfrage an einen 4K-Dienst?</param>
    /// <param name="manage">True, wenn es um die Verwaltung geht; dann zählt nur „Anfragen verwalten“.</param>
    private string? MissingRight(SeerrSettings settings, bool series, bool is4k, bool manage = false)
    {
        // With the rights check off, or with no valid caller id, nothing is blocked. Admins are
        // never blocked.
        if (!settings.UsePermissions) return null;
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id)) return null;
        var caller = _users.GetUserById(id);
        if (caller == null || caller.HasPermission(Jellyfin.Database.Implementations.Enums.PermissionKind.IsAdministrator)) return null;
        // Only an access entry linked by id counts; any other entry is treated as not linked.
        if (!WishlistStore.Read(_paths).SeerrAccess.TryGetValue(id.ToString("N"), out var access) || !access.ById)
            return "Dein Konto ist nicht mit Seerr verbunden, darum kannst du das nicht freigeben. Gib den Wunsch zur Freigabe weiter oder wende dich an einen Admin.";
        if (SeerrPerm.CanManage(access.Permissions)) return null;
        // For management actions, auto-approval does not replace "manage requests".
        if (!manage && SeerrPerm.CanAuto(access.Permissions, series, is4k)) return null;
        return "Dir fehlt in Seerr das Recht „Anfragen verwalten“" + (manage ? "." : " oder „Automatisch freigeben“.")
            + " Gib den Wunsch zur Freigabe weiter oder wende dich an einen Admin.";
    }

    /// <summary>
    /// Der Name des eingeloggten Nutzers, wenn er Wünsche bearbeiten darf — Admins, eingetragene Bearbeitende und wer das Weitergaberecht über Seerr hat; sonst null.
    /// </summary>
    private string? Editor()
    {
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id)) return null;
        var caller = _users.GetUserById(id);
        if (caller == null) return null;
        var data = WishlistStore.Read(_paths);
        var key = id.ToString("N");
        // The second Seerr-granted right alone is enough to make someone an editor.
        return caller.HasPermission(Jellyfin.Database.Implementations.Enums.PermissionKind.IsAdministrator)
            || data.Editors.Contains(key) || SeerrWorker.Granted(_paths, data, key).Item2
            ? caller.Username : null;
    }

    /// <summary>
    /// Ein Dienst mit seinen Profilen, wie die Rang-Regeln ihn zur Auswahl anbieten.
    /// </summary>
    internal static object ServiceView(global::Jellyfin.Plugin.BetterJellyfin.Services.SeerrService s)
        => new { id = s.Id, name = s.Name, is4k = s.Is4k, isDefault = s.IsDefault, activeProfile = s.ActiveProfile, profiles = s.Profiles.Select(p => new { id = p.Id, name = p.Name }) };

    /// <summary>
    /// Ob der Wunsch schon in der Bibliothek liegt.
    /// </summary>
    private bool InLibrary(WishItem i) => WishlistController.FindItem(_library, i) != null;
}
