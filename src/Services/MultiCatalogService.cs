/*
 * Exchanges movie and episode catalogs between paired instances and maintains a local mirror of
 * the remote titles. When serving, Page answers a peer with its shared libraries plus the joined
 * groups it asks for, sorted by id and cut into pages of PageSize. When fetching, RefreshAsync
 * runs one at a time behind a semaphore. It pulls each eligible peer's catalog page by page
 * through FetchAsync, saves it, plans the mirror against the local titles' identity keys, writes
 * the files and state, and then lets the profile and live TV services follow. OriginLabels and
 * OriginAlso read that saved state back to show where titles come from.
 */
using System.Globalization;
using System.Text.Json;
using Jellyfin.Data.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Der Katalogabgleich: holt die Kataloge der gekoppelten Instanzen seitenweise, legt sie ab,
/// baut daraus die Spiegelschicht (.strm und .nfo) und beantwortet die Katalogfrage der anderen.
/// </summary>
public sealed class MultiCatalogService
{
    private const string CatalogPath = "/BetterJellyfin/Multi/Peer/Catalog";

    /// <summary>Einträge je Katalogseite.</summary>
    public const int PageSize = 500;

    /// <summary>Höchstens so viele Einträge je Instanz.</summary>
    private const int MaxItems = 200_000;

    /// <summary>Ein Abgleich gilt so lange als frisch.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromHours(1);

    /// <summary>
    /// Peer replies are read without regard to property-name case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly IApplicationPaths _paths;
    private readonly ILibraryManager _library;
    private readonly IServerApplicationHost _host;
    private readonly ILogger<MultiCatalogService> _logger;
    private readonly MultiProfileService _profiles;
    private readonly MultiLiveTvService _live;
    /// <summary>
    /// The semaphore allows only one refresh at a time, so two runs can never write mirror files or
    /// state concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MultiCatalogService(IApplicationPaths paths, ILibraryManager library, IServerApplicationHost host, ILogger<MultiCatalogService> logger, MultiProfileService profiles, MultiLiveTvService live)
    {
        _profiles = profiles;
        _live = live;
        _paths = paths;
        _library = library;
        _host = host;
        _logger = logger;
    }

    /// <summary>Ein Film oder eine Folge als Katalogeintrag; alles andere ergibt null.</summary>
    public static MultiCatalogItem? Describe(BaseItem item)
    {
        // Provider ids that are missing become empty strings rather than null, and the id uses the
        // hyphen-free form.
        if (item is Movie movie)
        {
            return new MultiCatalogItem
            {
                Id = movie.Id.ToString("N"),
                Type = "movie",
                Title = movie.Name ?? string.Empty,
                Year = movie.ProductionYear,
                Imdb = movie.GetProviderId(MetadataProvider.Imdb) ?? string.Empty,
                Tmdb = movie.GetProviderId(MetadataProvider.Tmdb) ?? string.Empty,
                Tvdb = movie.GetProviderId(MetadataProvider.Tvdb) ?? string.Empty,
                RunTimeTicks = movie.RunTimeTicks,
            };
        }

        // An episode carries its series' identity as well as its own. If the series object is
        // missing, the stored series name stands in for the title and the series ids stay empty.
        if (item is Episode episode)
        {
            var series = episode.Series;
            return new MultiCatalogItem
            {
                Id = episode.Id.ToString("N"),
                Type = "episode",
                Title = episode.Name ?? string.Empty,
                Year = episode.ProductionYear,
                Season = episode.ParentIndexNumber,
                Episode = episode.IndexNumber,
                SeriesTitle = series?.Name ?? episode.SeriesName ?? string.Empty,
                SeriesYear = series?.ProductionYear,
                SeriesImdb = series?.GetProviderId(MetadataProvider.Imdb) ?? string.Empty,
                SeriesTmdb = series?.GetProviderId(MetadataProvider.Tmdb) ?? string.Empty,
                SeriesTvdb = series?.GetProviderId(MetadataProvider.Tvdb) ?? string.Empty,
                RunTimeTicks = episode.RunTimeTicks,
            };
        }

        return null;
    }

