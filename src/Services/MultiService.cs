/*
 * Keeps the state of connected instances current. CheckAsync resolves the domain again, stores the
 * outcome and, if the instance may be contacted, asks the peer for its hello; PingAsync only sends
 * the hello request. Every write goes through a MultiStore.Update callback that looks the instance
 * up again by id, because it can be removed between steps. Note folds a request result into
 * status, error, TLS state and contact time. ReadHello accepts a hello only if it names the
 * expected instance id.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Prüft verbundene Instanzen auf Namensauflösung und Erreichbarkeit.</summary>
public static class MultiService
{
    private const string System = "system";

    /// <summary>
    /// Returns the client IP found by ClientIpResolver as text, or null when none is known.
    /// </summary>
    public static string? SourceLabel(HttpContext context, MultiData data)
        => ClientIpResolver.Current(context).Ip?.ToString();

    public static string SystemSource => System;

    /// <summary>Löst eine Domain mit eigener Frist auf.</summary>
    private static async Task<(IPAddress[]? Answer, string? Error)> LookupAsync(string host, CancellationToken token)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Six-second limit, linked to the caller's token.
        cts.CancelAfter(TimeSpan.FromSeconds(6));
        try
        {
            return (await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false), null);
        }
        catch (Exception error) when (error is OperationCanceledException or SocketException)
        {
            // Rethrows only when the caller cancelled; a timeout or resolver failure becomes a
            // null answer with an error text.
            token.ThrowIfCancellationRequested();
            return (null, "Die Domain konnte nicht aufgelöst werden.");
        }
    }

    /// <summary>Löst die Domain einer Instanz neu auf und fragt sie nach ihrem Hallo.</summary>
    /// <param name="id">Die Id der zu prüfenden Instanz.</param>
    public static async Task CheckAsync(IApplicationPaths paths, string id, Microsoft.Extensions.Logging.ILogger logger, CancellationToken token)
    {
        var inst = MultiStore.Read(paths).Instances.Find(i => i.Id == id);
        if (inst is null)
        {
            return;
        }
        // Resolution runs before the store update, so the update callback never waits on DNS.
        var (answer, lookupError) = await LookupAsync(inst.Domain, token).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        MultiStore.Update<int>(paths, data =>
        {
            var current = data.Instances.Find(i => i.Id == id);
            if (current is null)
            {
                return 0;
            }
            var previousError = current.DnsError;
            // ApplyDns returns true when the stored addresses changed, and that change is audited
            // with the new list.
            if (MultiNetwork.ApplyDns(current, answer, lookupError, now))
            {
                MultiAudit.Add("dns.changed", current.Domain, string.Empty, "ok", "Neue Adressen: " + string.Join(", ", current.ResolvedIps));
            }
            // A DNS failure is audited only when its text differs from the previous error, so a
            // failure that repeats is recorded once.
            if (current.DnsError.Length > 0 && current.DnsError != previousError)
            {
                MultiAudit.Add("dns.failed", current.Domain, string.Empty, "fehler", current.DnsError);
            }
            current.LastCheck = now;
            return 0;
        });
        // Read again so the checks below see the state just written.
        var data = MultiStore.Read(paths);
        var current2 = data.Instances.Find(i => i.Id == id);
        if (current2 is null)
        {
            return;
        }
        // Ausgeschaltete, widerrufene oder ungepaarte Instanzen werden nicht angefragt, nur ihr Status wird gesetzt.
        if (!data.Enabled || !current2.Enabled || !current2.Paired || current2.Revoked)
        {
            MultiStore.Update<int>(paths, d =>
            {
                var node = d.Instances.Find(i => i.Id == id);
                if (node is not null)
                {
                    // The first matching condition wins: disabled, then revoked, then pairing.
                    // "unknown" remains when only the global switch is off.
                    node.Status = !current2.Enabled ? "disabled" : current2.Revoked ? "revoked" : !current2.Paired ? "pairing" : "unknown";
                }
                return 0;
            });
            return;
        }
        // This check comes after the lookup, so DNS is still refreshed during maintenance, but no
        // hello is sent.
        if (MultiAlerts.InMaintenance(current2, DateTime.UtcNow))
        {
            MultiStore.Update<int>(paths, d =>
            {
                var instance = d.Instances.Find(i => i.Id == id);
                if (instance is not null)
                {
                    instance.Status = "maintenance";
                }
                return 0;
            });
            return;
        }
        // Prepare repeats the switch, revocation and maintenance checks on this snapshot, and also
        // checks token expiry and usable addresses.
        var result = await MultiClient.SendAsync(paths, data, current2, HttpMethod.Get, "/BetterJellyfin/Multi/Peer/Hello", null, token).ConfigureAwait(false);
        Note(paths, id, result, logger);
    }

    /// <summary>Fragt eine gekoppelte Instanz nach ihrem Hallo, ohne die Domain neu aufzulösen (Health-Check).</summary>
    /// <param name="id">Die Id der zu prüfenden Instanz.</param>
    public static async Task PingAsync(IApplicationPaths paths, string id, Microsoft.Extensions.Logging.ILogger logger, CancellationToken token)
    {
        var now = DateTime.UtcNow;
        // LastHealth is set before the call, so a slow peer is not pinged again by the next tick.
        var data = MultiStore.Update(paths, d =>
        {
            var node = d.Instances.Find(i => i.Id == id);
            if (node is not null)
            {
                node.LastHealth = now;
            }
            return d;
        });
        var inst = data.Instances.Find(i => i.Id == id);
        // Unlike CheckAsync, a skipped ping leaves Status unchanged.
        if (inst is null || !data.Enabled || !inst.Enabled || !inst.Paired || inst.Revoked || MultiAlerts.InMaintenance(inst, now))
        {
            return;
        }
        var result = await MultiClient.SendAsync(paths, data, inst, HttpMethod.Get, "/BetterJellyfin/Multi/Peer/Hello", null, token).ConfigureAwait(false);
        Note(paths, id, result, logger);
    }

    /// <summary>Zeichnet ein Ergebnis auf, nie ein Geheimnis, nie einen ungekürzten Antworttext.</summary>
    private static void Note(IApplicationPaths paths, string id, MultiResult result, Microsoft.Extensions.Logging.ILogger logger)
    {
        var now = DateTime.UtcNow;
        MultiStore.Update<int>(paths, data =>
        {
            var inst = data.Instances.Find(i => i.Id == id);
            if (inst is null)
            {
                return 0;
            }
            // Status and a version|mode fingerprint are captured before ReadHello overwrites the
            // remote fields.
            var wasOnline = inst.Status == "online";
            var fingerprint = inst.RemoteVersion + "|" + inst.RemoteMode;
            var error = result.Error;
            if (result.Ok)
            {
                // A successful HTTP result still counts as an error if the hello is unreadable or
                // names another instance.
                error = ReadHello(inst, result.Body) ?? string.Empty;
            }
            // Kommt die Gegenseite zurück oder ändert sie ihren Stand, wird ein mehr als zehn Minuten alter Katalogabgleich verworfen.
            if (error.Length == 0 && (fingerprint != inst.RemoteVersion + "|" + inst.RemoteMode || !wasOnline))
            {
                // For example, a catalog run from 15 minutes ago is cleared, while one from 5
                // minutes ago is kept.
                if (data.LastCatalogRun is { } last && now - last > TimeSpan.FromMinutes(10))
                {
                    data.LastCatalogRun = null;
                }
            }
            // "tls" marks the certificate invalid, and any received status marks it valid; network
            // failures keep the previous value.
            inst.TlsStatus = result.Kind == "tls" ? "invalid" : result.Ok || result.Status > 0 ? "valid" : inst.TlsStatus;
            inst.TlsExpires = MultiClient.CertificateExpiry(inst.Domain) ?? inst.TlsExpires;
            inst.LastError = error;
            inst.Status = error.Length == 0 ? "online" : "offline";
            if (error.Length == 0)
            {
                inst.LastContact = now;
            }
            // Only the change from online to failing is logged and audited, so a peer that stays
            // offline produces no repeated entries.
            if (wasOnline && error.Length > 0)
            {
                logger.LogWarning("Better-Jellyfin: Instanz {Name} nicht erreichbar: {Error}", inst.Name, error);
                MultiAudit.Add("instance.offline", inst.Domain, "Peer/Hello", "fehler", error);
            }
            return 0;
        });
    }

    /// <summary>Der Hallo-Inhalt muss zum erwarteten Kennzeichen passen, sonst wird er wie eine Fehlantwort behandelt.</summary>
    private static string? ReadHello(MultiInstance inst, string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A missing property throws KeyNotFoundException and a wrong value kind throws
            // InvalidOperationException; both, like malformed JSON, lead to the unreadable message
            // below.
            if (root.GetProperty("instanceId").GetString() != inst.Id)
            {
                return "Die Gegenseite meldet eine andere Instanz-Id.";
            }
            inst.RemoteVersion = root.GetProperty("version").GetString() ?? string.Empty;
            inst.RemoteMode = root.GetProperty("mode").GetString() ?? string.Empty;
            // Null and empty entries are dropped, so ["wishlist", "", null] becomes ["wishlist"].
            inst.Features = root.GetProperty("features").EnumerateArray().Select(f => f.GetString() ?? string.Empty).Where(f => f.Length > 0).ToList();
            return null;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return "Die Antwort der Gegenseite ist nicht lesbar.";
        }
    }
}
