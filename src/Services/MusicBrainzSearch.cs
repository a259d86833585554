/*
 * Searches MusicBrainz for albums (release groups) or artists and turns the JSON reply into
 * MusicHit records. SearchAsync first checks a cache, then calls FetchAsync. FetchAsync lets one
 * request out at a time through a semaphore and spaces requests at least 1.1 seconds apart using
 * the shared _last timestamp. ReadAlbums or ReadArtists then build the hits, with Text, Credits
 * and YearOf pulling out single fields. The client, gate, cache and timestamp are all static, so
 * every caller in the process shares them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Live search against the open MusicBrainz catalogue (the database behind most player
    /// apps' metadata). MusicBrainz asks for two things and otherwise blocks the IP: one
    /// request per second at most, and an identifying user agent. Both are observed here —
    /// hits are cached for ten minutes, and requests go out through a gate at that rate, so
    /// any number of editors sharing the server share one budget rather than each hammering.
    /// Cover art stays on Cover Art Archive, MusicBrainz's companion service.
    /// </summary>
    internal static class MusicBrainzSearch
    {
        private static readonly HttpClient Http = CreateClient();
        private static readonly SemaphoreSlim Gate = new(1, 1);
        /// <summary>
        /// Keys compare case-insensitively, so "Queen" and "queen" share one entry; each entry
        /// stores when it was fetched.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime At, List<MusicHit> Hits)> Cache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Read and written only while the gate is held, so concurrent searches never race on it.
        /// </summary>
        private static DateTime _last = DateTime.MinValue;

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Better-Jellyfin/1.5 (Jellyfin plugin)");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            return client;
        }

        public static async Task<List<MusicHit>> SearchAsync(string term, bool artist, CancellationToken token)
        {
            // The prefix keeps artist and album results for the same term apart.
            var key = (artist ? "a:" : "r:") + term;
            // An expired entry is not removed here; it is overwritten after the next fetch.
            if (Cache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromMinutes(10)) return hit.Hits;
            var type = artist ? "artist" : "release-group";
            // A failed request or malformed JSON throws out of this method before anything is
            // cached.
            using var doc = JsonDocument.Parse(await FetchAsync(
                "https://musicbrainz.org/ws/2/" + type + "?query=" + Uri.EscapeDataString(term) + "&dismax=true&fmt=json&limit=15", token).ConfigureAwait(false));
            var hits = artist ? ReadArtists(doc.RootElement) : ReadAlbums(doc.RootElement);
            // A coarse bound: past 200 entries the whole cache is dropped, fresh entries included.
            if (Cache.Count > 200) Cache.Clear();
            Cache[key] = (DateTime.UtcNow, hits);
            return hits;
        }

        private static async Task<string> FetchAsync(string url, CancellationToken token)
        {
            await Gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                for (var attempt = 0; ; attempt++)
                {
                    // Example: last send at 10:00:00.000 and now 10:00:00.400 gives a 700 ms wait;
                    // the initial MinValue gives a negative wait and no delay.
                    var wait = _last.AddMilliseconds(1100) - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, token).ConfigureAwait(false);
                    // Stamped before sending, so the spacing is measured from when each request
                    // left, retries included.
                    _last = DateTime.UtcNow;
                    using var res = await Http.GetAsync(url, token).ConfigureAwait(false);
                    // Only the first attempt is retried; a second 503 reaches
                    // EnsureSuccessStatusCode and throws.
                    if (res.StatusCode == HttpStatusCode.ServiceUnavailable && attempt == 0)
                    {
                        // MusicBrainz signals being busy yet still counts the try — back off, once.
                        await Task.Delay(1500, token).ConfigureAwait(false);
                        continue;
                    }
                    res.EnsureSuccessStatusCode();
                    return await res.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                }
            }
            finally
            {
                // Released in finally so a cancelled or failed request does not block every later
                // search.
                Gate.Release();
            }
        }

        private static List<MusicHit> ReadAlbums(JsonElement root)
        {
            var list = new List<MusicHit>();
            if (!root.TryGetProperty("release-groups", out var groups) || groups.ValueKind != JsonValueKind.Array) return list;
            foreach (var group in groups.EnumerateArray())
            {
                var mbid = Text(group, "id");
                var title = Text(group, "title");
                // Text returns null for missing or empty strings, so such entries are skipped and
                // fewer than 15 hits can come back.
                if (mbid is null || title is null) continue;
                list.Add(new MusicHit(
                    Mbid: mbid,
                    Title: title,
                    Artist: Credits(group),
                    Year: YearOf(Text(group, "first-release-date")),
                    Image: "https://coverartarchive.org/release-group/" + mbid + "/front-250",
                    Kind: Text(group, "primary-type")
                ));
            }
            return list;
        }

        private static List<MusicHit> ReadArtists(JsonElement root)
        {
            var list = new List<MusicHit>();
            if (!root.TryGetProperty("artists", out var artists) || artists.ValueKind != JsonValueKind.Array) return list;
            foreach (var artist in artists.EnumerateArray())
            {
                var mbid = Text(artist, "id");
                var name = Text(artist, "name");
                if (mbid is null || name is null) continue;
                // Artists reuse the album record: the name goes into Title, the disambiguation
                // into Kind, and the album-only fields stay null.
                list.Add(new MusicHit(
                    Mbid: mbid,
                    Title: name,
                    Artist: null,
                    Year: null,
                    Image: null,
                    Kind: Text(artist, "disambiguation")
                ));
            }
            return list;
        }

        /// <summary>"As credited" — joined artist names, as MusicBrainz prints them.</summary>
        private static string? Credits(JsonElement release)
        {
            if (!release.TryGetProperty("artist-credit", out var credits) || credits.ValueKind != JsonValueKind.Array) return null;
            // A missing name or joinphrase concatenates as empty, so credits A with " & " followed
            // by B give "A & B".
            var names = string.Concat(credits.EnumerateArray().Select(c => Text(c, "name") + Text(c, "joinphrase")));
            return names.Length > 0 ? names : null;
        }

        /// <summary>
        /// "1987-05-01" gives 1987; a date shorter than four characters or not starting with digits
        /// gives null.
        /// </summary>
        private static int? YearOf(string? date)
            => date is { Length: >= 4 } && int.TryParse(date.AsSpan(0, 4), out var year) ? year : null;

        /// <summary>
        /// Only non-empty string values count; numbers, JSON null and "" all give null.
        /// </summary>
        private static string? Text(JsonElement e, string name)
            => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } s ? s : null;
    }

    /// <summary>Ein Treffer aus MusicBrainz: Album (Release-Gruppe) oder Künstler.</summary>
    public sealed record MusicHit(string Mbid, string Title, string? Artist, int? Year, string? Image, string? Kind)
    {
        /// <summary>
        /// Id, Poster and Overview expose Mbid, Image and Kind under those other names.
        /// </summary>
        public string Id => Mbid;
        public string? Poster => Image;
        public string? Overview => Kind;
    }
}
