/*
 * Decides whether an incoming peer request may pass, using one fixed chain of checks in Evaluate.
 * The checks run in this order: module state, source address and block list, per-address rate, the
 * allow-list, per-endpoint rate, auth fields, instance state, per-instance rate, source rule,
 * target, timestamp, signature (current then previous secret), nonce replay and pairing state. The
 * caller passes in the limiter and nonce cache, so their counters persist across calls. Failures
 * flagged as failure also count toward blocking the address.
 */
using System.Globalization;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Die einzige Bewertungsstelle für öffentliche Multi-Anfragen (ADR-0057).</summary>
public static class MultiFirewall
{
    /// <summary>Ein freigegebener Endpunkt.</summary>
    /// <param name="Method">Erwartete HTTP-Methode in Großschrift.</param>
    /// <param name="Path">Exakter freigegebener Pfad.</param>
    /// <param name="NeedsPaired">Wahr, wenn nur eine gekoppelte Quelle diesen Pfad benutzen darf.</param>
    /// <param name="IdSuffix">Wahr, wenn eine gültige Kennung nach einem Schrägstrich folgen muss.</param>
    private sealed record Endpoint(string Method, string Path, bool NeedsPaired, bool IdSuffix = false);

    /// <summary>
    /// Allow-list read by Array.Find, which takes the first entry whose method equals the
    /// upper-cased request method and whose path matches. Because the final check requires
    /// NeedsPaired to equal the instance's pairing state, Confirm is the only entry an unpaired
    /// instance can reach, and a paired instance cannot reach it.
    /// </summary>
    private static readonly Endpoint[] Table =
    [
        new("GET", "/BetterJellyfin/Multi/Peer/Hello", true),
        new("POST", "/BetterJellyfin/Multi/Peer/Rotate", true),
        new("POST", "/BetterJellyfin/Multi/Peer/Confirm", false),
        new("POST", "/BetterJellyfin/Multi/Peer/Directory", true),
        new("POST", "/BetterJellyfin/Multi/Peer/Verify", true),
        new("GET", "/BetterJellyfin/Multi/Peer/Libraries", true),
        new("POST", "/BetterJellyfin/Multi/Peer/Catalog", true),
        new("POST", "/BetterJellyfin/Multi/Peer/Sync", true),
        new("POST", "/BetterJellyfin/Multi/Peer/Wish", true),
        new("POST", "/BetterJellyfin/Multi/Peer/WishStatus", true),
        new("POST", "/BetterJellyfin/Multi/Peer/WishMessage", true),
        new("GET", "/BetterJellyfin/Multi/Peer/Wishes", true),
        new("GET", "/BetterJellyfin/Multi/Peer/Users", true),
        new("GET", "/BetterJellyfin/Multi/Peer/UserImage", true, true),
        new("POST", "/BetterJellyfin/Multi/Peer/UserAction", true),
        new("GET", "/BetterJellyfin/Multi/Peer/ShareOptions", true),
        new("GET", "/BetterJellyfin/Multi/Peer/ShareRequests", true),
        new("POST", "/BetterJellyfin/Multi/Peer/ShareRequests", true),
        new("GET", "/BetterJellyfin/Multi/Peer/Profile", true),
        new("GET", "/BetterJellyfin/Multi/Peer/Merged", true),
        new("GET", "/BetterJellyfin/Multi/Peer/LibraryImage", true, true),
        new("GET", "/BetterJellyfin/Multi/Peer/Blocks", true),
        new("POST", "/BetterJellyfin/Multi/Peer/Blocks", true),
        new("GET", "/BetterJellyfin/Multi/Peer/LiveChannels", true),
        new("GET", "/BetterJellyfin/Multi/Peer/LiveGuide", true),
        new("GET", "/BetterJellyfin/Multi/Peer/LiveImage", true, true),
        new("GET", "/BetterJellyfin/Multi/Peer/LiveStream", true, true),
        new("GET", "/BetterJellyfin/Multi/Peer/Media", true, true),
        new("HEAD", "/BetterJellyfin/Multi/Peer/Media", true, true),
    ];

