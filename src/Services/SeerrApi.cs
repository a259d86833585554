using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Talks to Seerr over its API with the configured key, acting as a member's
/// account where a call asks for it.
/// </summary>
internal sealed partial class SeerrApi
{
    /// <summary>
    /// Redirects are not followed, so a redirecting Seerr address surfaces as an error naming the
    /// target instead of silently hopping hosts with the API key attached.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
    {
        // The client never times out on its own; each call sets its own 15-second limit through a
        // linked token, so one shared client serves every call.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    private SeerrSettings settings;

    public SeerrApi(SeerrSettings settings) => this.settings = settings;

    private static (DateTime At, string? Text) _failure;

    /// <summary>Why Seerr could not be reached, for a minute after it failed; any reply clears it.</summary>
    public static string? FailureText => DateTime.UtcNow - _failure.At < TimeSpan.FromMinutes(1) ? _failure.Text : null;

    /// <summary>A document of Seerr's API by a path relative to it ("../api/v1/movie/603"); null when Seerr has none.</summary>
    public async Task<JsonElement?> DocumentAsync(string path, int? asUser, CancellationToken token)
    {
        var r = await CallAsync(HttpMethod.Get, new Uri(new Uri("http://seerr/api/v1"), path).PathAndQuery["/api/v1".Length..], null, token, asUser).ConfigureAwait(false);
        RequireKey(r);
        return r.Status == 200 ? r.Json : null;
    }

    private async Task<Reply> CallAsync(HttpMethod method, string path, object? body, CancellationToken token, int? asUser = null)
    {
        // The configured URL is joined as is; a trailing slash in it would yield a double slash
        // before "/api/v1".
        using var req = new HttpRequestMessage(method, settings.Url + "/api/v1" + path);
        req.Headers.TryAddWithoutValidation("X-Api-Key", settings.ApiKey);
        if (asUser != null)
        {
            // Seerr then acts as that Seerr account id, while the key still authenticates the
            // call.
            req.Headers.TryAddWithoutValidation("X-Api-User", asUser.Value.ToString(CultureInfo.InvariantCulture));
        }

        req.Headers.Accept.ParseAdd("application/json");
        if (body != null)
        {
            req.Content = JsonContent.Create(body);
        }

        // The linked source lets the caller's token and the 15-second limit both cancel, and tells
        // them apart in the catch below.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var code = (int)res.StatusCode;
            _failure = default;
            // Any 3xx counts as a wrong address, because redirects are never followed and the body
            // would be a redirect page.
            if (code is >= 300 and < 400)
            {
                throw new SeerrException("Seerr leitet auf " + res.Headers.Location + " um. Trage diese Adresse ein.");
            }

            var raw = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw))
            {
                // An empty body, as with 204, still reports the status so callers can branch on
                // it.
                return new Reply(code, null, null);
            }

