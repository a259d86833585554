using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Pins every media item to exactly one source. Not all sources hold the same
/// version of a movie, so a shared first-one-wins is wrong: a viewer who swapped
/// his copy for a better one would see the old file again.
/// </summary>
public static partial class MultiMapping
{
    /// <summary>Every real media path starts with this.</summary>
    private const string StreamPath = "/BetterJellyfin/Multi/Stream/";

    /// <summary>
    /// Each NFO carries one tag of this prefix plus an instance id, naming the source its file
    /// streams from.
    /// </summary>
    public const string TagPrefix = "bj-origin-";

    /// <summary>Most duplicates listed in a plan; the counters go on beyond that.</summary>
    public const int MaxListedDuplicates = 200;

    /// <summary>
    /// These are kept lowercase with forward slashes because InsideFolder turns backslashes into
    /// slashes and ignores case, so C:\Windows matches too.
    /// </summary>
    private static readonly string[] SystemFolders =
    [
        "/bin", "/boot", "/dev", "/etc", "/lib", "/lib32", "/lib64",
        "/proc", "/root", "/run", "/sbin", "/sys", "/usr",
        "c:/windows", "c:/program files", "c:/program files (x86)",
    ];

    /// <summary>Stream URLs that point at this server's loopback address.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"http://127\.0\.0\.1:\d+(/[A-Za-z0-9._~-]+)*" + StreamPath,
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex LocalStream();

    public static string OriginTag(string instanceId) => TagPrefix + instanceId;

    /// <summary>Ids that are not this shape are ignored.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^tt\d{1,12}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ImdbRule();