    /// <summary>
    /// This includes mirrored files; callers filter them out by path where only own titles are
    /// wanted.
    /// </summary>
    private IReadOnlyList<BaseItem> Titles() => _library.GetItemList(new InternalItemsQuery
    {
        IncludeItemTypes = [BaseItemKind.Movie, BaseItemKind.Episode],
        Recursive = true,
        IsVirtualItem = false,
    });

    /// <summary>Jeder Schlüssel eines Titels dieses Servers zeigt auf den Titel.</summary>
    public Dictionary<string, Guid> IdentityIndex()
    {
        var index = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (var item in Titles())
        {
            if (Describe(item) is { } described)
            {
                foreach (var key in MultiMapping.Keys(described))
                {
                    // When two titles share a key, the first one found keeps it.
                    index.TryAdd(key, item.Id);
                }
            }
        }

        return index;
    }

    /// <summary>Name einer Instanz, wie ihn die Kennzeichnung zeigt.</summary>
    private static string Label(MultiInstance inst) => inst.Label.Length > 0 ? inst.Label : inst.Name;

    /// <summary>Spiegel-Einträge je Sachschlüssel, samt Festlegungen.</summary>
    private Dictionary<string, MultiMirrorEntry> Entries() =>
        MultiCatalogStore.ReadState(_paths).Entries
            .SelectMany(e => e.Pins.Select(p => (p.MediaKey, e)).Prepend((e.MediaKey, e)))
            .GroupBy(e => e.Item1, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().e, StringComparer.Ordinal);

    /// <summary>Gespiegelte Titel: Kennung → Name der Instanz, von der sie kommen.</summary>
    public Dictionary<string, string> OriginLabels()
    {
        var data = MultiStore.Read(_paths);
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        // When labels are switched off, an empty map is returned without reading the mirror state.
        if (!data.ShowOriginLabels)
        {
            return labels;
        }

        var root = MultiCatalogStore.MirrorRoot(_paths);
        var entries = Entries();
        // For each mirrored title, the .strm file is read and its media key is used to find the
        // mirror entry it was written for.
        foreach (var item in Titles().Where(i => MultiMapping.IsMirrored(i.Path, root)))
        {
            string? strm;
            try
            {
                strm = File.ReadAllText(item.Path);
            }
            catch (IOException)
            {
                // Files that cannot be read are skipped rather than failing the whole map.
                continue;
            }

            if (MultiStreamToken.MediaKeyOf(strm) is not { } key || !entries.TryGetValue(key, out var entry))
            {
                continue;
            }

            // A pin for this key takes precedence; otherwise the first source of the entry names
            // the instance.
            var instance = entry.PinnedTo(key) ?? entry.Sources.FirstOrDefault()?.Instance;
            // Only instances that still exist and have ShowLabel set produce a label.
            if (data.Instances.Find(i => i.Id == instance && i.ShowLabel) is { } inst)
            {
                labels[item.Id.ToString("N")] = Label(inst);
            }
        }

        return labels;
    }

