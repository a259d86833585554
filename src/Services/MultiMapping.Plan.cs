/*
 * Turns the catalogs of several sources into a mirror plan that maps relative paths of .strm and
 * .nfo files to their contents, and checks whether a folder may serve as the mirror root. Build
 * walks the catalogs in a fixed order and gives each item its id keys. Titles the server already
 * holds become local entries that only carry pinned versions. Repeats from other sources are
 * merged into the first entry by way of two key-to-entry dictionaries. Episodes and movies are
 * then written to disk paths, and each show gets one tvshow.nfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public static partial class MultiMapping
{
    /// <summary>
    /// Backslashes become forward slashes and trailing slashes are dropped, so "C:\Media\" gives
    /// "C:/Media" and a bare "/" gives an empty string.
    /// </summary>
    private static string Plain(string path) => path.Replace('\\', '/').TrimEnd('/');

    /// <summary>Whether a path is the folder itself or lies below it, with either slash.</summary>
    public static bool InsideFolder(string path, string folder) =>
        Plain(path).Equals(Plain(folder), StringComparison.OrdinalIgnoreCase) ||
        Plain(path).StartsWith(Plain(folder) + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Why the given path cannot serve as the mirror root, or null if it can.
    /// </summary>
    public static string? MirrorPathProblem(string path, IEnumerable<string> forbidden)
    {
        // Relative paths could not be checked against the folders below.
        if (!Path.IsPathRooted(path) || Plain(path).Split('/').Any(s => s == ".." || s == "."))
        {
            return "Bitte gib einen vollständigen Pfad an, zum Beispiel /mnt/medien/shared.";
        }

        // The checks below rely on this normalised form, not on the raw input.
        var plain = Plain(path);
        // An empty result is the Unix root "/", and two characters ending in a colon are a drive
        // root such as "C:\" reduced to "C:".
        if (plain.Length == 0 || (plain.Length == 2 && plain[1] == ':'))
        {
            return "Das Hauptverzeichnis geht nicht, bitte wähle einen Ordner darin.";
        }

        // InsideFolder ignores case and needs a slash after the folder, so "C:\Windows\Temp"
        // matches "c:/windows" while "/usrdata" does not match "/usr".
        return SystemFolders.Concat(forbidden).Any(f => InsideFolder(plain, f)) ? "Dieser Ordner gehört zum System oder zu Jellyfin selbst, bitte wähle einen anderen." : null;
    }

    /// <summary>Trailing separator aside, because the configuration keeps whatever the user typed.</summary>
    public static bool SameFolder(string a, string b) => string.Equals(a.TrimEnd('/', '\\'), b.TrimEnd('/', '\\'), StringComparison.Ordinal);

    // -- plan ----------------------------------------------------------

    /// <summary>
    /// One file per title from its first source, plus a pinned version per source
    /// where several sources or the server itself hold the title.
    /// </summary>
    public static MultiMirrorPlan Build(IReadOnlySet<string> local,
        IEnumerable<(string Instance, IReadOnlyList<MultiCatalogItem> Items)> catalogs, string ownUrl,
        Func<string, string> token = null, IReadOnlyDictionary<string, string> names = null, bool episodeVersions = false, IReadOnlySet<string> noPins = null)
    {
        // The plan is filled in three passes: collect the entries, write the files for episodes
        // and movies, then write one tvshow.nfo per show.
        var plan = new MultiMirrorPlan();
        // Titles the server holds itself get no plain file, only a pinned version per source.
        var localKnown = new Dictionary<string, MultiMirrorEntry>(StringComparer.Ordinal);
        // Every key of a title points at the same entry, so an item that shares any single id with
        // an earlier one joins that entry.
        var known = new Dictionary<string, MultiMirrorEntry>(StringComparer.Ordinal);
        var prefix = ownUrl.TrimEnd('/') + StreamPath;
        // When given, token transforms the hashed media key before it is appended to the stream
        // URL.
        string mediaKeyFor(string mediaKey) => prefix + (token == null ? mediaKey : token(mediaKey));
        var movies = new List<(MultiMirrorEntry Entry, MultiCatalogItem Item, List<string> Keys)>();
        var episodes = new List<(MultiMirrorEntry Entry, MultiCatalogItem Item, List<string> Keys)>();
        // Keyed by the show's folder prefix plus its series id, so one series under a group and
        // under Shows/ gives two separate shows.
        var shows = new Dictionary<string, (string Title, int? Year, List<string> Keys, HashSet<string> Instances, string Base, string Key)>(StringComparer.Ordinal);

        // Ordinal ordering by instance and then by item id fixes which source counts as first, so
        // the same catalogs always give the same files.
        foreach (var (instance, items) in catalogs.OrderBy(c => c.Instance, StringComparer.Ordinal))
        {
            foreach (var item in items.OrderBy(i => i.Id, StringComparer.Ordinal))
            {
                var keys = Keys(item);
                // Items without a single valid id cannot be matched or named, so they are only
                // counted.
                if (keys.Count == 0) { plan.NoIdentity++; continue; }
                var label = item.Type == "movie" ? item.Title : item.SeriesTitle + " S" + item.Season + "E" + item.Episode;

                // One matching key is enough to treat the title as held by the server itself.
                if (keys.Exists(local.Contains))
                {
                    plan.LocalDuplicates++;
                    Note(plan, label, instance, "local");
                    // Without episodeVersions, locally held episodes produce nothing at all.
                    if (item.Type != "movie" && !episodeVersions)
                    {
                        continue;
                    }

                    // This takes the first key that already maps to a local entry. All keys are
                    // then remapped to it, so ids seen only on this item also find that entry
                    // later.
                    var had = keys.Select(k => localKnown.GetValueOrDefault(k)).OfType<MultiMirrorEntry>().FirstOrDefault();
                    if (had != null)
                    {
                        if (!had.Sources.Exists(s => s.Instance == instance))
                        {
                            had.Sources.Add(new MultiMirrorSource { Instance = instance, ItemId = item.Id, Library = item.Library });
                        }

                        keys.ForEach(k => localKnown[k] = had);
                        continue;
                    }

                    // The "local|" prefix keeps this hash apart from that of a remote entry with
                    // the same first key.
                    var version = new MultiMirrorEntry
                    {
                        Key = keys[0],
                        MediaKey = MediaKey("local|" + keys[0]),
                        Title = CleanXml(label),
                        Local = true,
                        Sources = [new MultiMirrorSource { Instance = instance, ItemId = item.Id, Library = item.Library }],
                    };

                    keys.ForEach(k => localKnown[k] = version);
                    plan.Entries.Add(version);
                    (item.Type == "movie" ? movies : episodes).Add((version, item, keys));
                    continue;
                }

                // RemoteDuplicates also counts a second item from the same source, although that
                // source is added only once.
                var existing = keys.Select(k => known.GetValueOrDefault(k)).OfType<MultiMirrorEntry>().FirstOrDefault();
                if (existing != null)
                {
                    plan.RemoteDuplicates++;
                    Note(plan, label, instance, "remote");
                    if (!existing.Sources.Exists(s => s.Instance == instance))
                    {
                        existing.Sources.Add(new MultiMirrorSource { Instance = instance, ItemId = item.Id, Library = item.Library });
                    }

                    keys.ForEach(k => known[k] = existing);
                    continue;
                }

                var entry = new MultiMirrorEntry
                {
                    Key = keys[0],
                    MediaKey = MediaKey(keys[0]),
                    Title = CleanXml(label),
                    Sources = [new MultiMirrorSource { Instance = instance, ItemId = item.Id, Library = item.Library }],
                };
                keys.ForEach(k => known[k] = entry);
                plan.Entries.Add(entry);
                (item.Type == "movie" ? movies : episodes).Add((entry, item, keys));
            }
        }

        foreach (var (entry, item, keys) in episodes)
        {
            // The key "episode/tvdb:123/1/2" gives the series id "tvdb:123". An episode whose ids
            // lack TVDb therefore starts from a different id and can land in a show folder of its
            // own.
            var seriesId = keys[0].Substring("episode/".Length).Split('/')[0];
            var from = item.Group.Length > 0 ? "Groups/" + SafeName(item.Group) + "/" : "Shows/";
            if (!shows.TryGetValue(from + seriesId, out var show))
            {
                // The show's ids come from the first episode seen. They are reduced to "tvdb:123"
                // form for the uniqueid elements.
                show = (CleanXml(item.SeriesTitle), item.SeriesYear, keys.Select(k => k.Substring("episode/".Length).Split('/')[0]).ToList(), new HashSet<string>(StringComparer.Ordinal), from, seriesId);
                shows[from + seriesId] = show;
            }

            // show is a copied tuple, but Instances is a shared HashSet reference, so the
            // additions reach the stored show.
            entry.Sources.ForEach(s => show.Instances.Add(s.Instance));
            var baseName = show.Base + ShowFolder(show.Title, show.Year, show.Key);
            // Season 1, episode 5 of "Name" gives ".../Season 01/Name S01E05" with invariant
            // two-digit padding.
            var episode = baseName + "/Season " + item.Season!.Value.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                + "/" + SafeName(item.SeriesTitle) + " S" + item.Season.Value.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                + "E" + item.Episode!.Value.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            // Local titles get no plain file, only the pinned versions below.
            if (!entry.Local)
            {
                plan.Files[episode + ".strm"] = mediaKeyFor(entry.MediaKey);
                plan.Files[episode + ".nfo"] = EpisodeNfo(entry.Sources[0].Instance, item);
            }

            // A remote title from one source needs no choice of version. Local titles always get
            // pins.
            if (!entry.Local && entry.Sources.Count < 2)
            {
                continue;
            }
            // sources listed in noPins get no pinned version
            var labelsUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in entry.Sources.Where(s => noPins == null || !noPins.Contains(s.Instance)))
            {
                // Hashing key@instance gives each source its own stable stream id for the same
                // title.
                var pin = new MultiMirrorPin { Instance = source.Instance, MediaKey = MediaKey(entry.Key + "@" + source.Instance) };
                entry.Pins.Add(pin);
                var label = VersionLabel(names, source.Instance, labelsUsed);
                plan.Files[episode + " - " + label + ".strm"] = mediaKeyFor(pin.MediaKey);
                plan.Files[episode + " - " + label + ".nfo"] = EpisodeNfo(source.Instance, item);
            }
        }

        foreach (var (entry, item, keys) in movies)
        {
            // "imdb:tt123" with year 1999 gives "Title (1999) [imdbid-tt123]". Years outside 1800
            // to 2200 are left out.
            var version = WithYear(SafeName(item.Title), item.Year) + " " + BracketId(keys[0].Substring("movie/".Length));
            // Folder and file share one name, as in Movies/X/X.strm.
            var folder = (item.Group.Length > 0 ? "Groups/" + SafeName(item.Group) + "/" : "Movies/") + version + "/" + version;
            // Same rule as for episodes: local entries have only pinned files.
            if (!entry.Local)
            {
                plan.Files[folder + ".strm"] = mediaKeyFor(entry.MediaKey);
                plan.Files[folder + ".nfo"] = MovieNfo(entry.Sources[0].Instance, item, keys);
            }

            if (!entry.Local && entry.Sources.Count < 2)
            {
                continue;
            }
            var labelsUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // sources listed in noPins get no pinned version
            foreach (var source in entry.Sources.Where(s => noPins == null || !noPins.Contains(s.Instance)))
            {
                var pin = new MultiMirrorPin { Instance = source.Instance, MediaKey = MediaKey(entry.Key + "@" + source.Instance) };
                entry.Pins.Add(pin);
                var label = VersionLabel(names, source.Instance, labelsUsed);
                plan.Files[folder + " - " + label + ".strm"] = mediaKeyFor(pin.MediaKey);
                plan.Files[folder + " - " + label + ".nfo"] = MovieNfo(source.Instance, item, keys);
            }
        }

        foreach (var show in shows.Values)
        {
            // The origin tag goes into the show NFO only when exactly one source supplies its
            // episodes.
            var add = show.Instances.Count == 1 ? new[] { new System.Xml.Linq.XElement("tag", OriginTag(show.Instances.First())) } : [];
            var fields = new[] { new System.Xml.Linq.XElement("title", show.Title) };
            IEnumerable<System.Xml.Linq.XElement> content = [.. fields,
                .. (show.Year is { } year ? new[] { new System.Xml.Linq.XElement("year", year) } : Array.Empty<System.Xml.Linq.XElement>()),
                .. UniqueIds(show.Keys),
                .. add];
            // This builds the same folder path that the episode files above were written into.
            plan.Files[show.Base + ShowFolder(show.Title, show.Year, show.Key) + "/tvshow.nfo"] = Xml("tvshow", content);
        }

        return plan;
    }

    /// <summary>
    /// A readable label per source: its chosen name if any, made unique within one title.
    /// </summary>
    public static string VersionLabel(IReadOnlyDictionary<string, string> names, string instance, ISet<string> used)
    {
        // names may be null, or may have no entry for this source.
        var chosen = names?.GetValueOrDefault(instance);
        // " - " is removed because pinned file names use it to separate the title from the label.
        var label = string.IsNullOrWhiteSpace(chosen) ? string.Empty : SafeName(chosen).Replace(" - ", " ", StringComparison.Ordinal).Trim(' ', '-', '.');
        if (label.Length == 0)
        {
            // Without a usable name, "Instanz " plus up to six characters of the instance id
            // serves as the label.
            label = "Instanz " + instance[..Math.Min(6, instance.Length)];
        }

        // used is case-insensitive and is shared across the sources of one title. A clash gets up
        // to four characters of the instance id appended.
        if (!used.Add(label))
        {
            label += " " + instance[..Math.Min(4, instance.Length)];
            used.Add(label);
        }

        return label;
    }

    /// <summary>Folder of one show, named after its title, year and id.</summary>
    private static string ShowFolder(string title, int? year, string key) => WithYear(SafeName(title), year) + " " + BracketId(key);

    /// <summary>
    /// Only the first MaxListedDuplicates are kept in the list. The duplicate counters in Build
    /// keep counting past that.
    /// </summary>
    private static void Note(MultiMirrorPlan plan, string title, string instance, string kind)
    {
        if (plan.Duplicates.Count < MaxListedDuplicates)
        {
            plan.Duplicates.Add(new MultiMirrorDuplicate { Title = CleanXml(title), Instance = instance, Kind = kind });
        }
    }

    /// <summary>
    /// SafeName uses this to collapse runs of whitespace, including the spaces left by replaced
    /// characters, into one space.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex MultiSpace();

    // -- nfo --------------------------------------------------------------

    private static string EpisodeNfo(string instance, MultiCatalogItem item) =>
        Xml("episodedetails",
        [
            new("title", CleanXml(item.Title)),
            new("showtitle", CleanXml(item.SeriesTitle)),
            new("season", item.Season!.Value),
            new("episode", item.Episode!.Value),
            .. Runtime(item.RunTimeTicks),
            new("tag", OriginTag(instance)),
        ]);

    /// <summary>
    /// The "movie/" prefix is stripped here, and the first key, IMDb when valid, becomes the
    /// default uniqueid.
    /// </summary>
    private static string MovieNfo(string instance, MultiCatalogItem item, List<string> keys) =>
        Xml("movie",
        [
            new("title", CleanXml(item.Title)),
            .. (item.Year is { } year ? new[] { new System.Xml.Linq.XElement("year", year) } : Array.Empty<System.Xml.Linq.XElement>()),
            .. Runtime(item.RunTimeTicks),
            .. UniqueIds(keys.Select(k => k.Substring("movie/".Length))),
            new("tag", OriginTag(instance)),
        ]);
}