    [System.Text.RegularExpressions.GeneratedRegex(
        @"^\d{1,12}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex NumberRule();

    /// <summary>
    /// An id that is null or fails its rule becomes empty, and an empty id yields no key.
    /// </summary>
    private static string Valid(string? value, System.Text.RegularExpressions.Regex rule) =>
        value != null && rule.IsMatch(value) ? value : string.Empty;

    /// <summary>
    /// Series go TVDb first, movies IMDb first.
    /// </summary>
    private static IEnumerable<string> Ids(string? imdb, string? tmdb, string? tvdb, bool tvdbFirst)
    {
        // The order matters because the first key becomes the entry key, the default uniqueid and
        // the bracketed folder id.
        var i = Valid(imdb, ImdbRule());
        var m = Valid(tmdb, NumberRule());
        var t = Valid(tvdb, NumberRule());
        var k = new List<string>();
        if (tvdbFirst && t.Length > 0) k.Add("tvdb:" + t);
        if (i.Length > 0) k.Add("imdb:" + i);
        if (m.Length > 0) k.Add("tmdb:" + m);
        if (!tvdbFirst && t.Length > 0) k.Add("tvdb:" + t);
        return k;
    }

    public static List<string> Keys(MultiCatalogItem item)
    {
        if (item.Type == "movie") return [.. Ids(item.Imdb, item.Tmdb, item.Tvdb, false).Select(k => "movie/" + k)];
        // Anything but a movie, or an episode with season 0 to 999 and episode 0 to 9999, gets no
        // keys. Season 1, episode 2 of a TVDb series gives episode/tvdb:<id>/1/2.
        if (item.Type != "episode" || item.Season is not (>= 0 and <= 999) || item.Episode is not (>= 0 and <= 9999)) return [];
        var suffix = "/" + item.Season.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + item.Episode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return [.. Ids(item.SeriesImdb, item.SeriesTmdb, item.SeriesTvdb, true).Select(k => "episode/" + k + suffix)];
    }

    /// <summary>SHA-256 prefix, so stream ids say nothing about platform or titles.</summary>
    public static string MediaKey(string key) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..32].ToLowerInvariant();

    /// <summary>Grouping key for Season files, which have no media path of their own.</summary>
    public static List<string> SeriesKeys(string? imdb, string? tmdb, string? tvdb) =>
        [.. Ids(imdb, tmdb, tvdb, true).Select(k => "series/" + k)];

    /// <summary>A real file on disk: no URL and no .strm.</summary>
    public static bool IsOwnFile(string? path) =>
        !string.IsNullOrEmpty(path) && !path.Contains("://", StringComparison.Ordinal) &&
        !path.EndsWith(".strm", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a path lies inside the mirror itself.
    /// </summary>
    public static bool IsMirrored(string? path, string root)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // The separator is appended so a root of /mnt/a does not claim /mnt/ab. Only the
        // platform's own separator counts.
        return path.StartsWith(root.TrimEnd('/', '\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Filenames without control characters and what Linux or Windows forbid.</summary>
    public static string SafeName(string? name)
    {
        // Forbidden and control characters become spaces, runs of whitespace collapse to one, and
        // spaces and dots at either end are trimmed.
        var s = MultiSpace().Replace(new string((name ?? string.Empty).Select(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? ' ' : c).ToArray()), " ").Trim(' ', '.');
        // Cutting at 80 can leave a trailing space or dot, so the trim is repeated.
        if (s.Length > 80) s = s[..80].Trim(' ', '.');
        return s.Length == 0 ? "Unbenannt" : s;
    }

    /// <summary>
    /// Remote titles and paths come out over the wire and land in NFO files.
    /// The XML writer rejects characters XML forbids and ends the whole run.
    /// </summary>
    private static string CleanXml(string? text) =>
        new((text ?? string.Empty).Where(System.Xml.XmlConvert.IsXmlChar).ToArray());

    private static string Xml(string root, IEnumerable<System.Xml.Linq.XElement> content)
    {
        var document = new System.Xml.Linq.XDocument(new System.Xml.Linq.XDeclaration("1.0", "utf-8", "yes"), new System.Xml.Linq.XElement(root, content));
        // XDocument.ToString leaves out the declaration, so it is prepended by hand.
        return document.Declaration + "\n" + document;
    }

    /// <summary>
    /// A tick is 100 ns, so 54,000,000,000 ticks are 90 minutes. A partial minute rounds up, so
    /// 90.5 minutes give 91.
    /// </summary>
    private static System.Xml.Linq.XElement[] Runtime(long? ticks) =>
        ticks is > 0 and <= 3_600_000_000_000 // 100 hours caps bad metadata, not long films
            ? [new("runtime", (long)Math.Ceiling(TimeSpan.FromTicks(ticks.Value).TotalMinutes))]
            : [];

    /// <summary>
    /// Keys arrive as type:value with their kind prefix already stripped. Valid ids hold no colon,
    /// so the split is exact. Only the first key is marked default.
    /// </summary>
    private static IEnumerable<System.Xml.Linq.XElement> UniqueIds(IEnumerable<string> keys) =>
        keys.Select((k, n) => new System.Xml.Linq.XElement("uniqueid",
            new System.Xml.Linq.XAttribute("type", k.Split(':')[0]),
            new System.Xml.Linq.XAttribute("default", n == 0 ? "true" : "false"),
            k.Split(':')[1]));

    /// <summary>
    /// For example, imdb:tt123 becomes [imdbid-tt123].
    /// </summary>
    private static string BracketId(string idKey)
    {
        var parts = idKey.Split(':');
        return "[" + parts[0] + "id-" + parts[1] + "]";
    }

    /// <summary>
    /// A year outside 1800 to 2200 is left off the name.
    /// </summary>
    private static string WithYear(string name, int? year) =>
        year is >= 1800 and <= 2200 ? name + " (" + year.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" : name;

    // -- stream base and rewrite -----------------------------------------

    public static string LocalBase(int port, string baseUrl)
    {
        var path = (baseUrl ?? string.Empty).Trim().Trim('/');
        return "http://127.0.0.1:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + (path.Length > 0 ? "/" + path : string.Empty);
    }

    /// <summary>
    /// Any loopback stream URL is pointed at the own URL, whatever its port or base path. The part
    /// after the stream path is kept.
    /// </summary>
    public static string PublicPaths(string json, string ownUrl) =>
        LocalStream().Replace(json, _ => ownUrl.TrimEnd('/') + StreamPath);
}