            try
            {
                using var doc = JsonDocument.Parse(raw);
                // Clone detaches the root from the document, which is disposed when this block
                // ends.
                var root = doc.RootElement.Clone();
                return new Reply(code, root, Text(root, "message"));
            }
            catch (JsonException)
            {
                // Port or URL wrong: a web page comes back, not JSON.
                if (code is >= 200 and < 300)
                {
                    throw new SeerrException("Unter dieser Adresse antwortet kein Seerr.");
                }

                // A non-JSON error page on a failing status is passed on as that status without
                // content, so status checks still apply.
                return new Reply(code, null, null);
            }
        }
        catch (HttpRequestException)
        {
            _failure = (DateTime.UtcNow, "Seerr ist unter dieser Adresse nicht erreichbar.");
            throw new SeerrException(_failure.Text);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the 15-second limit lands here; a cancel from the caller's own token passes
            // through unchanged.
            _failure = (DateTime.UtcNow, "Seerr antwortet nicht (Zeitüberschreitung).");
            throw new SeerrException(_failure.Text);
        }
    }

    // 401/403 is its own error: Seerr refuses the key itself.
    private static void RequireKey(Reply r)
    {
        // Checked before any status test so a refused key is never reported as a missing title or
        // an empty list.
        if (r.Status is 401 or 403)
        {
            throw new SeerrException("Seerr lehnt den API-Schlüssel ab.");
        }
    }

    private static JsonElement Require(Reply r, string what)
    {
        RequireKey(r);
        // A 2xx reply without a JSON body also fails here, so callers always get an element.
        if (r.Status is < 200 or >= 300 || r.Json == null)
        {
            throw new SeerrException(what + ": Seerr antwortet mit Fehler " + r.Status + (r.Message == null ? "." : " (" + r.Message + ")."));
        }

        return r.Json.Value;
    }

    /// <summary>
    /// What the setup is offered with: the Seerr version plus the account the key belongs to.
    /// </summary>
    public async Task<(string Version, string Admin)> CheckAsync(CancellationToken token)
    {
        // A JSON reply without a version string means something other than Seerr answered.
        var status = Require(await CallAsync(HttpMethod.Get, "/status", null, token).ConfigureAwait(false), "Status");
        var version = Text(status, "version")
            ?? throw new SeerrException("Unter dieser Adresse antwortet kein Seerr.");

        // /auth/me always answers for the key, whoever owns it.
        var me = Require(await CallAsync(HttpMethod.Get, "/auth/me", null, token).ConfigureAwait(false), "Schlüssel");
        return (version, NameOf(me));
    }

    /// <summary>
    /// Whether this Seerr runs a second Radarr/Sonarr for 4K; null when Seerr
    /// could not be asked.
    /// </summary>
    public async Task<bool?> Has4kServerAsync(string kind, CancellationToken token)
    {
        // Unlike most calls, a refused key also yields null here, since RequireKey is not called.
        var r = await CallAsync(HttpMethod.Get, "/settings/" + kind, null, token).ConfigureAwait(false);
        if (r.Status is < 200 or >= 300 || r.Json is not { ValueKind: JsonValueKind.Array } servers)
        {
            return null;
        }

        return servers.EnumerateArray().Any(s => s.TryGetProperty("is4k", out var flag) && flag.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// Whether automatic searching is switched off on any of the servers; null
    /// when Seerr could not be asked.
    /// </summary>
    public async Task<bool?> SearchOffAsync(string kind, CancellationToken token)
    {
        // One server with preventSearch set is enough to answer true; an empty list yields false.
        var r = await CallAsync(HttpMethod.Get, "/settings/" + kind, null, token).ConfigureAwait(false);
        if (r.Status is < 200 or >= 300 || r.Json is not { ValueKind: JsonValueKind.Array } servers)
        {
            return null;
        }

        return servers.EnumerateArray().Any(s => Flag(s, "preventSearch"));
    }

    /// <summary>
    /// Picks the Radarr or Sonarr server and profile a request goes to, falling
    /// back from 4K to the normal server where Seerr has no 4K one.
    /// </summary>
    public async Task<SeerrRoute> RouteAsync(WishItem w, SeerrTarget target, string quality, CancellationToken token)
    {
        var series = w.Type == "Series";
        List<SeerrService> services;
        // An unreachable Seerr or a refused key leaves the target as it was, so the request can
        // still go out unrouted.
        try
        {
            var server = series ? "sonarr" : "radarr";
            services = await ServicesAsync(server, token).ConfigureAwait(false);
        }
        catch (SeerrException)
        {
            return new SeerrRoute(target, null, null);
        }

        if (services.Count == 0)
        {
            return new SeerrRoute(target, "In Seerr ist kein " + (series ? "Sonarr" : "Radarr") + " eingerichtet. Die Anfrage käme dort nie an.", null);
        }

        string? fell = null;
        // Only servers of the wished kind, 4K or normal, are candidates.
        var pool = services.Where(s => s.Is4k == target.Is4k).ToList();
        if (pool.Count == 0 && target.Is4k)
        {
            // An upgrade asks for a separate 4K copy, which only a 4K server can hold, so falling
            // back would defeat it.
            if (w.Upgrade)
            {
                return new SeerrRoute(target, "Für eine zusätzliche 4K-Fassung braucht Seerr einen eigenen 4K-Server für " + (series ? "Sonarr" : "Radarr") + ".", null);
            }

            // The fallback drops any chosen server and profile, since those belonged to the 4K
            // side.
            target = new SeerrTarget(false, null, null);
            pool = services;
            fell = "Seerr hat keinen 4K-Server, darum ging die Anfrage an den normalen " + (series ? "Sonarr" : "Radarr") + ".";
        }
        else if (pool.Count == 0)
        {
            return new SeerrRoute(target, "In Seerr gibt es nur einen 4K-Server für " + (series ? "Sonarr" : "Radarr") + ", dieser Wunsch ist aber keiner für 4K.", null);
        }

        // A chosen server without a profile goes on to the matching below, which may pick a
        // different server.
        if (target.ServerId is int chosen && pool.Any(s => s.Id == chosen))
        {
            // A chosen server that still exists keeps its chosen profile.
            if (target.ProfileId != null)
            {
                return new SeerrRoute(target, null, fell);
            }
        }

        // Seerr's default server comes first; without one, the first in Seerr's order.
        var server0 = pool.FirstOrDefault(s => s.IsDefault) ?? pool[0];
        var match = MatchProfile(server0, quality);
        // When the default server with its own active profile would be picked anyway, both ids are
        // cleared so Seerr applies its own defaults.
        if (server0.IsDefault && (match == null || match.Id == server0.ActiveProfile))
        {
            target = target with { ServerId = null, ProfileId = null };
        }
        else
        {
            // Without a matching profile the server's active profile is sent; if that is unknown,
            // ProfileId stays null and only the server travels.
            target = target with { ServerId = server0.Id, ProfileId = match?.Id ?? server0.ActiveProfile };
        }

        // The profile name is added to the fallback note only when a profile actually matched.
        return new SeerrRoute(target, null, fell != null && match != null ? fell + " Profil: " + match.Name + "." : fell);
    }

    // A 4K wish matches a profile named for 4K or UHD, a height such as 1080p one
    // named for that height; the shortest matching name wins.
    private static SeerrProfile? MatchProfile(SeerrService server, string quality)
    {
        // For "1080p" the group is "1080"; with "4K" or "2160" anywhere, the 4K pattern wins over
        // the height.
        var quoted = HeightRe().Match(quality);
        var wanted = FourKRe().IsMatch(quality)
            ? UltraRe()
            : quoted.Success
                ? new Regex(quoted.Groups[1].Value)
                : null;
        return wanted == null
            ? null
            : server.Profiles.Where(p => wanted.IsMatch(p.Name)).OrderBy(p => p.Name.Length).FirstOrDefault();
    }

    [GeneratedRegex("4k|2160", RegexOptions.IgnoreCase)]
    private static partial Regex FourKRe();

    [GeneratedRegex("4k|2160|ultra|uhd", RegexOptions.IgnoreCase)]
    private static partial Regex UltraRe();

    [GeneratedRegex(@"\b(\d{3,4})p\b", RegexOptions.IgnoreCase)]
    private static partial Regex HeightRe();

    /// <summary>
    /// Matches each Jellyfin account to its Seerr account: by Jellyfin id in
    /// Seerr's user list, then by asking Seerr for that id, last by name.
    /// </summary>
    public async Task<Dictionary<string, SeerrUser>> LinkUsersAsync(IEnumerable<(string Id, string Name)> users, CancellationToken token)
    {
        var all = new List<JsonElement>();
        // Only one page of up to 1000 accounts is read; accounts beyond it can still be found by
        // the per-id lookup.
        var page = await CallAsync(HttpMethod.Get, "/user?take=1000", null, token).ConfigureAwait(false);
        // Any other failure leaves the list empty and every account goes to the per-id lookup and
        // the name match.
        RequireKey(page);
        if (page.Json is { } doc && doc.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
        {
            all.AddRange(results.EnumerateArray());
        }

        var linked = new Dictionary<string, SeerrUser>();
        foreach (var (id, name) in users)
        {
            // Compact removes dashes and lowers case, so the comparison succeeds only when the
            // given Jellyfin id is already in that form.
            JsonElement? hit = all.Cast<JsonElement?>().FirstOrDefault(u => Compact(Text(u!.Value, "jellyfinUserId")) == id);
            var byId = hit is not null;
            if (hit is null)
            {
                // Not in the list: ask Seerr for the account by its Jellyfin id.
                var one = await CallAsync(HttpMethod.Get, "/user/jellyfin/" + id, null, token).ConfigureAwait(false);
                // Only a 200 with an object carrying an id counts; a 404 or an error body falls
                // through to the name match.
                if (one.Status == 200 && one.Json is { } found && found.ValueKind == JsonValueKind.Object && found.TryGetProperty("id", out _))
                {
                    hit = found;
                    byId = true;
                }
            }

            // A name match is the last resort and leaves byId false, so callers can tell a weak
            // link from a sure one.
            hit ??= all.Cast<JsonElement?>().FirstOrDefault(u => Same(Text(u!.Value, "jellyfinUsername"), name) || Same(Text(u!.Value, "username"), name));
            if (hit is { } user && Number(user, "id") is int uid)
            {
                // Permissions default to 0 when Seerr sends none; an account without a numeric id
                // is never linked.
                linked[id] = new SeerrUser(uid, NameOf(user) ?? name, Number(user, "permissions") ?? 0, byId);
            }
        }

        return linked;
    }

    /// <summary>
    /// What Seerr knows of one wish: its state and the request behind it.
    /// </summary>
    public async Task<SeerrInfo> StateAsync(WishItem w, bool is4k, CancellationToken token)
    {
        var detail = await CallAsync(HttpMethod.Get, Detail(w), null, token).ConfigureAwait(false);
        RequireKey(detail);
        // Any non-200, such as 404 for an unknown title, gives an unknown state, which then leads
        // to asking for the known request.
        var info = detail.Status == 200 && detail.Json is { } body
            ? Settled(Read(body, is4k, w.SeerrRequestId), body, is4k, w.Seasons)
            : new SeerrInfo(null, null);

        // A known state, or no request id to fall back on, ends here.
        if (info.State != null || w.SeerrRequestId is not int known)
        {
            return info;
        }

        // The title no longer names the request: ask for the request itself.
        // Gone there means removed.
        var own = await CallAsync(HttpMethod.Get, "/request/" + known, null, token).ConfigureAwait(false);
        RequireKey(own);
        if (own.Status == 404)
        {
            return new SeerrInfo("removed", null);
        }

        // A non-404 error without JSON keeps the request id but leaves the state unknown.
        return own.Json is { } req ? new SeerrInfo(RequestState(Number(req, "status")), known) : new SeerrInfo(null, known);
    }

    /// <summary>
    /// Asks for the title. With a user there and <paramref name="acting"/> set,
    /// the member's own account sends it and keeps the request; otherwise the key
    /// acts and <paramref name="asUser"/> is only Seerr's account for the request.
    /// </summary>
    public async Task<SeerrOutcome> SendAsync(WishItem w, SeerrTarget target, int? asUser, CancellationToken token, bool acting = false,
        bool advanced = true)
    {
        // Seerr requests only by TMDb id, so a wish without a numeric one cannot be sent.
        if (!int.TryParse(w.Tmdb, out var tmdb))
        {
            return new SeerrOutcome(false, false, "Für „" + w.Title + "“ fehlt die TMDb-ID. Seerr fragt nur über sie an.", null);
        }

        var ask = await CallAsync(HttpMethod.Get, Detail(w), null, token).ConfigureAwait(false);
        RequireKey(ask);
        if (ask.Status == 404)
        {
            return new SeerrOutcome(false, false, "Seerr kennt die TMDb-ID " + tmdb + " nicht.", null);
        }

        var is4k = target.Is4k;
        var series = w.Type == "Series";
        var info = ask.Json is { } before ? Read(before, is4k, w.SeerrRequestId) : new SeerrInfo(null, null);
        // A show is only done when fully available, since a pending or partial show may still lack
        // the seasons asked for; a film with any live request or copy is not sent again.
        if (series ? info.State == "available" : info.State is "pending" or "approved" or "processing" or "available")
        {
            return new SeerrOutcome(true, false, "„" + w.Title + "“ war in Seerr schon vorhanden.", info);
        }

        // The chosen server and profile travel with the request.
        var payload = new Dictionary<string, object?>
        {
            ["mediaType"] = series ? "tv" : "movie",
            ["mediaId"] = tmdb,
            ["is4k"] = is4k,
        };
        if (target.ServerId is int srv)
        {
            payload["serverId"] = srv;
            if (target.ProfileId is int prof)
            {
                payload["profileId"] = prof;
            }
        }

        if (series)
        {
            // An empty season list asks Seerr for every season.
            payload["seasons"] = w.Seasons.Count > 0 ? w.Seasons : "all";
            if (int.TryParse(w.Tvdb, out var tvdb))
            {
                payload["tvdbId"] = tvdb;
            }
        }

        // Sent with the key, the request is put on the member's account by
        // userId; sent acting as the member, it is theirs anyway.
        if (asUser is int by)
        {
            // Acting as the member, the X-Api-User header already makes the request theirs, so
            // userId is left out.
            if (!acting)
            {
                payload["userId"] = by;
            }
        }

        var made = await CallAsync(HttpMethod.Post, "/request", payload, token, acting ? asUser : null).ConfigureAwait(false);

        if (made.Status == 201 && made.Json is { } request)
        {
            // A member without advanced request rights cannot pick server and
            // profile; a pending request gets them set afterwards with the key.
            if (acting && !advanced && target.ServerId is not null && Number(request, "status") is 1 && Number(request, "id") is int back)
            {
                var pulled = new Dictionary<string, object?>
                {
                    ["mediaType"] = series ? "tv" : "movie",
                    ["is4k"] = is4k,
                    ["serverId"] = target.ServerId,
                    ["profileId"] = target.ProfileId,
                };
                if (series && request.TryGetProperty("seasons", out var seas) && seas.ValueKind == JsonValueKind.Array)
                {
                    // The seasons Seerr recorded are sent back so the update keeps the request's
                    // season list as it is.
                    pulled["seasons"] = seas.EnumerateArray().Select(x => Number(x, "seasonNumber") ?? 0).ToList();
                }

                // This update's result is not checked, so a failure here still reports the request
                // as sent.
                await CallAsync(HttpMethod.Put, "/request/" + back.ToString(CultureInfo.InvariantCulture),
                    pulled, token).ConfigureAwait(false);
            }

            // A created request with an unknown status counts as pending.
            return new SeerrOutcome(true, true, "„" + w.Title + "“ wurde an Seerr gesendet.", new SeerrInfo(RequestState(Number(request, "status")) ?? "pending", Number(request, "id")));
        }

        // On 202 or 409 a fresh state read replaces this reply, whose body says nothing about the
        // existing request.
        if (made.Status is 202 or 409)
        {
            // Seerr already has a request for it: its state is the truth.
            var text = "„" + w.Title + "“ war in Seerr schon angefragt.";
            return new SeerrOutcome(true, false, text, await StateAsync(w, is4k, token).ConfigureAwait(false));
        }

        return new SeerrOutcome(false, false, "„" + w.Title + "“: " + (made.Message ?? "Seerr antwortet mit Fehler " + made.Status + "."), null);
    }

    /// <summary>Starts Seerr's full library scan of Jellyfin. Returns whether the
    /// scan was started.</summary>
    public async Task<bool> RunLibraryScanAsync(CancellationToken token)
    {
        var jobs = await CallAsync(HttpMethod.Get, "/settings/jobs", null, token).ConfigureAwait(false);
        RequireKey(jobs);
        if (jobs.Status != 200 || jobs.Json is not { ValueKind: JsonValueKind.Array } list)
        {
            throw new SeerrException("Seerr nennt seine Aufgaben nicht (Fehler " + jobs.Status + ").");
        }

        // The job id is a fixed name in Seerr's list of jobs.
        var scan = list.EnumerateArray().FirstOrDefault(j => Text(j, "id") == "jellyfin-full-scan");
        if (scan.ValueKind != JsonValueKind.Object)
        {
            // Absent unless Seerr has a Jellyfin server set up.
            throw new SeerrException("Seerr kennt keinen Abgleich mit Jellyfin. Ist Jellyfin dort als Medienserver eingerichtet?");
        }

        if (scan.TryGetProperty("running", out var running) && running.ValueKind == JsonValueKind.True)
        {
            // Already running.
            return false;
        }

        var run = await CallAsync(HttpMethod.Post, "/settings/jobs/jellyfin-full-scan/run", null, token).ConfigureAwait(false);
        RequireKey(run);
        if (run.Status is < 200 or >= 300)
        {
            throw new SeerrException("Seerr hat den Abgleich nicht gestartet (Fehler " + run.Status + ").");
        }

        return true;
    }

    /// <summary>One account's own watchlist, in Seerr's order and mixed kinds;
    /// null when Seerr could not be asked.</summary>
    public async Task<List<SeerrWatch>?> WatchlistAsync(int seerrUser, CancellationToken token)
    {
        var all = new List<SeerrWatch>();
        // At most 50 pages are read, so a longer watchlist is cut there.
        for (var page = 1; page <= 50; page++)
        {
            var r = await CallAsync(HttpMethod.Get, "/user/" + seerrUser + "/watchlist?page=" + page, null, token).ConfigureAwait(false);
            // Any failing page discards the pages already read and returns null, so a partial list
            // is never taken for the whole.
            if (r.Status != 200 || r.Json is not { } doc || !doc.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var e in results.EnumerateArray())
            {
                if (Number(e, "tmdbId") is int tmdb && Text(e, "mediaType") is "movie" or "tv")
                {
                    all.Add(new SeerrWatch(Text(e, "mediaType")!, tmdb.ToString(CultureInfo.InvariantCulture), Text(e, "title")));
                }
            }

            // A missing totalPages stops after the first page.
            if (page >= (Number(doc, "totalPages") ?? 1))
            {
                break;
            }
        }

        return all;
    }

    /// <summary>Puts one title on an account's Seerr watchlist, acting as that
    /// account: Seerr keeps the list per person.</summary>
    public async Task<bool> AddWatchAsync(int seerrUser, string kind, string tmdb, string title, CancellationToken token)
    {
        var body = new Dictionary<string, object?>
        {
            ["tmdbId"] = int.Parse(tmdb, CultureInfo.InvariantCulture),
            ["mediaType"] = kind,
            ["title"] = title,
        };
        var r = await CallAsync(HttpMethod.Post, "/watchlist", body, token, seerrUser).ConfigureAwait(false);
        // 409 means the title was already on the list, which counts as success.
        return r.Status is 201 or 409;
    }

    /// <summary>Takes one title off an account's Seerr watchlist.</summary>
    public async Task RemoveWatchAsync(int seerrUser, string kind, string tmdb, CancellationToken token)
    {
        // The reply is ignored; a failed removal is not reported.
        await CallAsync(HttpMethod.Delete, "/watchlist/" + tmdb + "?mediaType=" + kind, null, token, seerrUser).ConfigureAwait(false);
    }

    /// <summary>
    /// Approves, declines or retries one request in Seerr.
    /// </summary>
    public async Task<SeerrOutcome> ActAsync(int requestId, string action, CancellationToken token)
    {
        var r = await CallAsync(HttpMethod.Post, "/request/" + requestId + "/" + action, null, token).ConfigureAwait(false);
        RequireKey(r);

        // 409 means the request is not in a state that allows the action, such as retrying one
        // that did not fail.
        if (r.Status == 409)
        {
            return new SeerrOutcome(false, false, r.Message
                ?? (action == "retry" ? "Nur fehlgeschlagene Anfragen lassen sich wiederholen." : "Die Anfrage wartet nicht mehr auf Freigabe."), null);
        }

        if (r.Status is < 200 or >= 300 || r.Json is not { } doc)
        {
            return new SeerrOutcome(false, false, r.Message ?? "Seerr antwortet mit Fehler " + r.Status + ".", null);
        }

        // A reply without a known status assumes the action took effect.
        var state = RequestState(Number(doc, "status")) ?? (action == "decline" ? "declined" : "approved");
        var noun = action switch { "approve" => "In Seerr freigegeben.", "decline" => "In Seerr abgelehnt.", _ => "Seerr versucht es erneut." };
        return new SeerrOutcome(true, false, noun, new SeerrInfo(state, requestId));
    }

    /// <summary>Deletes one request in Seerr, whoever owns it.</summary>
    public async Task DeleteRequestAsync(int requestId, CancellationToken token)
    {
        var r = await CallAsync(HttpMethod.Delete, "/request/" + requestId, null, token).ConfigureAwait(false);
        RequireKey(r);
        // 404 counts as done, since the request is already gone.
        if (r.Status is not (200 or 204 or 404))
        {
            throw new SeerrException(r.Message ?? "Seerr antwortet mit Fehler " + r.Status + ".");
        }
    }

    /// <summary>
    /// Whether the request still waits for approval in Seerr; false when Seerr
    /// cannot be asked or the request is gone.
    /// </summary>
    public async Task<bool> IsPendingAsync(int requestId, CancellationToken token)
    {
        var r = await CallAsync(HttpMethod.Get, "/request/" + requestId, null, token).ConfigureAwait(false);
        // Any failure, including a refused key, counts as not pending.
        return r.Status == 200 && r.Json is { } req && Number(req, "status") is 1;
    }

    /// <summary>
    /// The title behind a tile: its state in Seerr, its seasons and the running
    /// download; null when Seerr does not answer with the title.
    /// </summary>
    public async Task<SeerrTitle?> TitleAsync(string type, string tmdb, bool is4k, int? known, CancellationToken token,
        IReadOnlyCollection<int>? asked = null)
    {
        // German titles and overviews are asked for.
        var detail = await CallAsync(HttpMethod.Get, (type == "Series" ? "/tv/" : "/movie/") + tmdb + "?language=de", null, token).ConfigureAwait(false);
        RequireKey(detail);
        if (detail.Status != 200 || detail.Json is not { } body)
        {
            return null;
        }

        return new SeerrTitle(Settled(Read(body, is4k, known), body, is4k, asked), SeasonsOf(body, is4k), ProgressOf(body, is4k));
    }

    /// <summary>
    /// Seerr's state of each title a search finds, keyed by kind and TMDb id.
    /// </summary>
    public async Task<Dictionary<string, string>> SearchStatesAsync(string term, CancellationToken token)
    {
        var r = await CallAsync(HttpMethod.Get, "/search?page=1&language=de&query=" + Uri.EscapeDataString(term), null, token).ConfigureAwait(false);
        RequireKey(r);

        // Per kind and id, because a movie and a show can share a number.
        return Hits(r).Where(h => h.State != null)
            .GroupBy(h => h.Kind + ":" + h.Tmdb)
            .ToDictionary(g => g.Key, g => g.First().State!);
    }

    /// <summary>
    /// One page of Seerr's own search for one kind.
    /// </summary>
    public async Task<List<SeerrHit>> SearchAsync(string term, string kind, int page, CancellationToken token)
    {
        // Seerr's search mixes kinds, so a page may hold fewer hits of the wanted kind than its
        // size.
        var r = await CallAsync(HttpMethod.Get, "/search?page=" + page + "&language=de&query=" + Uri.EscapeDataString(term), null, token).ConfigureAwait(false);
        RequireKey(r);
        return Hits(r).Where(h => h.Kind == kind).ToList();
    }

    /// <summary>The tiles before anyone has asked for one title.</summary>
    public async Task<List<SeerrHit>> TrendingAsync(string kind, int page, CancellationToken token)
    {
        // This week's trending titles of one kind.
        var r = Require(await CallAsync(HttpMethod.Get, "/discover/trending?page=" + page + "&language=de&timeWindow=week&mediaType=" + kind, null, token).ConfigureAwait(false), "Beliebtes");
        // The element is wrapped in a reply again so Hits can share its parsing.
        return Hits(new Reply(200, r, null)).Where(h => h.Kind == kind).ToList();
    }

    /// <summary>The Radarr or Sonarr servers configured in Seerr, 4K ones
    /// among them, with their profiles.</summary>
    public async Task<List<SeerrService>> ServicesAsync(string kind, CancellationToken token)
    {
        var r = Require(await CallAsync(HttpMethod.Get, "/service/" + kind, null, token).ConfigureAwait(false), "Server");
        var services = new List<SeerrService>();
        // A non-array reply gives an empty list, which RouteAsync reports as no server set up.
        if (r.ValueKind != JsonValueKind.Array)
        {
            return services;
        }

        foreach (var s in r.EnumerateArray())
        {
            // A server without a numeric id cannot be asked for its profiles and is skipped.
            if (Number(s, "id") is not int id)
            {
                continue;
            }

            // The list omits the profiles; each server's own detail carries them.
            var detail = await CallAsync(HttpMethod.Get, "/service/" + kind + "/" + id, null, token).ConfigureAwait(false);
            // A failed detail call gives the server no profiles instead of failing the whole list.
            var profiles = detail.Json is { } doc && doc.ValueKind == JsonValueKind.Object
                && doc.TryGetProperty("profiles", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Where(x => Number(x, "id") != null).Select(x => new SeerrProfile(Number(x, "id")!.Value, Text(x, "name") ?? "Profil " + Number(x, "id"))).ToList()
                : [];

            services.Add(new SeerrService(id, Text(s, "name") ?? kind + " " + id, Flag(s, "is4k"), Flag(s, "isDefault"), Number(s, "activeProfileId"), profiles));
        }

        return services;
    }

    /// <summary>
    /// Every request Seerr holds that is pending or approved and whose title
    /// is not yet available.
    /// </summary>
    public async Task<List<SeerrRequest>> OpenRequestsAsync(CancellationToken token)
    {
        // The newest hundred requests of every kind.
        var r = Require(await CallAsync(HttpMethod.Get, "/request?take=100&skip=0&filter=all&sort=added&sortDirection=desc", null, token).ConfigureAwait(false), "Anfragen");
        var list = new List<SeerrRequest>();
        if (!r.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (var req in results.EnumerateArray())
        {
            // Only pending (1) and approved (2) requests with a TMDb id are kept.
            if (Number(req, "id") is not int id || Number(req, "status") is not (1 or 2) || !req.TryGetProperty("media", out var media) || Number(media, "tmdbId") is not int tmdb)
            {
                continue;
            }

            var kind = Text(media, "mediaType") ?? Text(req, "type");
            var is4k = Flag(req, "is4k");
            var own = Number(media, is4k ? "status4k" : "status");
            // Status 5 of the media means the copy for this quality is available, so the request
            // is no longer open.
            if (kind is not ("movie" or "tv") || own is 5)
            {
                continue;
            }

            var seasons = req.TryGetProperty("seasons", out var seas) && seas.ValueKind == JsonValueKind.Array
                ? seas.EnumerateArray().Select(x => Number(x, "seasonNumber") ?? 0).ToList()
                : [];
            var by = req.TryGetProperty("requestedBy", out var u) ? u : default;
            var names = new[] { Text(by, "jellyfinUsername"), Text(by, "username"), Text(by, "displayName") }.Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();
            list.Add(new SeerrRequest(
                id,
                Number(req, "status")!.Value,
                kind,
                tmdb.ToString(CultureInfo.InvariantCulture),
                Number(media, "tvdbId")?.ToString(CultureInfo.InvariantCulture),
                is4k,
                own == 3 ? "processing" : own == 4 ? "partial" : RequestState(Number(req, "status"))!,
                seasons,
                DateTime.TryParse(Text(req, "createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at) ? at : null,
                Number(by, "id"),
                Compact(Text(by, "jellyfinUserId")),
                names));
        }

        return list;
    }

    /// <summary>Seerr's own record of one open request, as a wish with the same
    /// shape as one of the plugin's.</summary>
    public async Task<WishItem?> WishFromAsync(SeerrRequest q, CancellationToken token)
    {
        // The IMDb and TVDB ids come from the external ids where the title
        // itself lacks them.
        var d = await CallAsync(HttpMethod.Get, (q.Kind == "tv" ? "/tv/" : "/movie/") + q.Tmdb + "?language=de", null, token).ConfigureAwait(false);
        RequireKey(d);
        if (d.Status != 200 || d.Json is not { } body || (Text(body, "title") ?? Text(body, "name")) is not { } title)
        {
            return null;
        }

        // Without externalIds, x is a default element, which Text and Number treat as having no
        // fields.
        var x = body.TryGetProperty("externalIds", out var v) ? v : default;
        var imdb = Text(body, "imdbId") ?? Text(x, "imdbId");
        var overview = Text(body, "overview");

        return new WishItem
        {
            Type = q.Kind == "tv" ? "Series" : "Movie",
            Title = title.Length > 200 ? title[..200] : title,
            Year = YearOf(Text(body, "releaseDate") ?? Text(body, "firstAirDate")),
            Tmdb = q.Tmdb,
            Tvdb = q.Tvdb ?? (Number(x, "tvdbId") is int tv ? tv.ToString(CultureInfo.InvariantCulture) : null),
            Imdb = string.IsNullOrEmpty(imdb) ? null : imdb.ToLowerInvariant(),
            Poster = PosterUrl(Text(body, "posterPath")),
            Overview = overview != null && overview.Length > 2000 ? overview[..2000] : overview,
            Seasons = WishlistStore.CleanSeasons(q.Seasons),
        };
    }

    /// <summary>
    /// A TMDb poster link at the width used for lists; null without a path.
    /// </summary>
    public static string? PosterUrl(string? path)
        => string.IsNullOrEmpty(path) ? null : "https://image.tmdb.org/t/p/w342" + path;

    private static List<SeerrHit> Hits(Reply r)
    {
        List<SeerrHit> list = [];
        if (r.Json is not { } doc || !doc.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (var e in results.EnumerateArray())
        {
            var kind = Text(e, "mediaType");
            if (kind is not ("movie" or "tv") || Number(e, "id") is not int id || (Text(e, "title") ?? Text(e, "name")) is not { } title)
            {
                continue;
            }

            // Seerr's own media status for the title.
            var state = e.TryGetProperty("mediaInfo", out var info)
                ? Number(info, "status") switch { 5 => "available", 4 => "partial", 3 => "processing", 2 => "pending", _ => null }
                : null;
            list.Add(new SeerrHit(kind, id.ToString(CultureInfo.InvariantCulture), title, YearOf(Text(e, "releaseDate") ?? Text(e, "firstAirDate")), Text(e, "posterPath"), Text(e, "overview"), state));
        }

        return list;
    }

    // Whether a season has aired yet; one without an air date field counts as aired.
    private static bool AiredOf(JsonElement season)
        => !season.TryGetProperty("airDate", out _)
            || (DateTime.TryParse(Text(season, "airDate"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var aired) && aired <= DateTime.UtcNow);

    /// <summary>
    /// Empty and duplicate names are dropped before taking the first few.
    /// </summary>
    private static List<string> NamesOf(JsonElement e, string name, int take) =>
        e.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Select(x => Text(x, "name")).OfType<string>().Where(x => x.Length > 0).Distinct().Take(take).ToList()
            : [];

    /// <summary>
    /// What a title page needs beyond the poster: the one-liner, rating, length,
    /// release and genres as TMDb carries them, the cast, who directs a film, and
    /// the show's creators, network and season count.
    /// Strings as TMDb keeps them, so the German one stays where there is one.
    /// </summary>
    public async Task<SeerrDetails?> DetailsAsync(string type, string tmdb, CancellationToken token)
    {
        var series = type == "Series";
        var detail = await CallAsync(HttpMethod.Get, (series ? "/tv/" : "/movie/") + tmdb + "?language=de", null, token).ConfigureAwait(false);
        RequireKey(detail);
        if (detail.Status != 200 || detail.Json is not { ValueKind: JsonValueKind.Object } body)
        {
            return null;
        }

        // A zero average means no votes and is shown as no rating.
        double? rating = body.TryGetProperty("voteAverage", out var vote) && vote.ValueKind == JsonValueKind.Number && vote.GetDouble() > 0 ? vote.GetDouble() : null;

        // A film carries one runtime; a show carries one per episode, and the
        // first one speaks for the typical length.
        int? runtime = Number(body, "runtime");
        if (series && body.TryGetProperty("episodeRunTime", out var runs) && runs.ValueKind == JsonValueKind.Array && runs.GetArrayLength() > 0 && runs[0].ValueKind == JsonValueKind.Number)
        {
            runtime = runs[0].GetInt32();
        }

        var creators = series ? NamesOf(body, "createdBy", 4) : [];
        var cast = new List<string>();
        if (body.TryGetProperty("credits", out var credits) && credits.ValueKind == JsonValueKind.Object)
        {
            cast = NamesOf(credits, "cast", 10);

            // Who directs a film.
            if (!series && credits.TryGetProperty("crew", out var crew) && crew.ValueKind == JsonValueKind.Array)
            {
                creators = crew.EnumerateArray().Where(c => Text(c, "job") == "Director").Select(c => Text(c, "name")).OfType<string>().Distinct().Take(4).ToList();
            }
        }

        return new SeerrDetails(
            Text(body, "tagline"),
            rating,
            runtime,
            Text(body, series ? "firstAirDate" : "releaseDate"),
            Text(body, "status"),
            NamesOf(body, "genres", 6),
            creators,
            NamesOf(body, series ? "networks" : "productionCompanies", 4),
            cast,
            Number(body, "numberOfSeasons"),
            Number(body, "numberOfEpisodes"));
    }

    private static List<SeerrSeason> SeasonsOf(JsonElement details, bool is4k)
    {
        // Seerr's own verdicts are the truth; the open requests add what still lies
        // ahead, which its "status" does not know yet.
        var known = new Dictionary<int, string>();
        if (details.TryGetProperty("mediaInfo", out var info) && info.ValueKind == JsonValueKind.Object)
        {
            if (info.TryGetProperty("requests", out var reqs) && reqs.ValueKind == JsonValueKind.Array)
            {
                // Only requests of the same 4K kind that are pending or approved count.
                foreach (var q in reqs.EnumerateArray().Where(q => Flag(q, "is4k") == is4k && Number(q, "status") is 1 or 2))
                {
                    if (q.TryGetProperty("seasons", out var seas) && seas.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var n in seas.EnumerateArray().Select(s => Number(s, "seasonNumber")).OfType<int>())
                        {
                            known[n] = "pending";
                        }
                    }
                }
            }

            // Season verdicts run after the requests so they overwrite "pending" where Seerr has a
            // state.
            if (info.TryGetProperty("seasons", out var sv) && sv.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in sv.EnumerateArray())
                {
                    if (Number(s, "seasonNumber") is int n && (Number(s, is4k ? "status4k" : "status") is int v
                        ? v switch { 5 => "available", 4 => "partial", 3 => "processing", 2 => "pending", _ => null } : null) is { } state)
                    {
                        known[n] = state;
                    }
                }
            }
        }

        if (!details.TryGetProperty("seasons", out var seasons) || seasons.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return seasons.EnumerateArray()
            .Where(s => Number(s, "seasonNumber") is > 0)
            .Select(s => new SeerrSeason(Number(s, "seasonNumber")!.Value, Text(s, "name"), Number(s, "episodeCount"), known.GetValueOrDefault(Number(s, "seasonNumber")!.Value), AiredOf(s)))
            .OrderBy(s => s.Number)
            .ToList();
    }

    private static SeerrProgress? ProgressOf(JsonElement details, bool is4k)
    {
        if (!details.TryGetProperty("mediaInfo", out var info) || info.ValueKind != JsonValueKind.Object
            || !info.TryGetProperty(is4k ? "downloadStatus4k" : "downloadStatus", out var dl) || dl.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        double size = 0, left = 0;
        var n = 0;
        DateTime? eta = null;
        foreach (var f in dl.EnumerateArray())
        {
            if (f.ValueKind == JsonValueKind.Object && f.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number)
            {
                // Files without a numeric size are skipped entirely, so they add nothing to the
                // count.
                size += s.GetDouble();
                left += f.TryGetProperty("sizeLeft", out var l) && l.ValueKind == JsonValueKind.Number ? l.GetDouble() : 0;
                n++;
                // The soonest file's ETA stands for the whole.
                if (DateTime.TryParse(Text(f, "estimatedCompletionTime"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
                    && (eta == null || at < eta))
                {
                    eta = at;
                }
            }
        }

        // For 10 GB total with 2.5 GB left, progress is 75; the clamp keeps odd sizeLeft values
        // within 0 to 100.
        return size > 0 ? new SeerrProgress(Math.Clamp((size - left) / size * 100, 0, 100), eta, n) : null;
    }

    /// <summary>
    /// The year at the head of an ISO date, or null without one; the first four
    /// characters are the year, and a title not yet dated has none.
    /// </summary>
    private static int? YearOf(string? date)
        => date is { Length: >= 4 } && int.TryParse(date.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            ? year
            : null;

    private static bool Flag(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    // The title's detail path.
    private static string Detail(WishItem w)
        => (w.Type == "Series" ? "/tv/" : "/movie/") + w.Tmdb;

    /// <summary>Seerr calls a show partly available even when every season
    /// asked for is there; then it counts as available.</summary>
    private static SeerrInfo Settled(SeerrInfo info, JsonElement details, bool is4k, IReadOnlyCollection<int>? asked)
    {
        // An empty or missing list of asked seasons leaves "partial" unchanged.
        if (info.State != "partial" || asked == null || asked.Count <= 0)
        {
            return info;
        }

        var states = SeasonsOf(details, is4k);
        // Every asked season must be listed and available; an asked season Seerr does not list
        // keeps the show partial.
        return asked.All(n => states.Any(s => s.Number == n && s.State == "available"))
            ? info with { State = "available" }
            : info;
    }

    private static SeerrInfo Read(JsonElement details, bool is4k, int? known)
    {
        if (!details.TryGetProperty("mediaInfo", out var info) || info.ValueKind != JsonValueKind.Object)
        {
            return new SeerrInfo(null, null);
        }

        // Seerr may hold several requests for one title: the one the wish
        // knows first, otherwise the newest.
        var requests = info.TryGetProperty("requests", out var reqs) && reqs.ValueKind == JsonValueKind.Array
            ? reqs.EnumerateArray().Where(r => r.TryGetProperty("is4k", out var flag) && flag.ValueKind == (is4k ? JsonValueKind.True : JsonValueKind.False)).ToList()
            : [];
        var request = requests.Where(r => Number(r, "id") == known).Cast<JsonElement?>().FirstOrDefault()
            ?? requests.OrderByDescending(r => Number(r, "id") ?? 0).Cast<JsonElement?>().FirstOrDefault();
        // With no request found, the id the wish already knows is kept.
        var id = request is { } found ? Number(found, "id") : known;

        // The item's own state overrules the request: once a copy is complete, no
        // request decides over whether there is anything left to order.
        if (Number(info, is4k ? "status4k" : "status") is int own)
        {
            switch (own)
            {
                case 5:
                    return new SeerrInfo("available", id);
                case 4:
                    return new SeerrInfo("partial", id);
                case 3:
                    return new SeerrInfo("processing", id);
            }
        }

        // Otherwise the request's own state.
        return new SeerrInfo(request is { } chosen ? RequestState(Number(chosen, "status")) : null, id);
    }

    // Seerr's request status: PENDING 1, APPROVED 2, DECLINED 3, FAILED 4, COMPLETED 5.
    private static string? RequestState(int? status)
        => status switch { 1 => "pending", 2 => "approved", 3 => "declined", 4 => "failed", 5 => "available", _ => null };

    // The account's display name, else its user name, else its Jellyfin user name.
    private static string? NameOf(JsonElement user)
        => Text(user, "displayName") ?? Text(user, "username") ?? Text(user, "jellyfinUsername");

    /// <summary>
    /// Removes dashes and lowers case, so ids with and without dashes compare equal.
    /// </summary>
    private static string? Compact(string? id)
        => id?.Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant();

    private static bool Same(string? a, string? b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Numbers that are not whole or do not fit an int count as missing.
    /// </summary>
    private static int? Number(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    private sealed record Reply(int Status, JsonElement? Json, string? Message);
}
