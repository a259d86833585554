using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

// Works out the real client address. The peer can name any host it likes in
// X-Forwarded-For, so that header is only believed when the peer is one the
// admin trusts; the chain is then read from the right, skipping trusted
// (proxy) hops until the first untrusted address.
public sealed record ClientIpResult(IPAddress? Ip, bool Reliable, string Source, IPAddress? Direct);

public static class ClientIpResolver
{
    private const string ItemKey = "bj.client.ip";

    // Pure, so it can be tested without a live request. `trusted` is the parsed
    // list of trusted proxy networks.
    public static ClientIpResult Resolve(IPAddress? remote, string? forwardedFor, string? realIp, string? forwarded, IReadOnlyList<MultiIpNet> trusted)
    {
        if (remote == null)
        {
            return new ClientIpResult(null, false, "none", null);
        }

        var peer = MultiIpNet.Plain(remote)!;
        string source;
        List<string> chain;
        if (!string.IsNullOrWhiteSpace(forwardedFor))
        {
            // Only the first header found is used, in the order X-Forwarded-For, Forwarded,
            // X-Real-IP; the others are ignored even if they disagree.
            chain = forwardedFor.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            source = "x-forwarded-for";
        }
        else if (!string.IsNullOrWhiteSpace(forwarded))
        {
            chain = ForwardedHops(forwarded);
            source = "forwarded";
        }
        else if (!string.IsNullOrWhiteSpace(realIp))
        {
            chain = new() { realIp.Trim() };
            source = "x-real-ip";
        }
        else
        {
            chain = new List<string>();
            source = "direct";
        }

        // Trust is decided only on the connecting peer; header values count for nothing until the
        // peer is a trusted proxy.
        var peerTrusted = trusted.Any(t => t.Contains(peer));
        if (!peerTrusted)
        {
            // An arbitrary peer can put anything in the headers; only the peer
            // itself is known, and it is its own answer.
            return new ClientIpResult(peer, source == "direct", "direct", peer);
        }

        if (source == "direct")
        {
            return new ClientIpResult(peer, true, "direct", peer);
        }

        // Walk right to left; stop at the first hop that is not a trusted proxy.
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            // Any unparsable hop stops the walk, since the hops to its left can no longer be tied
            // to a proxy chain.
            var hop = ParseHop(chain[i]);
            if (hop == null)
            {
                return new ClientIpResult(null, false, "invalid", peer);
            }

            if (!trusted.Any(t => t.Contains(hop)))
            {
                return new ClientIpResult(hop, true, source, peer);
            }
        }

        // Every hop was a trusted proxy, so the leftmost hop is the client.
        return new ClientIpResult(chain.Count == 0 ? null : ParseHop(chain[0]), chain.Count > 0, chain.Count == 0 ? "invalid" : source, peer);
    }

    private static List<string> ForwardedHops(string header)
    {
        var hops = new List<string>();
        foreach (var element in header.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = element.Split(';', StringSplitOptions.TrimEntries).FirstOrDefault(p => p.StartsWith("for=", StringComparison.OrdinalIgnoreCase));
            // An element without a for= pair adds an empty hop, which ParseHop rejects, so the
            // walk stops there.
            hops.Add(pair == null ? string.Empty : pair[4..]);
        }

        return hops;
    }

    private static IPAddress? ParseHop(string raw)
    {
        var text = raw.Trim().Trim('"');
        // Bracketed IPv6, with or without a port, as in "[2001:db8::1]:443"; a missing closing
        // bracket leaves empty text that fails to parse.
        if (text.StartsWith('['))
        {
            var end = text.IndexOf(']');
            text = end > 0 ? text[1..end] : string.Empty;
        }
        else if (text.Count(c => c == ':') == 1)
        {
            // IPv4 with a port.
            text = text[..text.IndexOf(':')];
        }

        // Passed through Plain so the result matches the form used for the peer when checked
        // against the trusted networks.
        return IPAddress.TryParse(text, out var ip) ? MultiIpNet.Plain(ip) : null;
    }

    public static ClientIpResult Evaluate(HttpContext context, IReadOnlyList<MultiIpNet> trusted)
    {
        var headers = context.Request.Headers;
        return Resolve(
            context.Connection.RemoteIpAddress,
            headers["X-Forwarded-For"].ToString(),
            headers["X-Real-IP"].ToString(),
            headers["Forwarded"].ToString(),
            trusted);
    }

    // The validated result the middleware stored, recomputed with a headers-only
    // evaluation if something outside the middleware asks.
    public static ClientIpResult Current(HttpContext context)
    {
        // With an empty trusted list no peer is trusted, so the fallback never believes headers
        // and returns the direct peer.
        return context.Items[ItemKey] as ClientIpResult ?? Evaluate(context, System.Array.Empty<MultiIpNet>());
    }

    public static string? Text(HttpContext context) => Current(context).Ip?.ToString();

    public static void Store(HttpContext context, ClientIpResult result) => context.Items[ItemKey] = result;
}

// Makes the rest of the pipeline see the resolved client address through
// RemoteIpAddress rather than the raw header.
public class ClientIpMiddleware
{
    private readonly RequestDelegate _next;

    public ClientIpMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, MediaBrowser.Common.Configuration.IApplicationPaths paths)
    {
        // Must run before anything that reads RemoteIpAddress, so those later stages see the
        // resolved address.
        var result = ClientIpResolver.Evaluate(context, TrustedProxyStore.Parsed(paths));
        ClientIpResolver.Store(context, result);
        // Left alone when the source is direct, since RemoteIpAddress already holds the peer.
        if (result.Ip != null && result.Source != "direct")
        {
            context.Connection.RemoteIpAddress = result.Ip;
        }

        await _next(context).ConfigureAwait(false);
    }
}
