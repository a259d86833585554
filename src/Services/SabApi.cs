/*
 * Talks to a SABnzbd server over its JSON API. StatusAsync makes two calls, one for the queue and
 * one for the last 20 history entries, and maps the results into a SabStatus with SabItem and
 * SabDone records. MoveAsync changes a download's place in the queue. Every request goes through
 * CallAsync, which builds the URL with the API key, checks the HTTP status and the status flag in
 * the body, and turns each failure into a SabException with a message for the user. The field
 * helpers are lenient: a missing or mistyped field gives an empty string, null or 0 instead of an
 * exception.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Schlanker Zugriff auf die API von SABnzbd: Warteschlange, Verlauf und das Verschieben eines Downloads.
/// Fehlermeldungen sind Sätze für den Nutzer und nennen den API-Schlüssel nie.
/// </summary>
public static class SabApi
{
    /// <summary>
    /// One client is shared by all calls; redirects are not followed, so CallAsync can report a 3xx
    /// as a wrong address.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        // A request is cancelled after 10 seconds, and CallAsync reports that as a timeout as long
        // as the caller's token was not cancelled.
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>Version, Zustand, Warteschlange und die letzten fertigen Downloads eines Servers.</summary>
    public static async Task<SabStatus> StatusAsync(SabSettings sab, CancellationToken token)
    {
        // The two calls run one after the other; if either fails, the method throws and no partial
        // status is returned.
        var queue = Part(await CallAsync(sab, "mode=queue", token).ConfigureAwait(false), "queue");
        var history = Part(await CallAsync(sab, "mode=history&limit=20", token).ConfigureAwait(false), "history");
        // A missing or non-numeric percentage becomes 0.
        var items = Slots(queue).Select(s => new SabItem(Text(s, "nzo_id"), Text(s, "filename"), Text(s, "status"),
            Number(s, "percentage") ?? 0, Text(s, "size"), Text(s, "sizeleft"), Text(s, "timeleft"), Text(s, "cat"))).ToList();
        var done = Slots(history).Select(s => new SabDone(Text(s, "nzo_id"), Text(s, "name"), Text(s, "status"), Text(s, "size"),
            (long)(Number(s, "completed") ?? 0), Text(s, "storage"), Text(s, "fail_message"))).ToList();
        // paused counts only a JSON true literal, and when noofslots is missing the slot count
        // falls back to the number of queue items read.
        return new SabStatus(Text(queue, "version"), Text(queue, "status"),
            queue.TryGetProperty("paused", out var p) && p.ValueKind == JsonValueKind.True,
            Number(queue, "kbpersec") ?? 0, Text(queue, "timeleft"), Text(queue, "sizeleft"), Number(queue, "diskspace1"),
            (int)(Number(queue, "noofslots") ?? items.Count), items, done);
    }

    /// <summary>Schiebt einen Download an eine Stelle der Warteschlange (0 = ganz nach oben).</summary>
    public static Task MoveAsync(SabSettings sab, string id, int position, CancellationToken token)
        => CallAsync(sab, "mode=switch&value=" + Uri.EscapeDataString(id) + "&value2=" + position.ToString(CultureInfo.InvariantCulture), token);

    /// <summary>
    /// Requires an object that holds the named object; anything else means the address does not
    /// serve a SABnzbd API.
    /// </summary>
    private static JsonElement Part(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var part) && part.ValueKind == JsonValueKind.Object
            ? part : throw new SabException("Unter dieser Adresse antwortet kein SABnzbd.");

    /// <summary>
    /// A missing slots field, or one that is not an array, gives an empty sequence, and entries
    /// that are not objects are dropped.
    /// </summary>
    private static IEnumerable<JsonElement> Slots(JsonElement part)
        => part.TryGetProperty("slots", out var slots) && slots.ValueKind == JsonValueKind.Array
            ? slots.EnumerateArray().Where(s => s.ValueKind == JsonValueKind.Object) : [];

    /// <summary>
    /// Strings come through as they are and numbers as their raw JSON text, so 42.5 becomes "42.5";
    /// any other kind, or a missing field, gives an empty string.
    /// </summary>
    private static string Text(JsonElement e, string name)
        => !e.TryGetProperty(name, out var v) ? string.Empty
            : v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty
            : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : string.Empty;

    /// <summary>
    /// Parses Text with the invariant culture, so both "42.5" and 42.5 give 42.5; an empty or
    /// non-numeric value gives null.
    /// </summary>
    private static double? Number(JsonElement e, string name)
        => double.TryParse(Text(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static async Task<JsonElement> CallAsync(SabSettings sab, string query, CancellationToken token)
    {
        // The key is escaped and appended last; query is used as given, so callers escape their
        // own values, as MoveAsync does.
        var url = sab.Url.TrimEnd('/') + "/api?output=json&" + query + "&apikey=" + Uri.EscapeDataString(sab.ApiKey);
        try
        {
            using var res = await Http.GetAsync(url, token).ConfigureAwait(false);
            var code = (int)res.StatusCode;
            // Checked first, because redirects are not followed and so arrive here as the response
            // itself.
            if (code is >= 300 and < 400)
                throw new SabException("SABnzbd leitet auf eine andere Adresse um. Prüfe http/https und den Pfad in der Adresse.");
            if (code is < 200 or >= 300)
                throw new SabException("SABnzbd antwortet mit Fehler " + code + ".");
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(token).ConfigureAwait(false));
            // Clone copies the root out of the document, so it stays valid after doc is disposed
            // at the end of this block.
            var root = doc.RootElement.Clone();
            // SABnzbd meldet einen falschen Schlüssel mit 200 und status=false.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("status", out var ok) && ok.ValueKind == JsonValueKind.False)
                throw new SabException(Text(root, "error").Contains("key", StringComparison.OrdinalIgnoreCase)
                    ? "SABnzbd lehnt den API-Schlüssel ab." : "SABnzbd meldet: " + Text(root, "error"));
            return root;
        }
        catch (HttpRequestException)
        {
            // Connection failures become a message that the server cannot be reached.
            throw new SabException("SABnzbd ist unter dieser Adresse nicht erreichbar.");
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the client's own timeout becomes a message; a cancellation through the caller's
            // token propagates unchanged.
            throw new SabException("SABnzbd antwortet nicht (Zeitüberschreitung).");
        }
        catch (JsonException)
        {
            // A body that is not JSON is treated as not coming from SABnzbd.
            throw new SabException("Unter dieser Adresse antwortet kein SABnzbd.");
        }
    }
}
