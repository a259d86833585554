/*
 * Builds and applies a host's sharing exclusions over catalog items. Tree turns items into a movie
 * list and a series, season and episode hierarchy, and the node tokens are the strings a host
 * stores. Clean filters submitted tokens, and Hidden and Visible test items against the stored
 * set. Tokens carry a prefix: "m:" with a movie id, "s:" with a series key, "z:" with series key
 * and season, and "e:" with an episode id. Tree nodes and lookups both build them through
 * SeriesKey and SeasonToken, so the two always agree.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Ein Eintrag im Teilen-Baum.</summary>
public class MultiShareNode
{
    /// <summary>Schlüssel für Film, Serie, Staffel oder Episode.</summary>
    public string Token { get; set; } = "";

    /// <summary>Titel.</summary>
    public string Title { get; set; } = "";

    /// <summary>Untereinträge.</summary>
    public List<MultiShareNode> Children { get; set; } = [];
}

/// <summary>Der Baum des Fensters Teilen.</summary>
public class MultiShareTree
{
    /// <summary>Filme.</summary>
    public List<MultiShareNode> Movies { get; set; } = [];

    /// <summary>Serien mit Staffeln und Episoden.</summary>
    public List<MultiShareNode> Series { get; set; } = [];

    /// <summary>TV-Sender.</summary>
    public List<MultiShareNode> Channels { get; set; } = [];
}

/// <summary>Filter der geteilten Inhalte.</summary>
public static partial class MultiShareFilter
{
    /// <summary>
    /// Upper bound on the distinct tokens Clean keeps; anything beyond it is dropped in input
    /// order.
    /// </summary>
    private const int MaxTokens = 20000;

    /// <summary>
    /// The first non-empty of the TVDB, TMDB and IMDb ids wins, so episodes with a shared external
    /// id group together even when titles differ; only without any id does the title serve, so "
    /// Dark " becomes "dark".
    /// </summary>
    private static string SeriesKey(MultiCatalogItem item)
        => new[] { item.SeriesTvdb, item.SeriesTmdb, item.SeriesImdb }.FirstOrDefault(x => x.Length > 0)
           ?? item.SeriesTitle.Trim().ToLowerInvariant();

    /// <summary>
    /// A missing season counts as 0; series key "1399" with season 2 gives "z:1399|2".
    /// </summary>
    private static string SeasonToken(MultiCatalogItem item)
        => "z:" + SeriesKey(item) + "|" + (item.Season ?? 0).ToString(CultureInfo.InvariantCulture);

    /// <summary>Ob der Host einen Eintrag verbirgt.</summary>
    public static bool Hidden(MultiCatalogItem item, IReadOnlyCollection<string> excluded)
    {
        // An empty set hides nothing, so no keys are built.
        if (excluded.Count == 0) { return false; }
        // Movies match only their own token; series and season tokens never hide a movie.
        if (item.Type == "movie") { return excluded.Contains("m:" + item.Id); }
        // Every other item is hidden by its whole series, then by its season, then by its own
        // episode token.
        if (excluded.Contains("s:" + SeriesKey(item))) { return true; }
        if (excluded.Contains(SeasonToken(item))) { return true; }
        return excluded.Contains("e:" + item.Id);
    }

    /// <summary>Darstellung: alles außer Ausgeschlossenem.</summary>
    public static List<MultiCatalogItem> Visible(IEnumerable<MultiCatalogItem> items, IEnumerable<string> excluded)
    {
        // An ordinal set makes each Hidden lookup exact, whatever collection the caller passed.
        var set = excluded.ToHashSet(StringComparer.Ordinal);
        return items.Where(i => !Hidden(i, set)).ToList();
    }

    /// <summary>Form und Höchstzahl für den Host.</summary>
    public static List<string> Clean(IEnumerable<string> tokens)
        => (tokens ?? [])
            .Where(t => t is not null && TokenFormat().IsMatch(t))
            .Distinct(StringComparer.Ordinal).Take(MaxTokens).ToList();

    /// <summary>Der Baum für das Fenster Teilen.</summary>
    public static MultiShareTree Tree(IEnumerable<MultiCatalogItem> items)
    {
        // Materialized once because it is enumerated twice, once for movies and once for episodes.
        var list = items.ToList();
        var tree = new MultiShareTree
        {
            Movies = list.Where(i => i.Type == "movie").OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select(i => new MultiShareNode { Token = "m:" + i.Id, Title = i.Year is { } y ? i.Title + " (" + y.ToString(CultureInfo.InvariantCulture) + ")" : i.Title }).ToList()
        };
        // Only "episode" items form series, grouped by SeriesKey and ordered case-insensitively by
        // the first episode's series title.
        foreach (var series in list.Where(i => i.Type == "episode").GroupBy(SeriesKey, StringComparer.Ordinal)
            .OrderBy(g => g.First().SeriesTitle, StringComparer.CurrentCultureIgnoreCase))
        {
            var node = new MultiShareNode { Token = "s:" + series.Key, Title = series.First().SeriesTitle };
            foreach (var season in series.GroupBy(e => e.Season ?? 0).OrderBy(g => g.Key))
            {
                // Episodes are sorted by number, with a missing number counting as 0; episode 3
                // titled "Pilot" shows as "03 · Pilot".
                var episodes = season.OrderBy(e => e.Episode ?? 0)
                    .Select(e => new MultiShareNode { Token = "e:" + e.Id, Title = (e.Episode ?? 0).ToString("00", CultureInfo.InvariantCulture) + " · " + e.Title }).ToList();
                // Any episode of the group yields the same season token, since all share series
                // key and season.
                node.Children.Add(new MultiShareNode
                {
                    Token = SeasonToken(season.First()), Title = "Staffel " + season.Key.ToString(CultureInfo.InvariantCulture), Children = episodes
                });
            }
            tree.Series.Add(node);
        }
        return tree;
    }

    /// <summary>
    /// A valid token is m, e, s, c or z, a colon, then 1 to 300 characters outside U+0000 to
    /// U+001F.
    /// </summary>
    [GeneratedRegex("^[mescz]:[^\\u0000-\\u001f]{1,300}$", RegexOptions.CultureInvariant)]
    private static partial Regex TokenFormat();
}
