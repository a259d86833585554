/*
 * Works out which catalog entries should carry an offline badge and caches the answer. Current
 * reads the pool configuration and maps every node whose status is not online to its origin tag
 * and display name. Unless a cached result for the same set of down tags is under two minutes old,
 * it queries real movies and episodes and hands them to Compute. Compute marks groups of versions
 * first, then rolls episodes up into seasons and series. Changed bumps a shared version counter
 * and drops the cache, so the next Current recomputes.
 */
using System.Linq;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using Jellyfin.Data.Enums;


namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    // За какие элементы каталога показывать отметку «оффлайн».
    //
    // Фильм или серия помечаются, если пришли с узла пула, который сейчас недоступен.
    // Сезон и сериал получают отметку по состоянию своих серий.
    // Считается из локальной копии каталога; IsVirtualItem=false — только реальные элементы.
    //
    public static class MultiOffline
    {
        /// <summary>
        /// Guards only _cache; the version counter uses interlocked operations instead.
        /// </summary>
        private static readonly object Gate = new();
        private static int _version;
        /// <summary>
        /// Holds the last result together with the joined down-tag key it was computed for and its
        /// UTC time.
        /// </summary>
        private static (string Set, DateTime At, MultiOfflineState State)? _cache;

        public static void Changed()
        {
            System.Threading.Interlocked.Increment(ref _version);
            lock (Gate) _cache = null;
        }

        /// <summary>
        /// Volatile read so other threads see each increment from Changed; comparing two reads
        /// tells whether anything changed in between.
        /// </summary>
        public static int Version => System.Threading.Volatile.Read(ref _version);

        /// <summary>
        /// Any status other than exactly "online", including an empty one, counts as down.
        /// </summary>
        public static bool Reachable(MultiInstance i)
            => i.Status == "online";

        /// <summary>
        /// Returns a 32-digit hex id without hyphens, matching the item ids used as keys, or null
        /// for a missing or empty Guid, so the item is treated as having no primary, season or
        /// series.
        /// </summary>
        internal static string? IdOf(Guid? g) => g is { } v && v != Guid.Empty ? v.ToString("N") : null;

        // Элементы всех недоступных узлов → текст плашки. Полная отметка — все версии
        // элемента недоступны; иначе имена узлов идут в частичную.
        //
        public static MultiOfflineState Compute(
            IEnumerable<MultiOfflineItem> items,
            IReadOnlyDictionary<string, string> downNames)
        {
            var offline = new Dictionary<string, string>(StringComparer.Ordinal);
            var partialNames = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            // Partial names per id are kept sorted case-insensitively and de-duplicated, so the
            // joined text is stable.
            void Name(string id, string name)
            {
                if (!partialNames.TryGetValue(id, out var s)) partialNames[id] = s = new(StringComparer.CurrentCultureIgnoreCase);
                s.Add(name);
            }
            string? Down(MultiOfflineItem i)
                => i.Origin is not null && downNames.TryGetValue(i.Origin, out var name) ? name : null;

            var playable = items.Where(i => i.Kind is "Movie" or "Episode").ToList();
            // Alternate versions point at their primary, so each group is one title keyed by the
            // primary's id, or by the item's own id when it has no primary.
            var groups = playable.GroupBy(i => i.Primary ?? i.Id, StringComparer.Ordinal).ToList();
            var downBy = new Dictionary<string, (bool All, List<string> Names)>(StringComparer.Ordinal);
            foreach (var g in groups)
            {
                var e = g.ToList();
                var names = e.Select(i => Down(i)).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
                // Each unreachable alternate version is marked on its own id as well, whatever the
                // group result; the primary's id is the group's key and gets the group result.
                foreach (var i in e) if (Down(i) is { } n && i.Id != g.Key) offline[i.Id] = n;
                // Example: a movie whose primary sits on down node A and whose alternate sits on
                // reachable node B gives all=false, so the key gets a partial "A"; if B is also
                // down, the key becomes fully offline with "A + B".
                var all = e.All(m => Down(m) is not null);
                downBy[g.Key] = (all, names);
                if (all && names.Count > 0) offline[g.Key] = string.Join(" + ", names);
                else names.ForEach(n => Name(g.Key, n));
            }

            // Сезоны и сериалы: собираются из серий без основной версии.
            //
            void Rollup(Func<MultiOfflineItem, string?> parentOf)
            {
                // Only episodes without a primary are counted, so each episode title counts once
                // and its id equals its group key in downBy.
                foreach (var parent in playable.Where(i => i.Kind == "Episode" && i.Primary is null && parentOf(i) is not null)
                             .GroupBy(i => parentOf(i)!, StringComparer.Ordinal))
                {
                    var marks = parent.Select(e => downBy.TryGetValue(e.Id, out var s) ? s : (All: false, Names: new List<string>()))
                        .ToList();
                    var down = marks.SelectMany(s => s.Names).Distinct(StringComparer.Ordinal).ToList();
                    // Parents with no down episode get no mark at all.
                    if (down.Count == 0) continue;
                    // A parent is fully offline only when every counted episode is fully offline;
                    // one reachable episode makes it partial. Seasons are processed before series
                    // with the same rule.
                    if (marks.All(s => s.All)) offline[parent.Key] = string.Join(" + ", down);
                    else down.ForEach(n => Name(parent.Key, n));
                }
            }
            Rollup(i => i.Season);
            Rollup(i => i.Series);

            // An id that ended up fully offline loses its partial entry, so no id appears in both.
            var partial = partialNames.Where(p => !offline.ContainsKey(p.Key))
                .ToDictionary(p => p.Key, p => string.Join(" + ", p.Value), StringComparer.Ordinal);
            // Display names of the down nodes, distinct and sorted for showing.
            var downs = downNames.Values.Distinct(StringComparer.Ordinal)
                .Order(StringComparer.CurrentCultureIgnoreCase).ToList();
            return new MultiOfflineState(offline, partial, downs);
        }

        // Результат кешируется на две минуты для одного и того же набора недоступных узлов.
        //
        public static MultiOfflineState Current(IApplicationPaths paths, ILibraryManager library)
        {
            var Config = MultiStore.Read(paths);
            // A disabled or unreadable configuration yields the empty state without touching the
            // catalog.
            if (!Config.Enabled || Config.Unreadable) return MultiOfflineState.Empty;
            // Keys are origin tags of down nodes; the label wins over the name when it is
            // non-empty.
            var downs = Config.Instances.Where(i => !Reachable(i))
                .ToDictionary(i => MultiMapping.OriginTag(i.Id),
                    i => i.Label.Length > 0 ? i.Label : i.Name, StringComparer.Ordinal);
            if (downs.Count == 0) return MultiOfflineState.Empty;
            // Sorting the tags makes the key independent of configuration order, so the same down
            // set hits the cache.
            var Set = string.Join("|", downs.Keys.Order(StringComparer.Ordinal));
            lock (Gate)
                if (_cache is { } c && c.Set == Set && DateTime.UtcNow - c.At < TimeSpan.FromMinutes(2))
                    return c.State;
            var Root = MultiCatalogStore.MirrorRoot(paths);
            var q = new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.Movie, BaseItemKind.Episode],
                Recursive = true,
                IsVirtualItem = false,
                // Alternate versions too: a title with one reachable version gets only a partial mark.
                IncludeAlternateVersions = true,
            };
            // The catalog query and Compute run outside the lock. Origin is the first bj-origin-
            // tag, and only for items whose path lies under the mirror root, so other items never
            // count as offline.
            var computed = Compute(library.GetItemList(q)
                .Select(i => new MultiOfflineItem(
                    i.Id.ToString("N"),
                    i is Episode ? "Episode" : "Movie",
                    MultiMapping.IsMirrored(i.Path, Root) == true
                        ? i.Tags?.FirstOrDefault(t => t.StartsWith("bj-origin-", StringComparison.Ordinal))
                        : null,
                    i is Video v ? IdOf(v.PrimaryVersionId) : null,
                    i is Episode ep ? IdOf(ep.SeasonId) : null,
                    i is Episode ep2 ? IdOf(ep2.SeriesId) : null)), downs);
            // The new result replaces any previous entry, whatever set that entry was for.
            lock (Gate) _cache = (Set, DateTime.UtcNow, computed);
            return computed;
        }
    }
}