    /// <summary>Eigene Titel, die auch andere Instanzen haben: Kennung → deren Namen.</summary>
    public Dictionary<string, List<string>> OriginAlso()
    {
        var data = MultiStore.Read(_paths);
        var also = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (!data.ShowOriginLabels)
        {
            return also;
        }

        var local = MultiCatalogStore.ReadState(_paths).Entries.Where(e => e.Local).ToList();
        // Local entries are indexed by key, and the first entry wins when keys repeat.
        var byKey = local.GroupBy(e => e.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var root = MultiCatalogStore.MirrorRoot(_paths);
        foreach (var item in Titles().Where(i => MultiMapping.IsOwnFile(i.Path) && !MultiMapping.IsMirrored(i.Path, root)))
        {
            var keys = Describe(item) is { } d ? MultiMapping.Keys(d) : new List<string>();
            // The first identity key of the title that matches a local entry decides; titles
            // without any match are skipped.
            if (keys.Select(k => byKey.GetValueOrDefault(k)).FirstOrDefault(e => e != null) is not { } entry)
            {
                continue;
            }

            // Each instance name appears once, and only for instances with ShowLabel set.
            var names = entry.Sources.Select(s => data.Instances.Find(i => i.Id == s.Instance && i.ShowLabel))
                .OfType<MultiInstance>().Select(Label).Distinct().ToList();
            if (names.Count > 0)
            {
                also[item.Id.ToString("N")] = names;
            }
        }

        return also;
    }

    /// <summary>Eigene Filme, deren Titel den Suchbegriff enthält.</summary>
    public List<object> OwnTitles(string term)
    {
        var root = MultiCatalogStore.MirrorRoot(_paths);
        // Only own files outside the mirror are returned, at most 50, as anonymous objects with
        // id, title and year.
        return _library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.Movie],
                Recursive = true,
                IsVirtualItem = false,
                SearchTerm = term,
            })
            .Where(i => MultiMapping.IsOwnFile(i.Path) && !MultiMapping.IsMirrored(i.Path, root))
            .Take(50)
            .Select(i => (object)new { id = i.Id.ToString("N"), title = i.Name, year = i.ProductionYear })
            .ToList();
    }

    /// <summary>Die Katalogseite, die eine gekoppelte Instanz sieht: ihre freigegebenen Bibliotheken und
    /// die gemeinsamen Ansichten, die sie erfragt, ohne Ausgeschlossenes und ohne Gespiegeltes.</summary>
    public MultiCatalogPage Page(MultiData data, MultiInstance asker, MultiCatalogRequest request)
    {
        var root = MultiCatalogStore.MirrorRoot(_paths);
        var folders = _library.GetVirtualFolders();
        var groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Libraries shared directly with the asker are tagged with an empty group.
        foreach (var folder in folders.Where(f => asker.ShareOut.Contains(f.ItemId, StringComparer.OrdinalIgnoreCase)))
        {
            groups[folder.ItemId] = string.Empty;
        }

        foreach (var joined in data.Joined.Where(j => request.Groups.Contains(j.Id, StringComparer.Ordinal)))
        {
            foreach (var library in joined.Libraries)
            {
                // A joined group adds its libraries only if they are not already present, so a
                // library that is both shared directly and in a group keeps the empty group tag.
                groups.TryAdd(library, joined.Id);
            }
        }

        var items = new List<MultiCatalogItem>();
        foreach (var folder in folders.Where(f => groups.ContainsKey(f.ItemId)))
        {
            // Library ids are expected to be GUIDs here; Guid.Parse throws otherwise.
            var id = Guid.Parse(folder.ItemId);
            foreach (var item in _library.GetItemList(new InternalItemsQuery
                {
                    IncludeItemTypes = [BaseItemKind.Movie, BaseItemKind.Episode],
                    AncestorIds = [id],
                    Recursive = true,
                    IsVirtualItem = false,
                }).Where(i => MultiMapping.IsOwnFile(i.Path) && !MultiMapping.IsMirrored(i.Path, root)))
            {
                if (Describe(item) is { } described)
                {
                    described.Library = folder.ItemId;
                    described.Group = groups[folder.ItemId];
                    items.Add(described);
                }
            }
        }

        // A title reached through more than one library is kept once. Exclusions are applied, and
        // an ordinal sort by id keeps page boundaries the same between requests.
        var visible = MultiShareFilter.Visible(items.DistinctBy(i => i.Id), asker.ShareExclude)
            .OrderBy(i => i.Id, StringComparer.Ordinal).ToList();
        // A negative start is treated as zero. For example, a Total of 1200 with Start 1000
        // returns the last 200 items.
        return new MultiCatalogPage
        {
            Items = visible.Skip(Math.Max(0, request.Start)).Take(PageSize).ToList(),
            Total = visible.Count,
        };
    }

    /// <summary>Gleicht ab, wenn der letzte Abgleich älter als eine Stunde ist oder verworfen wurde.</summary>
    public async Task RefreshIfDueAsync(CancellationToken token)
    {
        var data = MultiStore.Read(_paths);
        if (data.Unreadable || !data.Enabled)
        {
            return;
        }

        // With no recorded run the refresh always happens; otherwise it waits until an hour has
        // passed.
        if (data.LastCatalogRun is { } last && DateTime.UtcNow - last < Every)
        {
            return;
        }

        await RefreshAsync(token).ConfigureAwait(false);
    }

    /// <summary>Holt alle Kataloge, baut die Spiegelschicht neu und merkt den Lauf.</summary>
    public async Task RefreshAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var data = MultiStore.Read(_paths);
            // Backbone mode fetches nothing, and neither does an unreadable or disabled
            // configuration.
            if (data.Unreadable || !data.Enabled || data.Mode == "backbone")
            {
                return;
            }

            // Every peer is asked for all joined groups.
            var groups = data.Joined.Select(j => j.Id).ToList();
            var catalogs = new List<(string Instance, IReadOnlyList<MultiCatalogItem> Items)>();
            var outcome = new Dictionary<string, (int Count, string Error)>(StringComparer.Ordinal);
            foreach (var inst in data.Instances.Where(i => i.Paired && i.Enabled && !i.Revoked))
            {
                // A peer that neither imports nor shares a joined group has its stored catalog
                // deleted and is left out of the mirror.
                if (!inst.Import && data.Joined.Count == 0)
                {
                    MultiCatalogStore.DeleteCatalog(_paths, inst.Id);
                    continue;
                }

                var (items, error) = await FetchAsync(data, inst, groups, token).ConfigureAwait(false);
                if (items is null)
                {
                    // Ein Ausfall lässt den zuletzt geholten Katalog stehen, damit nichts verschwindet.
                    items = MultiCatalogStore.ReadCatalog(_paths, inst.Id);
                }
                else
                {
                    // Only fresh catalogs are filtered and saved; a failed fetch reuses the saved
                    // copy as it was.
                    items = MultiMerged.Filter(items, data.Joined, inst.Import);
                    MultiCatalogStore.SaveCatalog(_paths, inst.Id, items);
                }

                // On failure the count reflects the reused catalog, and the error text is recorded
                // alongside it.
                outcome[inst.Id] = (items.Count, error);
                catalogs.Add((inst.Id, items));
            }

            var root = MultiCatalogStore.MirrorRoot(_paths);
            var local = new HashSet<string>(StringComparer.Ordinal);
            // The identity keys of own titles let the plan recognise remote titles this server
            // already has.
            foreach (var item in Titles().Where(i => MultiMapping.IsOwnFile(i.Path) && !MultiMapping.IsMirrored(i.Path, root)))
            {
                if (Describe(item) is { } described)
                {
                    local.UnionWith(MultiMapping.Keys(described));
                }
            }

            // An existing stream key is reused. A new protected token is created only when none is
            // stored, and it is saved below only if the setting is still empty.
            var key = data.StreamKey.Length > 0 ? data.StreamKey : MultiSecrets.Protect(_paths, MultiSecrets.NewToken());
            // If the key cannot be unprotected, an empty secret is used to build the stream
            // tokens.
            var secret = MultiSecrets.Unprotect(_paths, key) ?? string.Empty;
            var names = data.Instances.ToDictionary(i => i.Id, Label, StringComparer.Ordinal);
            var plan = MultiMapping.Build(
                local,
                catalogs,
                MultiMapping.LocalBase(_host.HttpPort, string.Empty),
                mediaKey => MultiStreamToken.Build(secret, mediaKey),
                names);
            var state = MultiCatalogStore.ReadState(_paths);
            // The writer receives the previous run's file list and returns the files now in place;
            // that list becomes the new state.
            var written = MultiMirrorWriter.Apply(root, plan.Files, state.Files);
            MultiCatalogStore.SaveState(_paths, new MultiMirrorState
            {
                Entries = plan.Entries,
                Duplicates = plan.Duplicates,
                LocalDuplicates = plan.LocalDuplicates,
                RemoteDuplicates = plan.RemoteDuplicates,
                NoIdentity = plan.NoIdentity,
                Files = written,
                BuiltAt = DateTime.UtcNow,
            });
            // Die gemeinsamen Bibliotheken erst, wenn ihre Spiegeldateien liegen.
            await _profiles.EnsureMergedAsync().ConfigureAwait(false);

            // One timestamp is used for the whole run, and LastCatalog advances only for peers
            // that answered without an error.
            var now = DateTime.UtcNow;
            MultiStore.Update(_paths, d =>
            {
                if (d.StreamKey.Length == 0)
                {
                    d.StreamKey = key;
                }

                d.LastCatalogRun = now;
                foreach (var inst in d.Instances)
                {
                    if (outcome.TryGetValue(inst.Id, out var o))
                    {
                        inst.CatalogCount = o.Count;
                        inst.CatalogError = o.Error;
                        if (o.Error.Length == 0)
                        {
                            inst.LastCatalog = now;
                        }
                    }
                }

                return 0;
            });
            // Das Fernsehen der Gegenstellen läuft mit jedem Abgleich, nach dem Schlüssel des Laufs.
            await _live.SyncAsync(token).ConfigureAwait(false);
            // Counts are formatted with the invariant culture so the log text does not depend on
            // the server's locale.
            _logger.LogInformation(
                "Better-Jellyfin: Katalogabgleich mit {Count} Instanzen, {Files} Dateien",
                catalogs.Count.ToString(CultureInfo.InvariantCulture),
                written.Count.ToString(CultureInfo.InvariantCulture));
        }
        finally
        {
            // The semaphore is released even when an exception is thrown, so later refreshes are
            // not blocked.
            _gate.Release();
        }
    }

    /// <summary>Alle Seiten des Katalogs einer Instanz; null mit Fehlertext, wenn sie nicht antwortet.</summary>
    private async Task<(List<MultiCatalogItem>? Items, string Error)> FetchAsync(MultiData data, MultiInstance inst, List<string> groups, CancellationToken token)
    {
        var items = new List<MultiCatalogItem>();
        // Each request starts at the number of items already received. With a Total of 1200,
        // requests start at 0, 500 and 1000, and the loop stops after 1200; MaxItems caps the
        // total.
        while (items.Count < MaxItems)
        {
            var body = JsonSerializer.Serialize(new MultiCatalogRequest { Groups = groups, Start = items.Count });
            var result = await MultiClient.SendAsync(_paths, data, inst, HttpMethod.Post, CatalogPath, body, token).ConfigureAwait(false);
            if (!result.Ok)
            {
                // A null list tells RefreshAsync to keep the previously saved catalog.
                return (null, result.Error);
            }

            MultiCatalogPage? page;
            try
            {
                page = JsonSerializer.Deserialize<MultiCatalogPage>(result.Body, Json);
            }
            catch (JsonException)
            {
                return (null, "Die Gegenseite schickt keinen lesbaren Katalog.");
            }

            // An empty or null page ends the loop even before Total is reached.
            if (page is null || page.Items.Count == 0)
            {
                break;
            }

            items.AddRange(page.Items);
            if (items.Count >= page.Total)
            {
                break;
            }
        }

        return (items, string.Empty);
    }
}
