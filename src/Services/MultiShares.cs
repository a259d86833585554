using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>One entry in a share's selection picker: film, series, season or episode.</summary>
    public class MultiShareNode
    {
        /// <summary>m:&lt;id&gt;, s:&lt;seriesKey&gt;, z:&lt;seriesKey&gt;|&lt;season&gt; or e:&lt;id&gt;.</summary>
        public string Token { get; set; } = string.Empty;

        /// <summary>As it appears in the list, with the release year for films.</summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>Seasons below a series, episodes below a season.</summary>
        public List<MultiShareNode> Children { get; set; } = new();
    }

    /// <summary>The whole library as a picker, films first, then series with their seasons.</summary>
    public class MultiShareTree
    {
        /// <summary>Films by title.</summary>
        public List<MultiShareNode> Movies { get; set; } = new();

        /// <summary>Series by title, with their seasons below.</summary>
        public List<MultiShareNode> Series { get; set; } = new();

        /// <summary>Channels.</summary>
        public List<MultiShareNode> Channels { get; set; } = new();
    }

    /// <summary>
    /// Exclusion list for a shared catalogue. Each token names a film, a whole
    /// series, one of its seasons or a single episode; items matching any
    /// token are hidden.
    /// </summary>
    public static partial class MultiShareFilter
    {
        // The series key: the first non-empty external id, else the lowercased title.
        private static string SeriesKey(MultiCatalogItem item)
            => new[] { item.SeriesTvdb, item.SeriesTmdb, item.SeriesImdb }.FirstOrDefault(x => x.Length > 0)
                ?? item.SeriesTitle.Trim().ToLowerInvariant();

        /// <summary>
        /// Missing season numbers count as 0, so the token for such episodes ends in "|0" and
        /// matches the picker's season 0 node.
        /// </summary>
        private static string SeasonToken(MultiCatalogItem item)
            => "z:" + SeriesKey(item) + "|" + (item.Season ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>True when the item is off the list.</summary>
        public static bool Hidden(MultiCatalogItem item, IReadOnlyCollection<string> excluded)
        {
            // An empty list hides nothing and skips computing the series key.
            if (excluded.Count == 0) return false;
            // Films match only their own m: token; series, season and episode tokens apply only to
            // non-film items.
            if (item.Type == "movie")
                return excluded.Contains("m:" + item.Id);
            return excluded.Contains("s:" + SeriesKey(item))
                || excluded.Contains(SeasonToken(item))
                || excluded.Contains("e:" + item.Id);
        }

        /// <summary>The items, minus those on the list.</summary>
        public static List<MultiCatalogItem> Visible(IEnumerable<MultiCatalogItem> items, IEnumerable<string> excluded)
        {
            // Ordinal set so token lookups are exact and case-sensitive, matching how Clean
            // deduplicates.
            var set = excluded.ToHashSet(StringComparer.Ordinal);
            return items.Where(i => !Hidden(i, set)).ToList();
        }

        /// <summary>Upper bound on the tokens kept from one request.</summary>
        private const int MaxTokens = 20_000;

        /// <summary>A token: a kind letter, a colon and 1 to 300 non-control characters.</summary>
        [GeneratedRegex("^[mescz]:[^\\u0000-\\u001f]{1,300}$", RegexOptions.CultureInvariant)]
        private static partial Regex TokenFormat();

        /// <summary>The well-formed tokens of a request, deduplicated and capped; the rest are dropped.</summary>
        public static List<string> Clean(IEnumerable<string> tokens)
            => (tokens ?? Array.Empty<string>()).Where(t => t != null && TokenFormat().IsMatch(t))
                .Distinct(StringComparer.Ordinal).Take(MaxTokens).ToList();

        /// <summary>
        /// The picker: films by title, series by title with their seasons
        /// below, episodes by number.
        /// </summary>
        public static MultiShareTree Tree(IEnumerable<MultiCatalogItem> items)
        {
            var list = items.ToList();
            var movies = list.Where(i => i.Type == "movie")
                .OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select(i => new MultiShareNode
                {
                    Token = "m:" + i.Id,
                    Title = i.Year == null ? i.Title : i.Title + " (" + i.Year.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")",
                }).ToList();
            var series = new List<MultiShareNode>();
            // Episodes group by the same series key Hidden uses, so a picked s: token hides
            // exactly the episodes shown under that node, even when titles differ but external ids
            // match.
            foreach (var group in list.Where(i => i.Type == "episode").GroupBy(SeriesKey, StringComparer.Ordinal)
                .OrderBy(g => g.First().SeriesTitle, StringComparer.CurrentCultureIgnoreCase))
            {
                var node = new MultiShareNode
                {
                    Token = "s:" + group.Key,
                    Title = group.First().SeriesTitle,
                };
                // Seasons sort numerically with unnumbered episodes first as season 0; episodes
                // without a number sort first as 00.
                foreach (var season in group.GroupBy(e => e.Season ?? 0).OrderBy(g => g.Key))
                {
                    var children = season.OrderBy(e => e.Episode ?? 0)
                        .Select(e => new MultiShareNode
                        {
                            Token = "e:" + e.Id,
                            Title = (e.Episode ?? 0).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + " · " + e.Title,
                        }).ToList();
                    // The season token comes from one episode of the group; all share the series
                    // key and season, so any episode gives the same token.
                    node.Children.Add(new MultiShareNode
                    {
                        Token = SeasonToken(season.First()),
                        Title = "Staffel " + season.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Children = children,
                    });
                }
                series.Add(node);
            }
            // Channels stay empty here.
            return new MultiShareTree { Movies = movies, Series = series };
        }
    }
}
