using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

/// <summary>Ein Prowlarr-Aufruf ist gescheitert; die Meldung ist für den Nutzer gedacht.</summary>
public sealed class ProwlarrException : Exception
{
    public ProwlarrException(string message) : base(message) { }
}

/// <summary>Der Zustand eines Prowlarr-Servers auf einen Blick.</summary>
public sealed record ProwlarrState(
    string Version,
    int Indexers,    // konfigurierte Indexer
    int Enabled,     // davon eingeschaltet
    int Failing,     // gerade gesperrt, weil sie gestört haben
    List<string> Apps);   // angebundene Programme (Sonarr, Radarr …)

/// <summary>Schlanker Zugriff auf die Prowlarr-API.</summary>
public sealed class ProwlarrApi
{
    private readonly string _url;
    private readonly string _key;

    /// <summary>
    /// Only For creates instances, so every instance holds a non-empty key.
    /// </summary>
    private ProwlarrApi(string url, string key) { _url = url; _key = key; }

    /// <summary>
    /// API für diesen Server – null, solange er nicht bereit ist oder kein API-Schlüssel vorliegt.
    /// </summary>
    public static ProwlarrApi? For(IApplicationPaths paths, ProwlarrServer server)
    {
        // Null means the server is not usable yet, and callers must check it before calling
        // StateAsync.
        if (!server.Ready)
        {
            return null;
        }

        var key = MultiSecrets.Unprotect(paths, server.ApiKey);
        return string.IsNullOrEmpty(key) ? null : new ProwlarrApi(server.Url, key);
    }

    /// <summary>Fragt Version, Indexer und angebundene Programme ab.</summary>
    public async Task<ProwlarrState> StateAsync(CancellationToken token)
    {
        // die vier Abfragen laufen nebeneinander – so dauert das Bild einmal, nicht viermal
        var statusTask = CallAsync("system/status", token);
        // All four requests start before any is awaited, so they run together. Each one carries
        // its own 10-second limit.
        var indexersTask = CallAsync("indexer", token);
        var failingTask = CallAsync("indexerstatus", token);
        var appsTask = CallAsync("applications", token);

        var status = await statusTask.ConfigureAwait(false);
        var version = status.ValueKind == JsonValueKind.Object
            && status.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

        // A missing or non-string version means some other service answered, even though the call
        // itself succeeded.
        if (version.Length == 0)
        {
            throw new ProwlarrException("Unter dieser Adresse antwortet kein Prowlarr.");
        }

        var indexers = Items(await indexersTask.ConfigureAwait(false));
        // Failing is simply the number of entries in the indexerstatus list.
        var failing = Items(await failingTask.ConfigureAwait(false));   // nur Indexer die gesperrt sind

        var apps = Items(await appsTask.ConfigureAwait(false))
            .Select(a => a.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() ?? "" : "")
            .Where(n => n.Length > 0)
            .ToList();

        // An indexer counts as enabled unless "enable" is literally false, so a missing or
        // non-boolean field counts as on.
        var enabled = indexers.Count(i => !(i.TryGetProperty("enable", out var e) && e.ValueKind == JsonValueKind.False));

        return new ProwlarrState(version, indexers.Count, enabled, failing.Count, apps);
    }

    /// <summary>Antwort als Liste – alles außer einem Array zählt als leer.</summary>
    private static List<JsonElement> Items(JsonElement root)
        => root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : new List<JsonElement>();

    /// <summary>Ein gemeinsamer Client; die Zeitgrenze setzt jeder Aufruf selbst.</summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,   // Weiterleitungen werden als Fehler gemeldet
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private async Task<JsonElement> CallAsync(string path, CancellationToken token)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The shared client has no timeout, so this 10-second limit is the only one. It is linked
        // so the caller's cancellation still applies.
        cts.CancelAfter(TimeSpan.FromSeconds(10));

        using var req = new HttpRequestMessage(HttpMethod.Get, _url + "/api/v1/" + path);
        req.Headers.Add("X-Api-Key", _key);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var status = (int)res.StatusCode;
            // The handler does not follow redirects, so a 3xx response arrives here instead of
            // being chased.
            if (status is >= 300 and < 400)
            {
                throw new ProwlarrException("Prowlarr leitet auf eine andere Adresse um. Prüfe http/https und den Pfad in der Adresse.");
            }
            if (status == 401)
            {
                throw new ProwlarrException("Prowlarr lehnt den API-Schlüssel ab.");
            }
            if (status == 404)
            {
                throw new ProwlarrException("Unter dieser Adresse antwortet kein Prowlarr (Fehler 404).");
            }
            if (status < 200 || status >= 300)
            {
                throw new ProwlarrException("Prowlarr antwortet mit Fehler " + status + ".");
            }

            var body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

            // erst der JSON-Fehlschlag steht für „unter dieser Adresse läuft etwas anderes“
            try
            {
                // An empty body is read as JSON null. Items treats that as an empty list, and
                // StateAsync treats it as a missing version.
                using var doc = JsonDocument.Parse(body.Length == 0 ? "null" : body);
                // Clone keeps the element valid after the document is disposed.
                return doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                throw new ProwlarrException("Unter dieser Adresse antwortet kein Prowlarr.");
            }
        }
        catch (HttpRequestException httpEx) when (httpEx.InnerException is AuthenticationException)
        {
            throw new ProwlarrException("Das HTTPS-Zertifikat von Prowlarr wird nicht akzeptiert.");
        }
        catch (HttpRequestException)
        {
            throw new ProwlarrException("Prowlarr ist unter dieser Adresse nicht erreichbar.");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new ProwlarrException("Prowlarr antwortet nicht (Zeitüberschreitung).");
        }
    }
}
