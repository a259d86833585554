/*
 * Decides whether an incoming peer request may pass, returning a decision with status and reason
 * instead of throwing. Evaluate runs a fixed chain of checks in order: module state, source
 * address and block, address and endpoint rate limits, the allow-list, required headers, peer
 * state, per-instance limit, source rule, target, timestamp, signature, nonce and pairing state.
 * The first failing check returns through the local Reject. Some checks are marked as failures,
 * and Reject may count those against the source address in the shared limiter.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Firewall für die eingehende Seite der Multi-Jellyfin-Kopplung. Bewusst OHNE die sonstigen
/// Handler des Servers: jede Prüfung steht in dieser einen Funktion, auf Deutsch, mit Rückgabe
/// statt Exception.
/// </summary>
public static class MultiFirewall
{
    /// <summary>
    /// The check in Evaluate appends a slash, so only sub-paths under this prefix use the media
    /// bucket and the bare prefix does not.
    /// </summary>
    private const string MediaPrefix = "/BetterJellyfin/Multi/Peer/Media";

    /// <summary>
    /// Multiplies both the per-address and the per-endpoint limit for media or ID-suffixed
    /// endpoints. For example, PeerEndpointPerMinute 30 becomes 300.
    /// </summary>
    private const int MediaFactor = 10;

    /// <summary>Eine freigegebene Fremdanfrage. Mit <c>IdSuffix</c> folgt auf den Pfad genau ein
    /// Segment mit einer Artikel-ID, die im Programm geprüft wird.</summary>
    private sealed record Endpoint(string Method, string Path, bool NeedsPaired, bool IdSuffix = false);

    /// <summary>
    /// Array.Find takes the first entry whose method and path match. A path may appear once per
    /// method, as with ShareRequests, Blocks, LiveStream and Media. Confirm is the only entry with
    /// NeedsPaired false, so the final check in Evaluate accepts it only from unpaired peers.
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
        new("GET", "/BetterJellyfin/Multi/Peer/UserImage", true, IdSuffix: true),
        new("POST", "/BetterJellyfin/Multi/Peer/UserAction", true),
        new("GET", "/BetterJellyfin/Multi/Peer/ShareOptions", true),
        new("GET", "/BetterJellyfin/Multi/Peer/ShareRequests", true),
        new("POST", "/BetterJellyfin/Multi/Peer/ShareRequests", true),
        new("GET", "/BetterJellyfin/Multi/Peer/Profile", true),
        new("GET", "/BetterJellyfin/Multi/Peer/Merged", true),
        new("GET", "/BetterJellyfin/Multi/Peer/LibraryImage", true, IdSuffix: true),
        new("GET", "/BetterJellyfin/Multi/Peer/Blocks", true),
        new("POST", "/BetterJellyfin/Multi/Peer/Blocks", true),
        new("GET", "/BetterJellyfin/Multi/Peer/LiveChannels", true),
        new("GET", "/BetterJellyfin/Multi/Peer/LiveGuide", true),
        new("GET", "/BetterJellyfin/Multi/Peer/LiveImage", true, IdSuffix: true),
        new("GET", "/BetterJellyfin/Multi/Peer/LiveStream", true, IdSuffix: true),
        new("HEAD", "/BetterJellyfin/Multi/Peer/LiveStream", true, IdSuffix: true),
        new("GET", "/BetterJellyfin/Multi/Peer/Media", true, IdSuffix: true),
        new("HEAD", "/BetterJellyfin/Multi/Peer/Media", true, IdSuffix: true),
    ];

    /// <summary>Einen Endpunkt gegen die Adresse treffen. Ohne Id = genau die Adresse;
    /// mit Id = die Adresse, ein Schrägstrich und eine gültige Artikel-ID.</summary>
    private static bool PathMatches(Endpoint e, string path)
    {
        if (!e.IdSuffix)
        {
            // The exact path is compared without case, with nothing after it.
            return e.Path.Equals(path, StringComparison.OrdinalIgnoreCase);
        }

        // At least one character must follow the slash. For path
        // "/BetterJellyfin/Multi/Peer/Media/abc", the suffix "abc" is handed to ValidItemId, and
        // that check also covers any further slashes.
        return path.Length > e.Path.Length + 1
            && path.StartsWith(e.Path + '/', StringComparison.OrdinalIgnoreCase)
            && MultiStreamToken.ValidItemId(path[(e.Path.Length + 1)..]);
    }

    /// <summary>Eine Anfrage prüfen; der erste Fund entscheidet.</summary>
    public static MultiDecision Evaluate(
        MultiPeerRequest r,
        MultiData data,
        MultiNonceCache nonces,
        MultiLimiter limiter,
        DateTime now,
        Func<string, string> unprotect)
    {
        // None of the checks before the endpoint lookup is marked as a failure, so they never
        // count toward blocking the address.
        if (data.Unreadable || !data.Enabled)
        {
            return Reject(404, "Modul aus oder Daten unlesbar"); // wie nicht vorhanden
        }

        if (r.Ip is null)
        {
            return Reject(403, "Quelladresse unbekannt");
        }

        string ip = r.Ip.ToString();

        // This runs before any rate bucket is touched, so a blocked address consumes no budget.
        if (limiter.IsBlocked(ip, now))
        {
            return Reject(403, "Adresse gesperrt");
        }

        // Die Wiedergabe holt viele Teile in kurzer Zeit; sie bekommt einen eigenen, höheren Satz.
        bool media = r.Path.StartsWith(MediaPrefix + "/", StringComparison.OrdinalIgnoreCase);
        // The different key prefixes keep media traffic and other traffic from one address in
        // separate buckets.
        if (!limiter.Allow((media ? "ipm|" : "ip|") + ip, media ? data.PeerIpPerMinute * MediaFactor : data.PeerIpPerMinute, now))
        {
            return Reject(429, "Limit je Adresse");
        }

        // The request method is uppercased to match the table, and r.Path is matched on its own.
        Endpoint? endpoint = Array.Find(Table, e => e.Method == r.Method.ToUpperInvariant() && PathMatches(e, r.Path));
        if (endpoint is null)
        {
            return Reject(403, "Endpunkt nicht freigegeben", failure: true);
        }

        // The key uses the table path, not the request path, so all IDs under one suffixed
        // endpoint share a single bucket.
        int limit = endpoint.IdSuffix ? data.PeerEndpointPerMinute * MediaFactor : data.PeerEndpointPerMinute;
        if (!limiter.Allow("ep|" + ip + "|" + endpoint.Path, limit, now))
        {
            return Reject(429, "Limit je Endpunkt");
        }

        // Each signed field must be present before the peer is looked up, and the nonce is capped
        // at 80 characters.
        if (string.IsNullOrEmpty(r.Sender)
            || string.IsNullOrEmpty(r.Target)
            || string.IsNullOrEmpty(r.Time)
            || string.IsNullOrEmpty(r.Nonce)
            || string.IsNullOrEmpty(r.Signature)
            || r.Nonce.Length > 80)
        {
            return Reject(401, "Authentifizierung fehlt", failure: true);
        }

        MultiInstance? peer = data.Instances.Find(i => i.Id == r.Sender);
        if (peer is null)
        {
            return Reject(401, "Unbekannte Instanz", failure: true);
        }

        if (!peer.Enabled)
        {
            return Reject(403, "Instanz deaktiviert");
        }

        // An empty stored secret is treated the same as a revoked one.
        if (peer.Revoked || peer.Secret.Length == 0)
        {
            return Reject(401, "Token widerrufen", failure: true);
        }

        if (peer.SecretExpires is { } secretEnd && secretEnd <= now)
        {
            return Reject(401, "Token abgelaufen", failure: true);
        }

        // An unpaired peer passes only while an invite expiry is set and still in the future.
        if (!peer.Paired && (peer.InviteExpires is not { } invEnd || invEnd <= now))
        {
            return Reject(401, "Einladung abgelaufen", failure: true);
        }

        // This bucket is keyed by peer Id, so it applies across all source addresses of that
        // instance.
        if (!limiter.Allow("inst|" + peer.Id, data.PeerInstancePerMinute, now))
        {
            return Reject(429, "Limit je Instanz");
        }

        // The matched rule is passed out and carried into a successful decision.
        if (!MultiNetwork.SourceAllowed(peer, r.Ip, now, data.DnsStaleHours, out MultiIpRule? rule))
        {
            return Reject(403, "Quelladresse nicht freigegeben", failure: true);
        }

        if (r.Target != data.InstanceId)
        {
            return Reject(401, "Falsche Zielinstanz", failure: true);
        }

        // NumberStyles.None allows digits only, with no sign or whitespace. The time must lie
        // within 120 seconds of now: with now 1000, 880 passes and 879 fails.
        if (!long.TryParse(r.Time, NumberStyles.None, CultureInfo.InvariantCulture, out long time)
            || Math.Abs(new DateTimeOffset(now).ToUnixTimeSeconds() - time) > 120)
        {
            return Reject(401, "Zeitstempel ungültig", failure: true);
        }

        // An empty stored value never reaches unprotect, and a null result from unprotect counts
        // as not signed.
        bool SignedWith(string stored)
        {
            string? secret = stored.Length == 0 ? null : unprotect(stored);
            return secret is not null
                && MultiSigning.Same(
                    MultiSigning.Sign(secret, r.Method, r.Path, r.Query, time, r.Nonce, r.Sender, r.Target, r.BodyHash),
                    r.Signature);
        }

        // The previous secret is still accepted while PreviousUntil lies in the future, which
        // covers requests signed before a rotation.
        if (!SignedWith(peer.Secret)
            && !(peer.PreviousUntil is { } prevEnd && prevEnd > now && SignedWith(peer.PreviousSecret)))
        {
            return Reject(401, "Signatur ungültig", failure: true);
        }

        // The nonce is used up only after the signature holds, so unsigned requests cannot use up
        // a peer's nonces.
        if (!nonces.TryUse(peer.Id, r.Nonce, now))
        {
            return Reject(401, "Wiederholte Anfrage", failure: true);
        }

        // Requiring equality means paired peers cannot call Confirm, and unpaired peers can call
        // nothing else.
        if (endpoint.NeedsPaired != peer.Paired)
        {
            return Reject(403, "Kopplungsstand passt nicht", failure: true);
        }

        return new MultiDecision(true, 200, string.Empty, peer.Id, rule);

        MultiDecision Reject(int status, string reason, bool failure = false)
        {
            // A failure counts only when flagged and when the address is reliable. If Failure
            // returns true, the note about the block is appended to the reason.
            string full = failure && r.IpReliable && r.Ip is not null && limiter.Failure(r.Ip.ToString(), now, data.FailLimit, data.BlockMinutes)
                ? reason + " (Adresse gesperrt)"
                : reason;
            return new MultiDecision(false, status, full, null, null);
        }
    }

}
