using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Kern der Spiegelung. Dubletten erkennt man an IMDB-, TMDB- oder TVDB-
    /// Nummer, Filme und Serien (einzelne Folgen) getrennt.
    ///
    /// Ist ein Film schon am Ort vorhanden, kommen die Fassungen der anderen
    /// Instanzen als zusätzliche Versionen dazu statt als eigener Eintrag.
    /// </summary>
    public static partial class MultiMapping
    {
        const string StreamPath = "/BetterJellyfin/Multi/Stream/";
        public const string TagPrefix = "bj-origin-";

        public const int MaxListedDuplicates = 200;

        // Spiegel-Einträge, die auf diesen Dienst zurückzeigen. 127.0.0.1,
        // nicht localhost: localhost löst auf manchen Systemen (IPv6 zuerst)
        // falsch auf.
        [GeneratedRegex(@"http://127\.0\.0\.1:\d+(/[A-Za-z0-9._~-]+)*/BetterJellyfin/Multi/Stream/", RegexOptions.CultureInvariant)]
        private static partial Regex LocalStream();

        public static string OriginTag(string instanceId) => TagPrefix + instanceId;

        /// <summary>Nummern-Format-Regeln, hier überall erzwungen, nicht nur in der Oberfläche. Ungültiges wird zu "" (= die Id fehlt).</summary>
        [GeneratedRegex(@"^tt\d{1,12}$", RegexOptions.CultureInvariant)]
        private static partial Regex ImdbRule();

        /// <summary>Nackte Zahl der TMDB/TVDB-Nummer.</summary>
        [GeneratedRegex(@"^\d{1,12}$", RegexOptions.CultureInvariant)]
        private static partial Regex NumberRule();

        private static string Valid(string? value, Regex rule)
            => value != null && rule.IsMatch(value) ? value : "";

        private static IEnumerable<string> Ids(string? imdb, string? tmdb, string? tvdb, bool tvdbFirst)
        {
            var i = Valid(imdb, ImdbRule());
            var t = Valid(tmdb, NumberRule());
            var v = Valid(tvdb, NumberRule());
            var keys = new List<string>();
            // Id order decides keys[0], and keys[0] becomes Key, MediaKey, folder id and default
            // uniqueid. Episodes and series put TVDB first, while movies put it last, after IMDB
            // and TMDB.
            if (tvdbFirst && v.Length > 0) keys.Add("tvdb:" + v);
            if (i.Length > 0) keys.Add("imdb:" + i);
            if (t.Length > 0) keys.Add("tmdb:" + t);
            if (!tvdbFirst && v.Length > 0) keys.Add("tvdb:" + v);
            return keys;
        }

        // Mehrere Nummern je Inhalt, weil sie nicht immer alle gleichzeitig ankommen.
        // Ein Inhalt zählt als derselbe, sobald irgendeine davon zusammenpasst.
        public static List<string> Keys(MultiCatalogItem item)
        {
            if (item.Type == "movie") return Ids(item.Imdb, item.Tmdb, item.Tvdb, false).Select(k => "movie/" + k).ToList();
            // Episodes need a series id plus a season of 0–999 and an episode of 0–9999. Anything
            // else yields no keys and is counted as NoIdentity.
            if (item.Type != "episode" || item.Season is null or < 0 or > 999 || item.Episode is null or < 0 or > 9999)
            {
                return new List<string>();
            }

            var suffix = "/" + item.Season.Value.ToString(CultureInfo.InvariantCulture) + "/" + item.Episode.Value.ToString(CultureInfo.InvariantCulture);
            return Ids(item.SeriesImdb, item.SeriesTmdb, item.SeriesTvdb, true)
                .Select(k => "episode/" + k + suffix)
                .ToList();
        }

        // Der öffentliche Name eines Eintrags ist sein Schlüssel als kurzer Hash.
        public static string MediaKey(string key)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32].ToLowerInvariant();

        // Serienschlüssel für den Vergleich mit der eigenen Datenbank.
        public static List<string> SeriesKeys(string? imdb, string? tmdb, string? tvdb)
            => Ids(imdb, tmdb, tvdb, true).Select(k => "series/" + k).ToList();

        /// <summary>Eine eigene Datei: im Dateisystem und nicht schon eigenes BetterJellyfin (HTTP- oder .strm-Zeiger).</summary>
        public static bool IsOwnFile(string? path)
            => !string.IsNullOrEmpty(path)
            && !path.Contains("://", StringComparison.Ordinal)
            && !path.EndsWith(".strm", StringComparison.OrdinalIgnoreCase);

        /// <summary>Liegt eine solche Datei schon im eigenen Spiegel?</summary>
        public static bool IsMirrored(string? path, string root)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // The separator is appended after trimming so that a root of "/srv/mirror" does not
            // claim "/srv/mirror2/x". A path equal to the root itself is not counted as mirrored.
            return path.StartsWith(root.TrimEnd('/', '\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public static string SafeName(string? name)
        {
            static char Clean(char c) => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? ' ' : c;
            var cleaned = new string((name ?? string.Empty).Select(Clean).ToArray());
            var safe = MultiSpace().Replace(cleaned, " ").Trim(' ', '.');
            // Jellyfin braucht Ordnernamen unter 255 Bytes; Umlaute sind 2.
            if (safe.Length > 80) safe = safe[..80].Trim(' ', '.');
            // An empty or all-invalid name still yields a usable folder name.
            return safe.Length > 0 ? safe : "Unbenannt";
        }

        // XML 1.0 verträgt weder Steuerzeichen noch die unpaarige Hälfte eines
        // Emoji-Paares: sonst wäre die ganze nfo-Datei nicht ladbar.
        private static string CleanXml(string? text) => new((text ?? string.Empty).Where(XmlConvert.IsXmlChar).ToArray());

        private static string Xml(string root, IEnumerable<XElement> content)
        {
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement(root, content));
            // XDocument.ToString() leaves out the declaration, so it is written explicitly in
            // front of the root element.
            return doc.Declaration + "\n" + doc;
        }

        // Laufzeiten über 100 Stunden gelten als fehlerhaft und werden weggelassen.
        private static XElement[] Runtime(long? ticks)
            => ticks is > 0 && ticks.Value <= TimeSpan.FromHours(100).Ticks
            ? [new XElement("runtime", (long)Math.Ceiling(TimeSpan.FromTicks(ticks.Value).TotalMinutes))]
            : [];

        private static IEnumerable<XElement> UniqueIds(IEnumerable<string> keys)
            => keys.Select((k, n) => new XElement("uniqueid",
                new XAttribute("type", k.Split(':')[0]),
                new XAttribute("default", n == 0 ? "true" : "false"),
                k.Split(':')[1]));

        // Die Nummer im Ordnernamen nimmt Jellyfin als Referenz, etwa "[imdbid-tt1234567]".
        private static string BracketId(string idKey)
        {
            // The same "type:value" split, written as "[imdbid-tt123]".
            var kind = idKey.Split(':');
            return $"[{kind[0]}id-{kind[1]}]";
        }

        private static string WithYear(string name, int? year)
            => year is >= 1800 and <= 2200 ? name + " (" + year.Value.ToString(CultureInfo.InvariantCulture) + ")" : name;

        // Der eigene Dienst spricht sich über 127.0.0.1 an,
        // nicht über die öffentliche Adresse.
        public static string LocalBase(int port, string? baseUrl)
        {
            var b = (baseUrl ?? string.Empty).Trim().Trim('/');
            return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + (b.Length > 0 ? "/" + b : string.Empty);
        }

        // Einträge, die über 127.0.0.1 auf den eigenen Dienst zeigen, auf die
        // Adresse des Nutzers umschreiben.
        public static string PublicPaths(string json, string ownUrl)
            => LocalStream().Replace(json, _ => ownUrl.TrimEnd('/') + StreamPath);

        // Einheitliche Schreibweise: Schrägstriche, ohne abschließenden.
        private static string Plain(string path) => path.Replace('\\', '/').TrimEnd('/');

        /// <summary>Liegt <paramref name="path"/> im Ordner <paramref name="folder"/>?</summary>
        public static bool InsideFolder(string path, string folder)
            => Plain(path).Equals(Plain(folder), StringComparison.OrdinalIgnoreCase)
            || Plain(path).StartsWith(Plain(folder) + "/", StringComparison.OrdinalIgnoreCase);

        private static readonly string[] SystemFolders =
        {
            "/bin", "/boot", "/dev", "/etc", "/lib", "/lib32", "/lib64", "/proc",
            "/root", "/run", "/sbin", "/sys", "/usr",
            "c:/windows", "c:/program files", "c:/program files (x86)",
        };

        /// <summary>Ist ein Ordner für den Spiegel tabu? Liefert dann die Meldung dazu, sonst <c>null</c>.</summary>
        public static string? MirrorPathProblem(string path, IEnumerable<string> forbidden)
        {
            // Relative paths and any "." or ".." segment are refused before the prefix checks,
            // because a path like "/mnt/../etc" would otherwise pass the system-folder test while
            // pointing into /etc.
            if (!Path.IsPathRooted(path) || Plain(path).Split('/').Any(s => s is ".." or "."))
            {
                return "Bitte gib einen vollständigen Pfad an, zum Beispiel /mnt/medien/shared.";
            }

            var plain = Plain(path);
            // Plain strips trailing slashes, so "/" becomes empty and "C:\" becomes "C:" (length 2
            // with a colon at index 1). Both are drive or file-system roots and are rejected.
            if (plain.Length == 0 || plain.Length == 2 && plain[1] == ':')
            {
                return "Das Hauptverzeichnis geht nicht, bitte wähle einen Ordner darin.";
            }

            // InsideFolder matches the folder itself or anything under it with a "/" boundary, so
            // "/usr" blocks "/usr/share" but not "/usrdata". User-supplied forbidden folders go
            // through the same test as the built-in system list.
            return SystemFolders.Concat(forbidden).Any(f => InsideFolder(plain, f))
                ? "Dieser Ordner gehört zum System oder zu Jellyfin selbst, bitte wähle einen anderen."
                : null;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, and ignores only trailing slashes.
        /// </summary>
        public static bool SameFolder(string a, string b) => string.Equals(a.TrimEnd('/', '\\'), b.TrimEnd('/', '\\'), StringComparison.Ordinal);

        // Inhalte, die mehrere Instanzen oder die eigene Bibliothek schon haben, werden keine
        // Dublette, sondern ein Eintrag mit mehreren Fassungen.
        /// <summary>
        /// token wandelt den Medienschlüssel im Zeiger um; fehlt es, steht der Schlüssel selbst darin.
        /// names gibt den Namen je Instanz, danach werden Fassungen benannt
        /// statt mit "Instanz 3ad937".
        /// </summary>
        public static MultiMirrorPlan Build(IReadOnlySet<string> local, IEnumerable<(string instance, IReadOnlyList<MultiCatalogItem> items)> catalogs, string ownUrl, Func<string, string>? token = null, IReadOnlyDictionary<string, string>? names = null)
        {
            var plan = new MultiMirrorPlan();
            var known = new Dictionary<string, MultiMirrorEntry>(StringComparer.Ordinal);
            var localKnown = new Dictionary<string, MultiMirrorEntry>(StringComparer.Ordinal);
            var created = new List<(MultiMirrorEntry entry, MultiCatalogItem item, List<string> keys)>();
            // Serien-Sammler: mehrere Webinstanzen mit derselben Serie bilden eine Serie im Spiegel mit allen vorhandenen Folgen, nicht mehrere doppelte Serien.
            var seriesGroups = new Dictionary<string, (string title, int? year, List<string> keys, HashSet<string> instances, string root, string folder)>(StringComparer.Ordinal);
            var prefix = ownUrl.TrimEnd('/') + StreamPath;
            // Without a token the raw MediaKey appears in the URL; otherwise token decides what is
            // written after the stream path.
            string Target(string mediaKey) => prefix + (token is null ? mediaKey : token(mediaKey));
            // Catalogs are walked in ordinal instance order, so when duplicates occur the same
            // instance always creates the entry and becomes Sources[0]. The other instances are
            // only added to it as versions.
            foreach (var (instance, items) in catalogs.OrderBy(c => c.instance, StringComparer.Ordinal))
            {
                // Sort by Id: the catalog order is unstable, two duplicates
                // would otherwise turn up in random order between runs.
                foreach (var item in items.OrderBy(i => i.Id, StringComparer.Ordinal))
                {
                    var keys = Keys(item);
                    if (keys.Count == 0)
                    {
                        plan.NoIdentity++;
                        continue;
                    }
                    var title = item.Type == "movie"
                        ? item.Title
                        : item.SeriesTitle + " S" + item.Season + "E" + item.Episode;
                    // Erkennt Dubletten über jede Nummer einzeln.
                    if (keys.Exists(local.Contains))
                    {
                        plan.LocalDuplicates++;
                        Note(plan, title, instance, "local");
                        if (item.Type != "movie") continue;

                        // Ein vorhandener Film bekommt die fremden Fassungen als
                        // zusätzliche Versionen, keinen eigenen Eintrag.
                        var had = keys.Select(k => localKnown.GetValueOrDefault(k)).OfType<MultiMirrorEntry>().FirstOrDefault();
                        if (had != null)
                        {
                            // Jede Instanz nur einmal als Quelle.
                            if (!had.Sources.Exists(s => s.Instance == instance))
                            {
                                had.Sources.Add(new MultiMirrorSource { Instance = instance, ItemId = item.Id, Library = item.Library });
                            }
                            // Every key of the new item is pointed at the merged entry. A later
                            // item that shares only one of these ids then still finds it. For
                            // example, A has imdb, B has imdb+tmdb, and C has only tmdb; all three
                            // end up in one entry.
                            keys.ForEach(k => localKnown[k] = had);
                        }
                        else
                        {
                            var version = new MultiMirrorEntry
                            {
                                Key = keys[0], MediaKey = MediaKey("local|" + keys[0]), Title = CleanXml(title), Local = true,
                                Sources = [new MultiMirrorSource { Instance = instance, ItemId = item.Id, Library = item.Library }],
                            };
                            keys.ForEach(k => localKnown[k] = version);
                            plan.Entries.Add(version);
                            created.Add((version, item, keys));
                        }
                        continue;
                    }
                    // Eine andere Instanz deckt sie schon ab.
                    var existing = keys.Select(k => known.GetValueOrDefault(k)).OfType<MultiMirrorEntry>().FirstOrDefault();
                    if (existing != null)
                    {
                        plan.RemoteDuplicates++;
                        Note(plan, title, instance, "remote");
                        // Jede Instanz nur einmal als Quelle.
                        if (!existing.Sources.Exists(s => s.Instance == instance))
                        {
                            // Andere Fassung desselben Inhalts.
                            existing.Sources.Add(new MultiMirrorSource { Instance = instance, ItemId = item.Id, Library = item.Library });
                        }
                        // Same rule for remote duplicates. Without re-registering the keys, an
                        // item matching only through a newly seen id would become a second entry.
                        keys.ForEach(k => known[k] = existing);
                        continue;
                    }
                    var entry = new MultiMirrorEntry { Key = keys[0], MediaKey = MediaKey(keys[0]), Title = CleanXml(title), Sources = [new MultiMirrorSource { Instance = instance, ItemId = item.Id, Library = item.Library }] };
                    keys.ForEach(k => known[k] = entry);
                    plan.Entries.Add(entry);
                    var target = Target(entry.MediaKey);
                    var origin = new XElement("tag", OriginTag(instance));
                    if (item.Type == "movie")
                    {
                        created.Add((entry, item, keys));
                        continue;
                    }
                    // Inhalte mehrerer Webinstanzen: eine Serie im Spiegel
                    // mit allen vorhandenen Folgen, nicht mehrere getrennte Serien.
                    var ids = keys.Select(k => k.Substring("episode/".Length).Split('/')[0]).ToList();
                    // The series folder is named after the first series id. Because TVDB comes
                    // first for episodes, a series with TVDB always groups by "tvdb:…". An item
                    // lacking TVDB would group by its IMDB id and land in a separate folder.
                    var showKey = ids[0];
                    var groupFolder = item.Group.Length > 0 ? "Groups/" + SafeName(item.Group) + "/" : "Shows/";
                    // The group key includes the group folder, so the same series in two different
                    // groups produces two show folders. The first episode seen sets the title,
                    // year and ids used for tvshow.nfo.
                    if (!seriesGroups.TryGetValue(groupFolder + showKey, out var group))
                    {
                        group = (CleanXml(item.SeriesTitle), item.SeriesYear, ids, new HashSet<string>(StringComparer.Ordinal), groupFolder, showKey);
                        seriesGroups[groupFolder + showKey] = group;
                    }
                    group.instances.Add(instance);
                    var show = groupFolder + ShowFolder(group.title, group.year, showKey);
                    // Season and episode are padded to at least two digits. Season 7, episode 3
                    // becomes "Season 07/… S07E03", while values of 100 or more simply print with
                    // three digits.
                    var episode = show + "/Season " + item.Season!.Value.ToString("00", CultureInfo.InvariantCulture) + "/" + SafeName(item.SeriesTitle) + " S" + item.Season.Value.ToString("00", CultureInfo.InvariantCulture) + "E" + item.Episode!.Value.ToString("00", CultureInfo.InvariantCulture);
                    plan.Files[episode + ".strm"] = target;
                    plan.Files[episode + ".nfo"] = Xml("episodedetails",
                        new List<XElement>
                        {
                            new("title", CleanXml(item.Title)),
                            new("showtitle", CleanXml(item.SeriesTitle)),
                            new("season", item.Season!.Value),
                            new("episode", item.Episode!.Value),
                        }
                        .Concat(Runtime(item.RunTimeTicks))
                        .Append(origin));
                }
            }
            foreach (var (entry, item, keys) in created)
            {
                string Nfo(string instance)
                {
                    var ids = keys.Select(k => k.Substring("movie/".Length));
                    return Xml("movie",
                        new List<XElement>
                        {
                            new("title", CleanXml(item.Title)),
                        }
                        .Concat(item.Year is int year ? new[] { new XElement("year", year) } : Array.Empty<XElement>())
                        .Concat(Runtime(item.RunTimeTicks))
                        .Concat(UniqueIds(ids))
                        .Append(new XElement("tag", OriginTag(instance))));
                }
                // The film folder uses the first key only. Other ids appear just as uniqueid
                // elements in the nfo.
                var display = WithYear(SafeName(item.Title), item.Year) + " " + BracketId(keys[0].Substring("movie/".Length));
                var mediaFolder = item.Group.Length > 0 ? "Groups/" + SafeName(item.Group) + "/" : "Movies/";
                var movie = mediaFolder + display + "/" + display;
                // Films that exist locally get no un-suffixed .strm or .nfo. Only the per-instance
                // version files below are written, next to the local copy.
                if (!entry.Local)
                {
                    plan.Files[movie + ".strm"] = Target(entry.MediaKey);
                    plan.Files[movie + ".nfo"] = Nfo(entry.Sources[0].Instance);
                }
                // Version files appear only when there is something to choose between: a local
                // copy, or two or more remote instances. A single remote source only gets the
                // plain file above.
                if (entry.Local || entry.Sources.Count >= 2)
                {
                    // Zwei Fassungen mit demselben Anzeigenamen bekommen
                    // eine Kennung angehängt.
                    var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var source in entry.Sources)
                    {
                        // Each instance gets its own MediaKey from "key@instance", so a version
                        // file always streams from that specific instance and not from the merged
                        // entry.
                        var pin = new MultiMirrorPin { Instance = source.Instance, MediaKey = MediaKey(entry.Key + "@" + source.Instance) };
                        entry.Pins.Add(pin);
                        var version = movie + " - " + VersionLabel(names, source.Instance, used);
                        plan.Files[version + ".strm"] = Target(pin.MediaKey);
                        plan.Files[version + ".nfo"] = Nfo(source.Instance);
                    }
                }
            }
            // Je gesammelter Serie eine tvshow.nfo.
            foreach (var (title, year, ids, instances, root, folder) in seriesGroups.Values)
            {
                List<XElement> v = [new("title", title)];
                if (year is int y)
                {
                    v.Add(new XElement("year", y));
                }

                v.AddRange(UniqueIds(ids));
                // The origin tag is set only when exactly one instance supplies the series. A
                // series mixed from several instances carries no single origin.
                if (instances.Count == 1)
                {
                    v.Add(new XElement("tag", OriginTag(instances.First())));
                }

                plan.Files[root + ShowFolder(title, year, folder) + "/tvshow.nfo"] = Xml("tvshow", v);
            }

            return plan;
        }

        /// <summary>
        /// Fassungsname je Instanz aus <paramref name="names"/>, sonst "Instanz" mit
        /// dem Anfang der Instanz-Id. Doppelte bekommen eine Kennung im Namen angehängt.
        /// </summary>
        public static string VersionLabel(IReadOnlyDictionary<string, string>? names, string instance, ISet<string> used)
        {
            var trimmed = names?.GetValueOrDefault(instance);
            // " - " is removed because it separates the film name from the version label in file
            // names.
            var label = string.IsNullOrWhiteSpace(trimmed) ? string.Empty : SafeName(trimmed).Replace(" - ", " ").Trim(' ', '-', '.');
            if (label.Length == 0) label = "Instanz " + instance[..Math.Min(6, instance.Length)];
            // On a clash the label gets the first four id characters appended. The extended label
            // is also recorded so a third clash is detected.
            if (!used.Add(label))
            {
                label += " " + instance[..Math.Min(4, instance.Length)];
                used.Add(label);
            }

            return label;
        }

        // Der Serienordner trägt die führende Nummer der Serie.
        private static string ShowFolder(string title, int? year, string key) => WithYear(SafeName(title), year) + " " + BracketId(key);

        // Dubletten für die Anzeige in der Oberfläche, begrenzt auf MaxListedDuplicates.
        private static void Note(MultiMirrorPlan plan, string title, string instance, string kind)
        {
            // Only the listing is capped at MaxListedDuplicates. The counters LocalDuplicates and
            // RemoteDuplicates keep counting every duplicate.
            if (plan.Duplicates.Count < MaxListedDuplicates)
            {
                plan.Duplicates.Add(new MultiMirrorDuplicate { Title = CleanXml(title), Instance = instance, Kind = kind });
            }
        }

        [GeneratedRegex(@"\s+")]
        private static partial Regex MultiSpace();
    }
}
