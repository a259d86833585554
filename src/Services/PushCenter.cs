/*
 * Turns an event key plus a subject and key/value details into one title and body, and sends them
 * to every configured push channel that has subscribed to that key. Notify reads the channels from
 * PushStore and keeps those that Wants accepts. It builds the text once with Compose and drops a
 * repeat of the same message within two minutes. Then it starts one background send per channel.
 * SendAsync has Build turn the channel settings into a service-specific HTTP request, and reports
 * failure as a short message that is logged and passed to PushStore.Mark. The static HttpClient
 * and the Recent map are shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    public static class PushCenter
    {
        /// <summary>
        /// These keys are kept as constants because both the Events table and the priority and
        /// color choices in Build compare against them.
        /// </summary>
        public const string IssueReported = "adminIssueReported";
        public const string StorageLow = "adminStorageLow";
        public const string HealthReport = "adminHealthReport";

        /// <summary>
        /// Catalogue of known event keys. Compose finds an entry by Key and builds the title from
        /// its Icon and Label. A key missing from this table still works; Compose then uses the raw
        /// key as the title.
        /// </summary>
        public static readonly PushEvent[] Events = new[]
        {
            new PushEvent("adminWishCreated",   "Neuer Wunsch",                "Jemand hat einen Wunsch eingetragen", "📥"),
            new PushEvent(IssueReported,        "Neue Meldung",                "Jemand hat ein Problem mit einem Titel gemeldet", "🛠️"),
            new PushEvent("newRegistration",    "Neue Registrierung",          "Jemand möchte ein Konto oder hat eines angelegt", "👤"),
            new PushEvent("adminNewDevice",     "Anmeldung von unbekannter Adresse", "Ein Benutzer hat sich von einer unbekannten Adresse oder einem neuen Gerät angemeldet", "🔐"),
            new PushEvent("adminAccountLocked", "Konto gesperrt",              "Ein Konto wurde nach Fehlversuchen gesperrt", "🔒"),
            new PushEvent("adminAccountDeleted", "Konto gelöscht",             "Jemand hat das eigene Konto gelöscht", "🗑️"),
            // Ein verbundener Server ist nicht erreichbar, wieder da oder sein TLS-Zertifikat läuft ab.
            new PushEvent("adminInstanceAlert", "Instanz-Warnung",             "Eine verbundene Instanz fällt aus, ist wieder da oder ihr Zertifikat läuft ab", "🛰️"),
            new PushEvent(StorageLow,           "Speicher fast voll",          "Ein Laufwerk der Bibliotheken hat unter 10 % frei oder ist in unter 14 Tagen voll", "💾"),
            // Das Ergebnis der regelmäßigen Bibliotheksprüfung – liegt ein neuer Befund vor.
            new PushEvent(HealthReport,         "Bibliotheks-Gesundheit",      "Die regelmäßige Prüfung der Bibliotheken hat etwas gefunden", "🩺"),
            new PushEvent("adminTaskFailed",    "Aufgabe fehlgeschlagen",      "Eine geplante Aufgabe des Servers ist gescheitert", "⚠️"),
            // Der Release-Monitor hat für einen Titel seit Tagen keinen Release gefunden.
            new PushEvent("adminReleaseMissing", "Kein Release",               "Der Release-Monitor findet für einen Titel seit Tagen keinen Release", "🔎"),
        };

        /// <summary>
        /// The channel kinds that Build has a branch for. For any other Kind, Build returns null,
        /// which SendAsync reports as incomplete settings.
        /// </summary>
        public static readonly string[] Kinds = { "discord", "telegram", "ntfy", "gotify", "webhook" };

        /// <summary>
        /// One client is shared by every send. Redirects are not followed, so a 3xx answer reaches
        /// SendAsync as a non-success status and is reported as an error. Pooled connections are
        /// replaced after five minutes rather than kept open indefinitely.
        /// </summary>
        private static readonly HttpClient Http = new(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
        {
            // The timeout message in SendAsync quotes this 15-second value, so the two must change
            // together.
            Timeout = TimeSpan.FromSeconds(15),
        };

        // Gleichbleibende Meldungen innerhalb kurzer Zeit nur einmal senden.
        private static readonly ConcurrentDictionary<string, DateTime> Recent =
            new(StringComparer.Ordinal);

        /// <summary>
        /// The body is the subject, then the "change" value, then "name: value" lines for the
        /// remaining entries, in dictionary order. Example: key StorageLow, subject "Disk D",
        /// values {change: "8 % free", user: "x", path: "/media"} gives the title "💾 Speicher fast
        /// voll" and the body "Disk D\n8 % free\npath: /media".
        /// </summary>
        public static (string Title, string Body) Compose(string key, string subject, IDictionary<string, string> values)
        {
            var ev = Events.FirstOrDefault(e => e.Key == key);
            var title = (ev?.Icon is { } icon ? icon + " " : string.Empty) + (ev?.Label ?? key);
            var change = values.TryGetValue("change", out var c) ? c : null;
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(subject))
                lines.Add(subject);
            if (!string.IsNullOrWhiteSpace(change))
                lines.Add(change);
            foreach (var (key2, value) in values)
            {
                // "change" already has its own line above; "user", "server" and "date" are left
                // out of the body.
                if (key2 is "change" or "user" or "server" or "date")
                    continue;
                // Blank values and values longer than 300 characters are dropped entirely, not
                // shortened.
                if (!string.IsNullOrWhiteSpace(value) && value.Length <= 300)
                    lines.Add(key2 + ": " + value);
            }
            var body = string.Join("\n", lines);
            // The body is capped at 1500 characters; a 2000-character body becomes its first 1500
            // characters followed by " …".
            return (title, body.Length > 1500 ? body[..1500] + " …" : body);
        }

        /// <summary>
        /// A disabled channel never matches. An empty Events list means the channel wants every
        /// key; otherwise the key must be listed exactly.
        /// </summary>
        public static bool Wants(PushChannel c, string key) => c.Enabled && (c.Events.Count == 0 || c.Events.Contains(key));

        /// <summary>
        /// Returns as soon as the sends are started, without waiting for them; callers get no
        /// result and no exception from delivery.
        /// </summary>
        public static void Notify(IApplicationPaths paths, string key, string subject,
            IDictionary<string, string> values, ILogger logger)
        {
            List<PushChannel> channels;
            try
            {
                // If the store cannot be read, the failure is logged and nothing is sent.
                channels = PushStore.Read(paths).Where(c => Wants(c, key)).ToList();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[Better-Jellyfin] Benachrichtigungen nicht lesbar");
                return;
            }

            // With no interested channel, composing and deduplication are skipped, so such a call
            // leaves no entry in Recent.
            if (channels.Count == 0)
                return;

            var (title, body) = Compose(key, subject, values);
            // Deduplication uses the key and the final body, not the title. Two reports with the
            // same details under the same key count as the same message, even if they come from
            // different callers.
            var signature = key + "|" + body;
            var now = DateTime.UtcNow;
            // The stored time is that of the last actual send, because a suppressed call returns
            // before the update. An identical message every minute is therefore sent at minutes 0,
            // 2 and 4 and dropped at minutes 1 and 3.
            if (Recent.TryGetValue(signature, out var first) && now - first < TimeSpan.FromMinutes(2))
                return;
            Recent[signature] = now;
            // Pruning only starts once more than 500 signatures are held, and then removes those
            // older than ten minutes, which are past the two-minute window anyway.
            if (Recent.Count > 500)
                foreach (var expired in Recent.Where(r => now - r.Value > TimeSpan.FromMinutes(10)).Select(r => r.Key).ToList())
                    Recent.TryRemove(expired, out _);

            foreach (var channel in channels)
            {
                // One task per channel, so a slow or hanging service delays only its own delivery,
                // up to the client timeout.
                _ = Task.Run(async () =>
                {
                    var error = await SendAsync(channel, key, title, body, CancellationToken.None).ConfigureAwait(false);
                    if (error is not null)
                        logger.LogWarning("[Better-Jellyfin] Benachrichtigung an {Name} ({Kind}) fehlgeschlagen: {Error}",
                            channel.Name, channel.Kind, error);
                    try
                    {
                        // Records the outcome for this channel; a null error marks success. File
                        // I/O errors while recording are ignored so that a failed write does not
                        // break the task.
                        PushStore.Mark(paths, channel.Id, error);
                    }
                    catch (System.IO.IOException) { }
                });
            }
        }

        /// <summary>
        /// Returns null on any 2xx status, otherwise a short German reason. Reasons cover unusable
        /// settings, an error status with up to 200 characters of the response body, an unreachable
        /// host, the 15-second client timeout and an invalid address. Cancellation through the
        /// caller's own token is not caught and propagates.
        /// </summary>
        public static async Task<string?> SendAsync(PushChannel c, string key, string title, string body,
            CancellationToken token)
        {
            try
            {
                using var request = Build(c, key, title, body);
                if (request is null)
                    return "Angaben unvollständig";
                using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
                if ((int)response.StatusCode is >= 200 and < 300)
                    return null;
                var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                // For example, a 404 with body "not found" yields "Fehler 404: not found"; an
                // empty body yields just "Fehler 404".
                return "Fehler " + (int)response.StatusCode + (text.Length > 0 ? ": " + (text.Length > 200 ? text[..200] : text) : string.Empty);
            }
            catch (HttpRequestException ex) { return "Nicht erreichbar (" + ex.Message + ")"; }
            catch (TaskCanceledException) when (!token.IsCancellationRequested) { return "Keine Antwort innerhalb von 15 Sekunden"; }
            catch (UriFormatException) { return "Adresse ungültig"; }
        }

        /// <summary>
        /// Accepts only absolute http or https URLs, so a relative path or another scheme makes
        /// Build return null.
        /// </summary>
        private static bool HttpUrl(string? url)
            => Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

        /// <summary>
        /// Returns null when the channel's Kind is unknown or its required fields are missing or
        /// invalid. Every request built here is a POST carrying title and body in the form the
        /// target service expects.
        /// </summary>
        public static HttpRequestMessage? Build(PushChannel c, string key, string title, string body)
        {
            switch (c.Kind)
            {
                case "discord":
                    if (!HttpUrl(c.Url))
                        return null;
                    {
                        // Storage, lockout, instance and task-failure events get one embed color,
                        // issue reports a second, and all other keys a third.
                        var embedColor = key is StorageLow or "adminAccountLocked" or "adminInstanceAlert" or "adminTaskFailed"
                            ? 0xEF4444
                            : key == IssueReported ? 0xF59E0B : 0x7C5CFF;
                        var embed = new JsonObject
                        {
                            ["title"] = title,
                            ["description"] = body,
                            ["color"] = embedColor,
                            ["timestamp"] = DateTime.UtcNow.ToString("o"),
                        };
                        var payload = new JsonObject
                        {
                            ["username"] = "Better-Jellyfin",
                            ["embeds"] = new JsonArray(embed),
                        };
                        return new HttpRequestMessage(HttpMethod.Post, c.Url)
                        {
                            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
                        };
                    }
                case "telegram":
                    // Both a bot token and a chat id are required. A token containing "/" is
                    // refused because the token is spliced into the URL path below and would
                    // change which path is called.
                    if (c.Token.Length == 0 || c.ChatId.Length == 0 || c.Token.Contains('/', StringComparison.Ordinal))
                        return null;
                    var tgPayload = new JsonObject
                    {
                        ["chat_id"] = c.ChatId,
                        ["text"] = title + "\n" + body,
                        ["disable_web_page_preview"] = true,
                    };
                    // Telegram has no separate title field, so the title becomes the first line of
                    // the message text.
                    return new HttpRequestMessage(HttpMethod.Post,
                        "https://api.telegram.org/bot" + c.Token + "/sendMessage")
                    {
                        Content = new StringContent(tgPayload.ToJsonString(), Encoding.UTF8, "application/json"),
                    };
                case "ntfy":
                    if (!HttpUrl(c.Url))
                        return null;
                    var ntfy = new HttpRequestMessage(HttpMethod.Post, c.Url)
                    {
                        Content = new StringContent(body, Encoding.UTF8, "text/plain"),
                    };
                    // Header values are limited to ASCII, so the title, which has an emoji and may
                    // have umlauts, is sent as a UTF-8 Base64 encoded word.
                    ntfy.Headers.TryAddWithoutValidation("Title", "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(title)) + "?=");
                    ntfy.Headers.TryAddWithoutValidation("Tags", "tv");
                    // Storage, lockout and instance alerts are marked high priority; everything
                    // else keeps the server default.
                    if (key is StorageLow or "adminAccountLocked" or "adminInstanceAlert")
                        ntfy.Headers.TryAddWithoutValidation("Priority", "high");
                    // The token is optional here and is sent as a bearer token only when one is
                    // set.
                    if (c.Token.Length > 0)
                        ntfy.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", c.Token);
                    return ntfy;
                case "gotify":
                    if (!HttpUrl(c.Url) || c.Token.Length == 0)
                        return null;
                    // Storage and lockout events get priority 8, all others 5. Gotify requires an
                    // application token, checked above.
                    var gotify = new JsonObject
                    {
                        ["title"] = title,
                        ["message"] = body,
                        ["priority"] = key is StorageLow or "adminAccountLocked" ? 8 : 5,
                    };
                    // Trailing slashes are trimmed from the configured base, so a base ending in a
                    // slash does not give a double slash before "message".
                    var req = new HttpRequestMessage(HttpMethod.Post, c.Url.TrimEnd('/') + "/message")
                    {
                        Content = new StringContent(gotify.ToJsonString(), Encoding.UTF8, "application/json"),
                    };
                    req.Headers.TryAddWithoutValidation("X-Gotify-Key", c.Token);
                    return req;
                case "webhook":
                    if (!HttpUrl(c.Url))
                        return null;
                    // A generic JSON payload that also carries the raw event key, letting the
                    // receiver branch on it without parsing the title.
                    var hook = new JsonObject
                    {
                        ["event"] = key,
                        ["title"] = title,
                        ["message"] = body,
                        ["at"] = DateTime.UtcNow.ToString("o"),
                        ["source"] = "Better-Jellyfin",
                    };
                    var wh = new HttpRequestMessage(HttpMethod.Post, c.Url)
                    {
                        Content = new StringContent(hook.ToJsonString(), Encoding.UTF8, "application/json"),
                    };
                    if (c.Token.Length > 0)
                        wh.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", c.Token);
                    return wh;
                // Unknown kinds produce no request.
                default:
                    return null;
            }
        }

    }
}
