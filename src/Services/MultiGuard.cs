/*
 * Puts MultiGuard ahead of the server's own middleware and sorts each request by whether its path
 * contains the Multi root. Requests outside the root may be refused on a backbone install, may
 * have a central login checked first, and are checked for missing rights. The rights check can
 * grant stream tickets for mirrored titles and mark the request, so that PlaybackInfo answers get
 * their paths rewritten. Requests inside the root go to one of three places: signed peer calls,
 * the admin area with its own address checks, or the stream handlers. The shared limiter, the
 * static nonce cache and the request items carry state between these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Reiht die Firewall am Anfang der Pipeline des Servers ein.
/// </summary>
public class MultiStartupFilter : IStartupFilter
{
    /// <summary>
    /// Setzt die Pipeline zusammen.
    /// </summary>
    /// <param name="next">Der Nachfolger.</param>
    /// <returns>Die neue Pipeline.</returns>
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        => app =>
        {
            // Registering before next(app) makes the guard run ahead of every middleware the
            // server adds, including its authentication.
            app.UseMiddleware<MultiGuard>();
            next(app);
        };
}

/// <summary>
/// Die Firewall für den Multi-Bereich. Sie prüft die Signatur im Rumpf, deshalb merkt sie ihn sich,
/// reicht den Strom weiter und liest ihn danach wieder frei.
/// </summary>
public class MultiGuard
{
    /// <summary>
    /// Merkposten, unter dem die Kennung der anfragenden Instanz liegt.
    /// </summary>
    public const string PeerKey = "bj.multi.peer";

    /// <summary>
    /// IssueTicket sets this item after it grants a stream ticket. InvokeAsync reads it later in
    /// the same request to decide whether to rewrite PlaybackInfo answers.
    /// </summary>
    private const string MirrorKey = "bj.multi.mirror";

    /// <summary>
    /// Matched case-insensitively anywhere in the path, so a base path in front of it is still
    /// recognised.
    /// </summary>
    private const string Root = "/BetterJellyfin/Multi";

    /// <summary>
    /// Byte cap for signed peer bodies, 65536 bytes.
    /// </summary>
    private const int MaxBody = 64 * 1024;

    /// <summary>
    /// Larger cap of 4194304 bytes, used only for paths ending in /Peer/Directory.
    /// </summary>
    private const int MaxDirectoryBody = 4 * 1024 * 1024;

    /// <summary>
    /// Allowance passed to the shared limiter under the key "admin|" plus the address, so it is
    /// counted apart from the address block itself.
    /// </summary>
    private const int AdminPerMinute = 300;

    private readonly RequestDelegate _next;

    /// <summary>
    /// Das Gedächtnis für doppelt gesendete Anfragen.
    /// </summary>
    private static readonly MultiNonceCache Nonces = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiGuard"/> class.
    /// </summary>
    public MultiGuard(RequestDelegate next) => this._next = next;

    /// <summary>
    /// Der Durchlauf.
    /// </summary>
    public async System.Threading.Tasks.Task InvokeAsync(HttpContext context, MediaBrowser.Common.Configuration.IApplicationPaths paths, MediaBrowser.Controller.Net.IAuthService auth, Microsoft.Extensions.Logging.ILogger<MultiGuard> logger)
    {
        // Example: "/base/BetterJellyfin/Multi/Peer/x" gives at = 5 and is handled inside the
        // root. "/BetterJellyfin/MultiX" has 'X' after the root and is treated as an ordinary
        // server path. A bare "/BetterJellyfin/Multi" counts as inside and ends in the 404 branch.
        var full = context.Request.Path.Value ?? string.Empty;
        var at = full.IndexOf(Root, StringComparison.OrdinalIgnoreCase);
        if (at < 0 || (full.Length > at + Root.Length && full[at + Root.Length] != '/'))
        {
            // On a backbone install, blocked paths are refused before any login or rights
            // handling.
            if (MultiStore.IsBackbone(paths) && MultiBackbone.Blocked(full))
            {
                await Refuse(context, 403).ConfigureAwait(false);
                return;
            }

            // Meldet sich ein zentraler Benutzer an, prüft die Quelle sein Passwort, bevor der Server es tut.
            if (HttpMethods.IsPost(context.Request.Method) && full.EndsWith("/Users/AuthenticateByName", StringComparison.OrdinalIgnoreCase)
                && MultiStore.MayHaveShadows(paths))
            {
                // Control always continues to the rights check after this call, whatever the
                // verification did.
                await context.RequestServices.GetRequiredService<MultiDirectoryService>().VerifyLoginAsync(context).ConfigureAwait(false);
            }

            // A non-null result is either the missing right's name or a fixed text for a block by
            // the source. Either way the request ends with 403.
            var missing = await MissingRight(context, paths, auth, full).ConfigureAwait(false);
            if (missing is not null)
            {
                MultiAudit.Add("feature.blocked", "user", full, "blockiert", "Fehlendes Recht: " + missing);
                await Refuse(context, 403).ConfigureAwait(false);
                return;
            }

            // The mirror item exists only when MissingRight granted a ticket during this request.
            // Rewriting therefore needs a mirrored title, a PlaybackInfo path and a non-empty own
            // URL.
            if (context.Items.ContainsKey(MirrorKey) && full.EndsWith("/PlaybackInfo", StringComparison.OrdinalIgnoreCase) && MultiStore.Read(paths).OwnUrl is string own && own.Length > 0)
            {
                await WithPublicPaths(context, own).ConfigureAwait(false);
                return;
            }

            await this._next(context).ConfigureAwait(false);
            return;
        }

        // Slicing at the root drops any base path, so every prefix test below compares against
        // Root directly.
        var part = full[at..];
        var data = MultiStore.Read(paths);
        // The reliability flag is passed on to the handlers and, in the admin area, decides
        // whether failed logins are counted.
        var client = ClientIpResolver.Current(context);
        var ip = client.Ip;
        var reliable = client.Reliable;

        // With no trailing slash here, "/Peer" itself and any path that continues those letters
        // both land in the peer branch.
        if (part.StartsWith(Root + "/Peer", StringComparison.OrdinalIgnoreCase))
        {
            await GuardPeer(context, paths, data, part, ip, reliable, logger).ConfigureAwait(false);
        }
        else if (part.StartsWith(Root + "/Admin/", StringComparison.OrdinalIgnoreCase))
        {
            await GuardAdmin(context, data, part, ip, reliable).ConfigureAwait(false);
        }
        else if (part.StartsWith(Root + "/Stream/", StringComparison.OrdinalIgnoreCase))
        {
            // Only the rest after "/Stream/" is handed on. For "/BetterJellyfin/Multi/Stream/abc",
            // part[29..] is "abc".
            await context.RequestServices.GetRequiredService<MultiStreamService>().HandleAsync(context, data, part[(Root.Length + "/Stream/".Length)..], ip, reliable).ConfigureAwait(false);
        }
        else if (part.StartsWith(Root + "/LiveImage/", StringComparison.OrdinalIgnoreCase))
        {
            await context.RequestServices.GetRequiredService<MultiStreamService>().HandleLiveImageAsync(context, data, part[(Root.Length + "/LiveImage/".Length)..]).ConfigureAwait(false);
        }
        else if (part.StartsWith(Root + "/LiveStream/", StringComparison.OrdinalIgnoreCase))
        {
            await context.RequestServices.GetRequiredService<MultiStreamService>().HandleLiveAsync(context, data, part[(Root.Length + "/LiveStream/".Length)..]).ConfigureAwait(false);
        }
        else
        {
            // An unknown address is logged as "?".
            MultiAudit.Add("api.blocked", ip?.ToString() ?? "?", part, "blockiert", "Unbekannter Bereich");
            await Refuse(context, 404).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Welches Recht dem Benutzer laut Regelwerk fehlt.
    /// </summary>
    private static async System.Threading.Tasks.Task<string?> MissingRight(HttpContext context, MediaBrowser.Common.Configuration.IApplicationPaths paths, MediaBrowser.Controller.Net.IAuthService auth, string full)
    {
        // Rule lookup happens only when shadow users may exist. Without them, a play target
        // matters only if its second value is true.
        var shadows = MultiStore.MayHaveShadows(paths);
        var rule = shadows ? MultiAccess.RuleFor(context.Request.Method, full, context.Request.Query.ContainsKey("searchTerm")) : null;
        var play = MultiAccess.PlayTarget(full);
        // When there is neither a rule nor a relevant play target, no authentication call is made
        // at all.
        if (rule is null && (play is null || (!shadows && !play.Value.Item2)))
        {
            return null;
        }

        MediaBrowser.Controller.Net.AuthorizationInfo info;
        try
        {
            // An authentication failure returns null, so this check refuses nothing and leaves the
            // decision to the server. Cancellation is still rethrown.
            info = await auth.Authenticate(context.Request).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }

        // Anonymous and API-key requests are not checked against the user rules.
        if (!info.IsAuthenticated || info.IsApiKey)
        {
            return null;
        }

        var data = MultiStore.Read(paths);
        if (rule is not null && MultiAccess.Lacks(data, info.UserId, rule))
        {
            return rule;
        }

        // Play checks need the feature enabled, a library manager and an item that resolves from
        // the target id. Otherwise the result is null.
        if (play is not null && data.Enabled
            && context.RequestServices.GetService<MediaBrowser.Controller.Library.ILibraryManager>() is { } lib
            && lib.GetItemById(play.Value.Item1) is { } target)
        {
            // Live TV channels are decided only by the source block, without the movie or series
            // play rights.
            if (target is MediaBrowser.Controller.LiveTv.LiveTvChannel channel)
            {
                var origin = context.RequestServices.GetService<MultiLiveTvService>()?.SourceOf(channel);
                return origin is not null && MultiUserRules.LiveBlocked(data, origin.Value.Item1, origin.Value.Item2, info.UserId.ToString("N")) ? "Von der Quelle gesperrt" : null;
            }

            // Episodes need play.series, every other item needs play.movies.
            var rights = target is MediaBrowser.Controller.Entities.TV.Episode ? "play.series" : "play.movies";
            if (MultiAccess.Lacks(data, info.UserId, rights))
            {
                return rights;
            }

            // Tickets are issued only when the play target's second value is true and the user
            // object is available.
            if (play.Value.Item2 && info.User is { } viewer)
            {
                return IssueTicket(context, paths, data, target, viewer) ? "Von der Quelle gesperrt" : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Antwortet mit einem Statuscode und einem kurzen Text.
    /// </summary>
    private static async System.Threading.Tasks.Task Refuse(HttpContext context, int status)
    {
        // Status and content type are set before writing, because the first write starts the
        // response.
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync("Abgelehnt").ConfigureAwait(false);
    }

    /// <summary>
    /// Ob die Anfrage Anmeldedaten mitbringt.
    /// </summary>
    private static bool HasCredentials(HttpRequest request)
        => request.Headers.ContainsKey("Authorization") || request.Headers.ContainsKey("X-Emby-Authorization")
        || request.Headers.ContainsKey("X-Emby-Token") || request.Headers.ContainsKey("X-MediaBrowser-Token") || request.Query.ContainsKey("ApiKey");

    /// <summary>
    /// Der verwaltende Bereich: eigene Firewall, eigenes Limit, IP-Binding wenn eine Liste steht, sonst nur die
    /// Authentifizierung des Servers.
    /// </summary>
    private async System.Threading.Tasks.Task GuardAdmin(HttpContext context, MultiData data, string path, System.Net.IPAddress? ip, bool reliable)
    {
        var now = DateTime.UtcNow;
        var key = ip?.ToString() ?? "?";

        // A null address is refused outright, so the "?" key is only ever used for auditing.
        if (ip is null || MultiLimiter.Shared.IsBlocked(key, now))
        {
            MultiAudit.Add("admin.blocked", key, path, "blockiert", "Adresse gesperrt oder unbekannt");
            await Refuse(context, 403).ConfigureAwait(false);
            return;
        }

        if (!MultiLimiter.Shared.Allow("admin|" + key, AdminPerMinute, now))
        {
            MultiAudit.Add("ratelimit", key, path, "blockiert", "Limit Verwaltung");
            await Refuse(context, 429).ConfigureAwait(false);
            return;
        }

        // An empty list means no address binding. Entries that do not parse never match.
        if (data.AdminIps.Count > 0 && !data.AdminIps.Any(a => MultiIpNet.Parse(a)?.Contains(ip) == true))
        {
            MultiAudit.Add("admin.blocked", key, path, "blockiert", "Adresse nicht für die Verwaltung freigegeben");
            await Refuse(context, 403).ConfigureAwait(false);
            return;
        }

        // Authentication is judged by the server further down the pipeline, so the outcome is read
        // from the status afterwards.
        await this._next(context).ConfigureAwait(false);

        // Die Pruefung der Anmeldung sieht man erst nach dem Durchlauf der Pipeline.
        if (context.Response.StatusCode is 401 or 403)
        {
            MultiAudit.Add("admin.denied", key, path, "abgelehnt", "Keine Admin-Anmeldung");
            // Requests without credentials, or with an unreliable address, never add to the
            // failures that can block the address.
            if (reliable && HasCredentials(context.Request))
            {
                MultiLimiter.Shared.Failure(key, now, data.FailLimit, data.BlockMinutes);
            }
        }
    }

    /// <summary>
    /// Reicht einen anerkannten Absender durch, nachdem der Rumpf auf die Signatur geprüft wurde.
    /// </summary>
    private async System.Threading.Tasks.Task GuardPeer(HttpContext context, MediaBrowser.Common.Configuration.IApplicationPaths paths, MultiData data, string path, System.Net.IPAddress? ip, bool reliable, Microsoft.Extensions.Logging.ILogger logger)
    {
        var request = context.Request;
        // Only the directory endpoint gets the larger cap.
        var limit = path.EndsWith("/Peer/Directory", StringComparison.OrdinalIgnoreCase) ? MaxDirectoryBody : MaxBody;

        // A declared length over the cap is refused before any reading. Bodies without a declared
        // length are caught by the loop below.
        if (request.ContentLength is long declared && declared > limit)
        {
            await Refuse(context, 413).ConfigureAwait(false);
            return;
        }

        // Der Rumpf wird vorher gelesen, damit die Signatur über ihn geprüft werden kann.
        using var buffer = new MemoryStream();
        // Example with the 65536-byte cap: eight full 8192-byte chunks make exactly 65536 and
        // reading continues. A ninth chunk makes 73728 and the request is refused with 413.
        var chunk = new byte[8192];
        for (var n = await request.Body.ReadAsync(chunk, context.RequestAborted).ConfigureAwait(false); n > 0; n = await request.Body.ReadAsync(chunk, context.RequestAborted).ConfigureAwait(false))
        {
            buffer.Write(chunk, 0, n);
            if (buffer.Length > limit)
            {
                await Refuse(context, 413).ConfigureAwait(false);
                return;
            }
        }

        // Missing X-BJ headers become empty strings. The signature covers the hash of exactly the
        // bytes buffered above.
        var body = buffer.ToArray();
        var now = DateTime.UtcNow;
        var message = new MultiPeerRequest
        {
            Method = request.Method,
            Path = path,
            Query = request.QueryString.Value ?? string.Empty,
            Ip = ip,
            IpReliable = reliable,
            Sender = request.Headers["X-BJ-Instance"].ToString(),
            Target = request.Headers["X-BJ-Target"].ToString(),
            Time = request.Headers["X-BJ-Time"].ToString(),
            Nonce = request.Headers["X-BJ-Nonce"].ToString(),
            Signature = request.Headers["X-BJ-Signature"].ToString(),
            BodyHash = MultiSigning.BodyHash(body),
        };

        // Stored secrets are unprotected only through the callback the firewall is given.
        var decision = MultiFirewall.Evaluate(message, data, Nonces, MultiLimiter.Shared, now, s => MultiSecrets.Unprotect(paths, s));
        var key = ip?.ToString() ?? "?";
        if (!decision.Allowed)
        {
            if (decision.Status != 404)
            {
                // Ein unbekannter Weg ist Teil des Normalen, der verrät keinen Angriff.
                MultiAudit.Add(decision.Status == 429 ? "ratelimit" : "api.blocked", key, path, "blockiert", decision.Reason);
                logger.LogInformation("Better-Jellyfin: Instanz-Anfrage abgelehnt: {Reason}", decision.Reason);
            }

            await Refuse(context, decision.Status).ConfigureAwait(false);
            return;
        }

        // Contact times are recorded before forwarding, so they are stored even if a later handler
        // fails.
        Touch(paths, data, decision, now);
        // Downstream handlers read the accepted instance id from this item.
        context.Items[PeerKey] = decision.InstanceId;

        // The original stream has already been read to the end, so a fresh stream at position 0
        // replaces it.
        request.Body = new MemoryStream(body);
        await this._next(context).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the last contact time of the accepted instance and of the IP rule it matched.
    /// </summary>
    private static void Touch(MediaBrowser.Common.Configuration.IApplicationPaths paths, MultiData data, MultiDecision decision, DateTime now)
    {
        // Häufige Zeitstempel kosten unnötig Schreibvorgänge, deshalb nur einmal je Minute.
        if (data.Instances.Find(i => i.Id == decision.InstanceId)?.LastContact is DateTime seen && now - seen < TimeSpan.FromMinutes(1))
        {
            return;
        }

        // The callback's 0 is only a return value for Update and is not used here.
        MultiStore.Update(paths, d =>
        {
            // The instance is looked up again in the object handed to the callback, not in the
            // earlier snapshot.
            var inst = d.Instances.Find(i => i.Id == decision.InstanceId);
            if (inst is not null)
            {
                inst.LastContact = now;
                if (decision.Rule is not null)
                {
                    var rule = inst.IpRules.Find(r => r.Id == decision.Rule.Id);
                    if (rule is not null)
                    {
                        rule.LastSeen = now;
                    }
                }
            }

            return 0;
        });
    }

    /// <summary>
    /// Stellt für die gespiegelten Fassungen eines Titels Tickets aus, sofern für den Benutzer keine Sperre greift.
    /// </summary>
    /// <returns>{true}, wenn alle Fassungen gespiegelt und gesperrt sind.</returns>
    private static bool IssueTicket(HttpContext context, MediaBrowser.Common.Configuration.IApplicationPaths paths, MultiData data, MediaBrowser.Controller.Entities.BaseItem item, Jellyfin.Database.Implementations.Entities.User user)
    {
        // Every version of a video is a candidate. DistinctBy on Id removes the item when it shows
        // up again among its versions.
        var candidates = new List<MediaBrowser.Controller.Entities.BaseItem> { item };
        if (item is MediaBrowser.Controller.Entities.Video video)
        {
            candidates.AddRange(video.GetAllVersions());
        }

        var root = MultiCatalogStore.MirrorRoot(paths);
        var subject = user.Id.ToString("N");
        var targets = System.Linq.Enumerable.ToList(System.Linq.Enumerable.DistinctBy(candidates, c => c.Id));
        var mirrored = 0;
        var blocked = 0;
        MultiMirrorState? state = null;
        foreach (var target in targets)
        {
            var file = target.Path;
            // Only visible .strm files inside the mirror folder count; mirrored counts them, whether or
            // not a key can be read.
            if (file is null || !file.EndsWith(".strm", StringComparison.OrdinalIgnoreCase) || !MultiMapping.IsMirrored(file, root) || !target.IsVisible(user, false))
            {
                continue;
            }

            // Counted before the file is read, so a file without a readable key still counts as
            // mirrored without being blocked.
            mirrored++;

            try
            {
                // Read errors are swallowed by the catch below, so one unreadable file does not
                // stop the other versions.
                if (MultiStreamToken.MediaKeyOf(System.IO.File.ReadAllText(file)) is not string key)
                {
                    continue;
                }

                // Der Spiegelstand wird nur gelesen, wenn für den Benutzer überhaupt eine Sperre besteht.
                if (MultiUserRules.AnyBlock(data, subject))
                {
                    // The mirror state is read at most once per call, and only when the user has
                    // some block.
                    state ??= MultiCatalogStore.ReadState(paths);
                    var entry = state.Entries.Find(e => e.Owns(key));
                    if (entry is not null && MultiUserRules.Blocked(data, entry.SourcesFor(key), subject, entry.Key))
                    {
                        blocked++;
                        continue;
                    }
                }

                // Each unblocked version with a key gets its own ticket, and the mirror item marks
                // the request for path rewriting.
                MultiStreamTickets.Shared.Grant(key, user.Id, DateTime.UtcNow);
                context.Items[MirrorKey] = true;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
            }
        }

        // True only if there was at least one block and every distinct version was mirrored and
        // blocked. Example: two versions, both blocked, gives 2 == 2 == 2 and true. If one of them
        // received a ticket, the result is false and playback goes ahead.
        return blocked > 0 && blocked == mirrored && mirrored == targets.Count;
    }

    /// <summary>
    /// Reicht die Antwort weiter und ersetzt in JSON-Antworten die Pfade durch die öffentliche Adresse.
    /// </summary>
    private async System.Threading.Tasks.Task WithPublicPaths(HttpContext context, string own)
    {
        // Sonst antwortet der Server komprimiert, und das Ersetzen fände in gepackten Daten statt.
        context.Request.Headers.Remove("Accept-Encoding");
        var original = context.Response.Body;
        using var buffer = new MemoryStream();
        // The server writes into the buffer so that JSON can be changed before anything reaches
        // the client. The finally block restores the real stream even if the pipeline throws.
        context.Response.Body = buffer;

        try
        {
            await this._next(context).ConfigureAwait(false);
        }
        finally
        {
            context.Response.Body = original;
        }

        var answer = buffer.ToArray();
        // Answers that are not JSON are copied through byte for byte.
        if (context.Response.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
        {
            answer = System.Text.Encoding.UTF8.GetBytes(MultiMapping.PublicPaths(System.Text.Encoding.UTF8.GetString(answer), own));
            // The content length is set again because replacing paths can change the number of
            // bytes.
            context.Response.ContentLength = answer.Length;
        }

        await original.WriteAsync(answer, context.RequestAborted).ConfigureAwait(false);
    }
}