    /// <summary>Pfadanfang der Mediendownloads; für sie gelten um MediaFactor erhöhte Grenzen (ADR-0059).</summary>
    private const string MediaPrefix = "/BetterJellyfin/Multi/Peer/Media";

    /// <summary>
    /// Example: with PeerIpPerMinute 30, media paths get 300 per minute. The per-endpoint limit
    /// applies the same factor to every IdSuffix entry, not only Media.
    /// </summary>
    private const int MediaFactor = 10;

    private static bool PathMatches(Endpoint e, string path)
    {
        if (!e.IdSuffix)
        {
            return e.Path.Equals(path, StringComparison.OrdinalIgnoreCase);
        }

        // The length check requires at least one character after the slash; the remainder, such as
        // "abc" in ".../Media/abc", must then pass ValidItemId.
        return path.Length > e.Path.Length + 1
            && path.StartsWith(e.Path + "/", StringComparison.OrdinalIgnoreCase)
            && MultiStreamToken.ValidItemId(path[(e.Path.Length + 1)..]);
    }

    /// <summary>Prüft eine Anfrage; die Reihenfolge steht in ADR-0057 unter B.3.</summary>
    public static MultiDecision Evaluate(
        MultiPeerRequest r,
        MultiData data,
        MultiNonceCache nonces,
        MultiLimiter limiter,
        DateTime now,
        Func<string, string> unprotect)
    {
        // Only calls flagged failure from a reliable address reach limiter.Failure; if that
        // reports a block, the reason gets the suffix. Rate-limit rejections, unknown address and
        // disabled instances never count.
        MultiDecision Fail(int status, string reason, bool failure = false)
        {
            if (failure && r.IpReliable)
            {
                if (r.Ip != null && limiter.Failure(r.Ip.ToString(), now, data.FailLimit, data.BlockMinutes))
                {
                    reason += " (Adresse gesperrt)";
                }
            }

            return new(false, status, reason);
        }

        if (data.Unreadable || !data.Enabled)
        {
            return Fail(404, "Modul aus oder Daten unlesbar");
        }

        if (r.Ip == null)
        {
            return Fail(403, "Quelladresse unbekannt");
        }

        var ip = r.Ip.ToString();
        // Blocked addresses are rejected before any rate bucket is counted.
        if (limiter.IsBlocked(ip, now))
        {
            return Fail(403, "Adresse gesperrt");
        }

        // Mediendownloads zählen je Adresse mit höherer Grenze, nicht je Datei (ADR-0059).
        var media = r.Path.StartsWith(MediaPrefix + "/", StringComparison.OrdinalIgnoreCase);
        // Media paths use a separate "ipm|" bucket, so downloads do not use up the ordinary "ip|"
        // budget. The prefix test ignores the method.
        if (!limiter.Allow((media ? "ipm|" : "ip|") + ip, media ? data.PeerIpPerMinute * MediaFactor : data.PeerIpPerMinute, now))
        {
            return Fail(429, "Limit je Adresse");
        }

        var endpoint = Array.Find(Table, e => e.Method == r.Method.ToUpperInvariant() && PathMatches(e, r.Path));
        if (endpoint == null)
        {
            return Fail(403, "Endpunkt nicht freigegeben", failure: true);
        }

        // The key uses the table path, not the request path, so all ids under one endpoint share a
        // single bucket.
        if (!limiter.Allow("ep|" + ip + "|" + endpoint.Path, endpoint.IdSuffix ? data.PeerEndpointPerMinute * MediaFactor : data.PeerEndpointPerMinute, now))
        {
            return Fail(429, "Limit je Endpunkt");
        }

        // A nonce longer than 80 characters is rejected along with missing fields.
        if (string.IsNullOrEmpty(r.Sender) || string.IsNullOrEmpty(r.Target) || string.IsNullOrEmpty(r.Time)
            || string.IsNullOrEmpty(r.Nonce) || string.IsNullOrEmpty(r.Signature) || r.Nonce.Length > 80)
        {
            return Fail(401, "Authentifizierung fehlt", failure: true);
        }

        var instance = data.Instances.Find(i => i.Id == r.Sender);
        if (instance == null)
        {
            return Fail(401, "Unbekannte Instanz", failure: true);
        }

        if (!instance.Enabled)
        {
            return Fail(403, "Instanz deaktiviert");
        }

        // An empty stored secret is treated like a revoked token.
        if (instance.Revoked || instance.Secret.Length == 0)
        {
            return Fail(401, "Token widerrufen", failure: true);
        }

        if (instance.SecretExpires is { } exp && exp <= now)
        {
            return Fail(401, "Token abgelaufen", failure: true);
        }

        // An unpaired instance is accepted only while InviteExpires is set and still in the
        // future.
        if (!instance.Paired && (instance.InviteExpires is not { } inviteEnd || inviteEnd <= now))
        {
            return Fail(401, "Einladung abgelaufen", failure: true);
        }

        // Counted per instance once the instance is known to be usable, before the source-address
        // check.
        if (!limiter.Allow("inst|" + instance.Id, data.PeerInstancePerMinute, now))
        {
            return Fail(429, "Limit je Instanz");
        }

        // The matching rule comes back through out and is returned in the success decision.
        if (!MultiNetwork.SourceAllowed(instance, r.Ip, now, data.DnsStaleHours, out var rule))
        {
            return Fail(403, "Quelladresse nicht freigegeben", failure: true);
        }

        if (r.Target != data.InstanceId)
        {
            return Fail(401, "Falsche Zielinstanz", failure: true);
        }

        // NumberStyles.None allows only digits, with no sign. The value must lie within 120
        // seconds of now; for example, now 1000000 and time 999870 differ by 130 and fail.
        if (!long.TryParse(r.Time, NumberStyles.None, CultureInfo.InvariantCulture, out var time)
            || Math.Abs(new DateTimeOffset(now).ToUnixTimeSeconds() - time) > 120)
        {
            return Fail(401, "Zeitstempel ungültig", failure: true);
        }

        // The stored secret is passed through unprotect; a null result makes the signature
        // invalid. The signature covers method, path, query, time, nonce, sender, target and body
        // hash, compared with MultiSigning.Same.
        var verified = instance.Secret.Length == 0 ? null : unprotect(instance.Secret);
        var valid = verified != null
            && MultiSigning.Same(MultiSigning.Sign(verified, r.Method, r.Path, r.Query, time, r.Nonce, r.Sender, r.Target, r.BodyHash), r.Signature);

        // The previous secret is tried only while PreviousUntil is still ahead of now and that
        // secret is non-empty.
        if (!valid
            && instance.PreviousUntil is { } previousUntil
            && previousUntil > now
            && (instance.PreviousSecret.Length == 0 ? null : unprotect(instance.PreviousSecret)) is { } previous)
        {
            valid = MultiSigning.Same(MultiSigning.Sign(previous, r.Method, r.Path, r.Query, time, r.Nonce, r.Sender, r.Target, r.BodyHash), r.Signature);
        }

        if (!valid)
        {
            return Fail(401, "Signatur ungültig", failure: true);
        }

        // The nonce is consumed only after a valid signature, so a request that fails earlier
        // never enters the nonce cache.
        if (!nonces.TryUse(instance.Id, r.Nonce, now))
        {
            return Fail(401, "Wiederholte Anfrage", failure: true);
        }

        if (endpoint.NeedsPaired != instance.Paired)
        {
            return Fail(403, "Kopplungsstand passt nicht", failure: true);
        }

        // On success the decision carries the instance id and the source rule for the caller.
        return new(true, 200, string.Empty, instance.Id, rule);
    }
}
