/*
 * Sends signed HTTPS requests to connected peer instances, connecting only to addresses that were
 * resolved and checked beforehand and never to what the host name resolves to at send time.
 * Prepare checks the plugin switch, the peer's token, maintenance state and usable addresses, then
 * signs the request and attaches those addresses as a request option. ConnectAsync reads that
 * option when a handler opens a socket and checks each address again. SendAsync buffers a response
 * of at most one megabyte into a MultiResult with a coarse Kind, while OpenStreamAsync returns the
 * open response for streaming.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Das Ergebnis einer Anfrage an eine fremde Instanz.
/// </summary>
public sealed record MultiResult(bool Ok, int Status, string Body, string Kind, string Error)
{
    /// <summary>
    /// Set by SendAsync only on successful results, from the X-BJ-Reason header, and only when the
    /// value has at most 40 characters; otherwise it stays empty.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
}

public static class MultiClient
{
    // Geteilte Verbindungen, damit Keep-Alive und gepoolte TLS-Sitzungen
    // wiederholte Abfragen billig halten. Verbunden wird nie über den Namen,
    // sondern an der geprüften Adresse.
    private const int MaxResponseBytes = 1024 * 1024;
    /// <summary>
    /// Carries the checked addresses and the peer's private and loopback permissions from Prepare
    /// to ConnectAsync; a request without this option cannot connect, because ConnectAsync throws.
    /// </summary>
    private static readonly HttpRequestOptionsKey<(System.Net.IPAddress[] Ips, bool AllowPrivate, bool AllowLoopback)> Pin = new("bj.pin");
    /// <summary>Zertifikatsablauf je Host, beim Verbindungsaufbau abgegriffen, in UTC.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> Certificates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used by SendAsync. A whole exchange must finish within 15 seconds, and a body larger than
    /// MaxResponseBytes fails the read with an HttpRequestException, which is reported as a network
    /// result.
    /// </summary>
    private static readonly HttpClient Http = new(NewHandler())
    {
        Timeout = TimeSpan.FromSeconds(15),
        MaxResponseContentBufferSize = MaxResponseBytes,
    };
    // Streaming darf die Fünfzehn-Sekunden-Obergrenze überschreiten; die Frist
    // bis zu den Kopfzeilen setzt der Aufrufer.
    private static readonly HttpClient StreamHttp = new(NewHandler())
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// Each client gets its own handler, and redirects, cookies and proxies are off, so every
    /// connection is opened by ConnectAsync straight to a pinned address. A 3xx status is returned
    /// to SendAsync rather than followed.
    /// </summary>
    private static SocketsHttpHandler NewHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(8),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
        ConnectCallback = ConnectAsync,
        SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = NoteCertificate },
    };

    /// <summary>Hält das Ablaufdatum des Zertifikats je Host fest.</summary>
    private static bool NoteCertificate(object sender, X509Certificate? certificate, System.Security.Cryptography.X509Certificates.X509Chain? chain, SslPolicyErrors errors)
    {
        // The expiry is recorded only for certificates that passed validation, keyed by the TLS
        // target host name, which comes from the request URI's domain. A failing certificate
        // leaves any earlier entry in place.
        if (errors == SslPolicyErrors.None && certificate is X509Certificate2 leaf && sender is SslStream stream
            && !string.IsNullOrEmpty(stream.TargetHostName))
        {
            Certificates[stream.TargetHostName] = leaf.NotAfter.ToUniversalTime();
        }
        // Nur fehlerfreie Zertifikate werden akzeptiert.
        return errors == SslPolicyErrors.None;
    }

    /// <summary>Das zuletzt gesehene Ablaufdatum des Zertifikats eines Hosts, falls bekannt.</summary>
    public static DateTime? CertificateExpiry(string host)
        => Certificates.TryGetValue(host, out var value) ? value : null;

    private static async ValueTask<System.IO.Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken token)
    {
        // Verbunden wird an der geprüften Adresse. Lehnt eine Adresse ab,
        // so wird die nächste versucht.
        if (!context.InitialRequestMessage.Options.TryGetValue(Pin, out var pin) || pin.Ips.Length == 0)
        {
            throw new HttpRequestException("Keine geprüfte Adresse");
        }
        Exception? lastError = null;
        // Addresses are tried in order. One that MultiNetwork.Allowed rejects under the peer's
        // flags is skipped without a connection attempt.
        foreach (var address in pin.Ips)
        {
            // Jede Adresse wird vor dem Verbinden erneut geprüft.
            if (!MultiNetwork.Allowed(address, pin.AllowPrivate, pin.AllowLoopback))
            {
                continue;
            }
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true,
                ReceiveBufferSize = 4 * 1024 * 1024,
                SendBufferSize = MaxResponseBytes,
            };
            try
            {
                // Only the port is taken from the DNS endpoint; its host name is never resolved
                // here.
                await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), token).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception error) when (error is SocketException or OperationCanceledException)
            {
                // The failed socket is disposed before the next address is tried, unless the
                // callback's token was cancelled, in which case that cancellation ends the loop.
                socket.Dispose();
                lastError = error;
                token.ThrowIfCancellationRequested();
            }
        }
        // Reached when every address was skipped or failed; the inner exception is null if no
        // connection was attempted.
        throw new HttpRequestException("Keine Adresse erreichbar", lastError);
    }

    /// <summary>
    /// Live-Datenpfad: öffnet eine Anfrage und gibt die Antwort offen zurück,
    /// sobald die Kopfzeilen da sind. Der Aufrufer entsorgt die Antwort.
    /// Bei Fehlern wird null zurückgegeben.
    /// </summary>
    public static async Task<HttpResponseMessage?> OpenStreamAsync(IApplicationPaths paths, MultiData data, MultiInstance inst, HttpMethod method, string path, string range, CancellationToken token, IReadOnlyDictionary<string, string>? extraHeaders = null)
    {
        // Uses the same checks and signing as SendAsync but with no body, so the signature covers
        // the hash of an empty body.
        var built = Prepare(paths, data, inst, method, path);
        if (built.Request is null)
        {
            return null;
        }
        using var request = built.Request;
        // Zusätzliche Kopfzeilen und der Range-Wunsch sind nicht Teil der Signatur.
        foreach (var (name, value) in extraHeaders ?? new Dictionary<string, string>())
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
        if (range.Length > 0)
        {
            request.Headers.TryAddWithoutValidation("Range", range);
        }
        // Die Frist gilt nur bis zu den Kopfzeilen der Antwort.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 20-second timer is linked to the caller's token. Once the headers arrive, the source
        // is disposed, and reading the body is limited only by the caller's token, since
        // StreamHttp has no timeout.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            return await StreamHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the 20-second deadline is turned into null; a cancellation through the caller's
            // token still throws.
            return null;
        }
    }

    /// <summary>
    /// Baut die unterzeichnete Anfrage, mit den geprüften Adressen angehängt.
    /// Geteilt von der Vollstreckung und dem Datenpfad. Kann die Anfrage nicht
    /// gebaut werden, so kommt statt ihrer ein Fehlerergebnis zurück.
    /// </summary>
    private static (HttpRequestMessage? Request, MultiResult? Error) Prepare(IApplicationPaths paths, MultiData data, MultiInstance inst, HttpMethod method, string path, string? body = null)
    {
        // One clock reading serves the expiry, maintenance and address checks and the signed
        // timestamp.
        var now = DateTime.UtcNow;
        // The first failing check wins, in this order: plugin off, token revoked or expired,
        // maintenance, unreadable secret, no usable address. For example, a revoked peer in
        // maintenance reports "auth", not "off".
        if (data.Unreadable || !data.Enabled)
        {
            return (null, new MultiResult(false, 0, string.Empty, "off", "Multi-Jellyfin ist ausgeschaltet."));
        }
        if (inst.Revoked || inst.SecretExpires is { } expires && expires <= now)
        {
            return (null, new MultiResult(false, 0, string.Empty, "auth", "Das Token ist widerrufen oder abgelaufen."));
        }
        if (MultiAlerts.InMaintenance(inst, now))
        {
            return (null, new MultiResult(false, 0, string.Empty, "off", "Diese Instanz ist in Wartung."));
        }
        var secret = MultiSecrets.Unprotect(paths, inst.Secret);
        if (secret is null)
        {
            return (null, new MultiResult(false, 0, string.Empty, "auth", "Das Token ist nicht lesbar."));
        }
        var usable = MultiNetwork.UsableIps(inst, now, data.DnsStaleHours);
        if (usable.Count == 0)
        {
            return (null, new MultiResult(false, 0, string.Empty, "dns", inst.DnsError.Length > 0 ? inst.DnsError : "Keine geprüfte Adresse für diese Domain."));
        }
        // A null body is hashed as an empty byte array, so every signature carries a body hash.
        var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
        var timestamp = new DateTimeOffset(now).ToUnixTimeSeconds();
        var nonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        // The peer is addressed by its invite id when one is stored, otherwise by this host's own
        // instance id.
        var instanceKey = inst.InviteId.Length > 0 ? inst.InviteId : data.InstanceId;
        // For "/a/b?x=1", split is 4, so the URI path becomes BasePath + "/a/b" and the query
        // becomes "x=1". The signature below still uses the unsplit path.
        var split = path.IndexOf('?', StringComparison.Ordinal);
        var builder = new UriBuilder(Uri.UriSchemeHttps, inst.Domain, inst.Port, inst.BasePath + (split < 0 ? path : path[..split]));
        if (split >= 0)
        {
            builder.Query = path[(split + 1)..];
        }
        var request = new HttpRequestMessage(method, builder.Uri);
        // The URI keeps the domain, so TLS is validated against that name, while the socket goes
        // to one of these copied addresses.
        request.Options.Set(Pin, (usable.ToArray(), inst.AllowPrivate, inst.AllowLoopback));
        request.Headers.Add("X-BJ-Instance", instanceKey);
        request.Headers.Add("X-BJ-Target", inst.Id);
        request.Headers.Add("X-BJ-Time", timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
        request.Headers.Add("X-BJ-Nonce", nonce);
        // Signs the method, full path, an empty string, timestamp, nonce, both ids and the body
        // hash; headers added afterwards are not covered.
        request.Headers.Add("X-BJ-Signature", MultiSigning.Sign(secret, method.Method, path, string.Empty, timestamp, nonce, instanceKey, inst.Id, MultiSigning.BodyHash(bytes)));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        return (request, null);
    }

    /// <summary>
    /// Vollstreckt eine einzelne Anfrage, mit den geprüften Adressen
    /// angehängt, nicht mit Namensauflösungen. Weiterleitungen werden nicht verfolgt.
    /// </summary>
    public static async Task<MultiResult> SendAsync(IApplicationPaths paths, MultiData data, MultiInstance inst, HttpMethod method, string path, string? body, CancellationToken token)
    {
        var (request, prepareError) = Prepare(paths, data, inst, method, path, body);
        if (request is null)
        {
            return prepareError!;
        }
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false);
            // Latency counts up to the fully buffered response.
            MultiLatency.Record(inst.Id, System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            var status = (int)response.StatusCode;
            // A 3xx arrives as the final response, because redirects are not followed, and is
            // reported as a failure without reading its body.
            if (status is >= 300 and < 400)
            {
                return new MultiResult(false, status, string.Empty, "redirect", "Die Gegenseite leitet weiter. Weiterleitungen werden nicht verfolgt, trage die endgültige Adresse ein.");
            }
            var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            var reason = response.Headers.TryGetValues("X-BJ-Reason", out var values)
                ? values.FirstOrDefault() ?? string.Empty
                : string.Empty;
            // Only successful results keep the body. 401, 403 and 404 are classed as "auth", and
            // every other non-success status as "http".
            return response.IsSuccessStatusCode
                ? new MultiResult(true, status, text, "ok", string.Empty) { Reason = reason.Length <= 40 ? reason : string.Empty }
                : new MultiResult(false, status, string.Empty, status is 401 or 403 or 404 ? "auth" : "http", $"Die Gegenseite lehnt ab (Fehler {status}).");
        }
        catch (HttpRequestException error) when (error.InnerException is System.Security.Authentication.AuthenticationException)
        {
            // A certificate failure arrives as an HttpRequestException wrapping an
            // AuthenticationException, so this filter must come before the general catch below.
            return new MultiResult(false, 0, string.Empty, "tls", "Das TLS-Zertifikat der Gegenseite ist ungültig.");
        }
        catch (HttpRequestException)
        {
            MultiLatency.Failed(inst.Id);
            return new MultiResult(false, 0, string.Empty, "network", "Die Gegenseite ist nicht erreichbar.");
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            MultiLatency.Failed(inst.Id);
            return new MultiResult(false, 0, string.Empty, "network", "Die Gegenseite antwortet nicht.");
        }
        finally
        {
            request.Dispose();
        }
    }
}
