using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Builds a movie's TMDB collection, or a person's filmography, out of the documents
/// Seerr returns, and keeps the results in a short-lived cache.
/// </summary>
public static class SeerrCollections
{
    /// <summary>
    /// Anchored at the start and ended by a word boundary, so "Himself - Host" matches but
    /// "Selfish" does not.
    /// </summary>
    private static readonly Regex SelfRe = new(
        @"^\s*(self|himself|herself|themselves|narrator|sich selbst|er selbst|sie selbst)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keys are "c:" plus a collection id or "p:" plus a person id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime At, SeerrCollection? Value)> Cache =
        new(StringComparer.Ordinal);

    /// <summary>TMDB collection id of a detail document, or null.</summary>
    public static int? CollectionIdOf(JsonElement movie)
    {
        // Ids that are missing, non-integer, outside Int32 or not positive all give null.
        if (movie.ValueKind != JsonValueKind.Object
            || !movie.TryGetProperty("collection", out var col)
            || col.ValueKind != JsonValueKind.Object
            || !col.TryGetProperty("id", out var id)
            || id.ValueKind != JsonValueKind.Number
            || !id.TryGetInt32(out var n)
            || n <= 0)
        {
            return null;
        }

        return n;
    }

    /// <summary>Order, dedup, and state for one collection document.</summary>
    public static SeerrCollection? Parse(JsonElement c, DateTime today)
    {
        if (c.ValueKind != JsonValueKind.Object || Number(c, "id") is not int id)
        {
            return null;
        }

        if (Text(c, "name") is not { Length: > 0 } name)
        {
            return null;
        }

        var parts = new List<SeerrPart>();
        if (c.TryGetProperty("parts", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in arr.EnumerateArray())
            {
                // Parts without a mediaType are kept; only an explicit non-movie type is skipped.
                if (Text(p, "mediaType") is { } t && t != "movie")
                {
                    continue;
                }

                if (Number(p, "id") is not int pid || (Text(p, "title") ?? Text(p, "name")) is not { Length: > 0 } title)
                {
                    continue;
                }

                var date = Text(p, "releaseDate");
                var date0 = date is { Length: >= 4 } ? date : null;
                // Released means the date falls on or before today, compared in UTC. An
                // unparseable date counts as unreleased but may still yield a year.
                var released = date0 is not null
                               && DateTime.TryParse(
                                   date0,
                                   CultureInfo.InvariantCulture,
                                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                   out var d)
                               && d.Date <= today.Date;

                string? state = null;
                if (p.TryGetProperty("mediaInfo", out var info))
                {
                    // Any status other than 2 to 5 leaves the state null.
                    state = Number(info, "status") switch
                    {
                        5 => "available",
                        4 => "partial",
                        3 => "processing",
                        2 => "pending",
                        _ => null,
                    };
                }

                // Length >= 4 is already checked, so the four-character slice is in range.
                // NumberStyles.None rejects signs and spaces. "2023-05-01" gives 2023.
                int? year = date0 is not null
                            && int.TryParse(date0.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var y)
                    ? y
                    : null;

                parts.Add(new SeerrPart(
                    pid.ToString(CultureInfo.InvariantCulture),
                    title, year, date0, released,
                    Text(p, "posterPath"), Text(p, "overview"), state));
            }
        }

        // the older title first, with undated ones at the end.
        parts = parts
            .GroupBy(p => p.Tmdb)
            .Select(g => g.First())
            .OrderBy(p => p.ReleaseDate == null ? 1 : 0)
            .ThenBy(p => p.ReleaseDate, StringComparer.Ordinal)
            .ThenBy(p => p.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new SeerrCollection(
            id, name, Text(c, "overview"), Text(c, "posterPath"), Text(c, "backdropPath"), parts);
    }

    /// <summary>The movies a person directed or acted in, as a collection. Self-credits
    /// are left out of the cast side. The flag is set when the person directed at least
    /// two movies and at least half as many as they acted in; then the directed movies
    /// are used, otherwise the acted ones. The most prominent come first.</summary>
    public static (SeerrCollection Value, bool Embroidered)? ParseCredits(
        JsonElement credits, int personId, string name, DateTime today, int max = 60)
    {
        // A missing or non-array property reads as an empty list.
        IEnumerable<JsonElement> List(JsonElement k, string n) =>
            k.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray()
                : Enumerable.Empty<JsonElement>();

        if (credits.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var directs = List(credits, "crew")
            .Where(p => IsMovie(p) && Text(p, "job") == "Director").ToList();
        // A missing character counts as empty, so it is never taken for a self-credit.
        var acted = List(credits, "cast")
            .Where(p => IsMovie(p) && !SelfRe.IsMatch(Text(p, "character") ?? string.Empty)).ToList();
        // Counts distinct ids. Three directed against five acted gives 6 >= 5, so the directed
        // list is used; two against five gives 4 < 5.
        var asDirector = directs.Select(p => Number(p, "id")).Distinct().Count() >= 2
                          && directs.Select(p => Number(p, "id")).Distinct().Count()
                          * 2 >= acted.Select(p => Number(p, "id")).Distinct().Count();

        // Uses voteCount, then popularity, then 1 when neither is a number.
        static double Fame(JsonElement p) =>
            p.TryGetProperty("voteCount", out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetDouble()
                : p.TryGetProperty("popularity", out var pop) && pop.ValueKind == JsonValueKind.Number
                    ? pop.GetDouble()
                    : 1;

        // titles with fewer than five votes stay only when they are still to come out.
        IEnumerable<JsonElement> by = (asDirector ? directs : acted)
            .Where(p => !(p.TryGetProperty("voteCount", out var v) && v.ValueKind == JsonValueKind.Number && v.GetDouble() < 5)
                        || Text(p, "releaseDate") is { } rt
                        && string.CompareOrdinal(rt, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) > 0)
            .GroupBy(p => Number(p, "id"))
            .Select(g => g.First())
            .OrderByDescending(Fame);
        // Cut after sorting by fame, so the max kept are the most prominent.
        var list = by.Take(max).ToList();

        // Wraps the chosen credits in a collection-shaped document so Parse applies the same
        // filtering, dedup and state. The name is serialized so quotes in it stay valid JSON.
        // Parse then reorders the parts by release date, so prominence only decides which ones
        // survive the cut.
        var part = JsonDocument.Parse(
            "{\"id\":" + personId.ToString(CultureInfo.InvariantCulture)
            + ",\"name\":" + JsonSerializer.Serialize(name)
            + ",\"parts\":[" + string.Join(",", list.Select(p => p.GetRawText())) + "]}");
        try
        {
            return Parse(part.RootElement, today) is { } v ? (v with { PersonId = personId }, asDirector) : null;
        }
        finally
        {
            // The records built by Parse hold their own strings, so the document can be released
            // here.
            part.Dispose();
        }
    }

    internal static bool TryCached(string key, out SeerrCollection? value)
    {
        // Null results are cached too, but only for 2 minutes; found collections live for 30.
        if (Cache.TryGetValue(key, out var hit)
            && DateTime.UtcNow - hit.At < (hit.Value is null ? TimeSpan.FromMinutes(2) : TimeSpan.FromMinutes(30)))
        {
            value = hit.Value;
            return true;
        }

        value = null;
        return false;
    }

    internal static void Remember(string key, SeerrCollection? value)
    {
        // Past 500 entries the whole cache is dropped rather than evicting single entries.
        if (Cache.Count > 500)
        {
            Cache.Clear();
        }

        Cache[key] = (DateTime.UtcNow, value);
    }

    /// <summary>A collection by its TMDB id, from the cache or built from the document that
    /// <paramref name="fetch"/> gets for (id, language). A call with control credentials (Seerr's
    /// own side, after a change there) always rebuilds it.</summary>
    public static async Task<SeerrCollection?> GetAsync(IApplicationPaths paths, int id, string? credentials,
        Func<string, string, CancellationToken, Task<JsonElement?>> fetch, CancellationToken token)
    {
        var key = "c:" + id.ToString(CultureInfo.InvariantCulture);
        if (credentials is null && TryCached(key, out var cached))
        {
            return cached;
        }

        var doc = await fetch(id.ToString(CultureInfo.InvariantCulture), "de", token).ConfigureAwait(false);
        var value = doc is { } d ? Parse(d, DateTime.UtcNow) : null;
        Remember(key, value);
        return value;
    }

    /// <summary>Collections by name: the collections of the films Seerr finds for the words (the
    /// first ten hits), each once.</summary>
    public static async Task<object> SearchAsync(IApplicationPaths paths, string q,
        Func<string, string, CancellationToken, Task<JsonElement?>> fetch, CancellationToken token)
    {
        var api = new SeerrApi(SeerrStore.Read(paths));
        var ids = new List<int>();
        foreach (var hit in (await api.SearchAsync(q, "movie", 1, token).ConfigureAwait(false)).Take(10))
        {
            if (await api.DocumentAsync("../api/v1/movie/" + hit.Tmdb, null, token).ConfigureAwait(false) is { } movie
                && CollectionIdOf(movie) is int id && !ids.Contains(id))
            {
                ids.Add(id);
            }
        }

        var results = new List<object>();
        foreach (var id in ids)
        {
            if (await GetAsync(paths, id, null, fetch, token).ConfigureAwait(false) is { } c)
            {
                results.Add(new { id = c.Id, name = c.Name, poster = SeerrApi.PosterUrl(c.PosterPath), parts = c.Parts.Count });
            }
        }

        return new { results };
    }

    /// <summary>The member <paramref name="tmdb"/> of a cached collection, or null when the
    /// collection is not cached or does not list it.</summary>
    public static SeerrPart? PartOf(int collectionId, string tmdb) =>
        tmdb is not null
        && TryCached("c:" + collectionId.ToString(CultureInfo.InvariantCulture), out var col)
        && col is not null
            ? col.Parts.Find(p => p.Tmdb == tmdb)
            : null;

    /// <summary>Drop a collection so the next request rebuilds it.</summary>
    public static void Forget(int collectionId) =>
        Cache.TryRemove("c:" + collectionId.ToString(CultureInfo.InvariantCulture), out _);

    /// <summary>Drop a person's filmography so the next request rebuilds it.</summary>
    public static void ForgetPerson(int personId) =>
        Cache.TryRemove("p:" + personId.ToString(CultureInfo.InvariantCulture), out _);

    /// <summary>
    /// Values that are present but not strings read as missing.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static int? Number(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n
            : null;

    /// <summary>
    /// A missing mediaType counts as a movie.
    /// </summary>
    internal static bool IsMovie(JsonElement p) => (Text(p, "mediaType") ?? "movie") == "movie";
}
