/*
 * Decides which intro videos Jellyfin plays before a movie for one user. GetIntros checks the
 * plugin configuration, the item type and the client, then reads the user's cinema settings from a
 * JSON file. It then builds an ordered list: trailers chosen by Pick, then ads allowed by
 * AdPacing, then one sound clip. Options turns configured entries and an uploaded clip into
 * deferred IntroInfo factories. A missing trailer file is queued with TrailerDownloader rather
 * than waited for, so it can only appear on a later playback.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Querying;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Cinema mode: trailers, ads and a sound clip played as intros before movies. When nothing qualifies, an empty
/// list lets playback start normally.
/// </summary>
public class CinemaIntroProvider : IIntroProvider
{
    private readonly ILibraryManager _library;
    private readonly IApplicationPaths _paths;
    private readonly IHttpContextAccessor _http;
    private readonly IProviderManager _providers;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger<CinemaIntroProvider> _logger;

    public CinemaIntroProvider(
        ILibraryManager library,
        IApplicationPaths paths,
        IHttpContextAccessor http,
        IProviderManager providers,
        IFileSystem fileSystem,
        ILogger<CinemaIntroProvider> logger)
    {
        _library = library;
        _paths = paths;
        _providers = providers;
        _fileSystem = fileSystem;
        _http = http;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Name => "Better-Jellyfin Kino-Modus";

    /// <inheritdoc />
    public Task<IEnumerable<IntroInfo>> GetIntros(BaseItem item, User user)
    {
        // Every early exit returns this empty array, and playback then starts without intros.
        var empty = Array.Empty<IntroInfo>();

        var config = Plugin.Instance?.Configuration;
        // Only movies get intros, so episodes and other item types always bail out here, as do
        // web-client requests.
        if (config is null || !config.Enabled || !config.CinemaAppIntros || item is not Movie || IsBrowser())
        {
            return Task.FromResult<IEnumerable<IntroInfo>>(empty);
        }

        try
        {
            (int count, string pick, bool soundApps, int ads, string every) = UserCinema(user.Id);
            // A zero trailer count does not end the work when the sound clip is enabled, because
            // the clip alone can still be returned.
            if (count <= 0 && !soundApps)
            {
                return Task.FromResult<IEnumerable<IntroInfo>>(empty);
            }

            // Without trailers this is still a mutable list, so the sound clip can be appended
            // later.
            var list = count > 0 ? Pick((Movie)item, user, count, pick) : new List<IntroInfo>();

            // Ads depend on trailers: they are only considered when count is positive.
            // AdPacing.Decide, given the user id, the interval from AdPacing.Effective and the
            // local time, chooses whether this playback gets them.
            var adCount = AdPacing.Limit(ads, config.CinemaAdMax);
            if (count > 0 && adCount > 0 && AdPacing.Decide(user.Id, AdPacing.Effective(every, config.CinemaAdIntervals), DateTime.Now))
            {
                list.AddRange(AdIntros(config, adCount));
            }

            if (soundApps)
            {
                // The sound clip is appended after trailers and ads, so it comes last in the list.
                var sound = SoundIntro(config);
                if (sound is not null)
                {
                    list.Add(sound);
                }
            }

            _logger.LogInformation("Kino-Modus: {Count} Trailer als Intros vor {Name}", list.Count, item.Name);
            return Task.FromResult<IEnumerable<IntroInfo>>(list);
        }
        catch (Exception ex)
        {
            // Any failure, such as malformed settings JSON from UserCinema, is logged and turned
            // into no intros, so playback is not blocked.
            _logger.LogWarning(ex, "Kino-Trailer für {Name} konnten nicht ermittelt werden", item.Name);
            return Task.FromResult<IEnumerable<IntroInfo>>(empty);
        }
    }

    /// <summary>
    /// True when the current request comes from the Jellyfin web client; it gets no intros from this provider.
    /// </summary>
    private bool IsBrowser()
    {
        // The client name comes from the "Jellyfin-Client" claim of the request's principal. With
        // no HTTP context or no claim the empty string is compared, which does not match, so the
        // call counts as not a browser.
        return string.Equals(
            _http.HttpContext?.User.FindFirst("Jellyfin-Client")?.Value ?? string.Empty,
            "Jellyfin Web",
            StringComparison.OrdinalIgnoreCase);
    }

    private (int count, string pick, bool soundApps, int ads, string every) UserCinema(Guid userId)
    {
        // Only JSON strings are read. A value stored as a JSON number or boolean becomes an empty
        // string and is treated as unset, so 3 stored as a number yields a count of 0.
        static string Str(JsonElement g, string key)
        {
            return g.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? string.Empty : string.Empty;
        }

        // No settings file means cinema mode is off for this user.
        var file = RemoteControlPolicy.UserSettingsFile(_paths, userId);
        if (!File.Exists(file))
        {
            return (0, string.Empty, false, 0, string.Empty);
        }

        // A parse error is not caught here; it reaches the catch block in GetIntros.
        using var json = JsonDocument.Parse(File.ReadAllText(file));
        if (!json.RootElement.TryGetProperty("cinema", out var g) || g.ValueKind != JsonValueKind.Object)
        {
            return (0, string.Empty, false, 0, string.Empty);
        }

        // Trailer counts are clamped to 0–6 and ads to 0–5: "9" gives 6, "-2" gives 0, and "abc"
        // or an empty value gives 0.
        var count = int.TryParse(Str(g, "bjCinema"), out var c) ? Math.Clamp(c, 0, 6) : 0;
        var ads = int.TryParse(Str(g, "bjCinemaAds"), out var a) ? Math.Clamp(a, 0, 5) : 0;
        // The sound option is on only for the exact, case-sensitive string "true".
        return (count, Str(g, "bjCinemaPick"), Str(g, "bjCinemaSoundApps") == "true", ads, Str(g, "bjCinemaAdsEvery"));
    }

    private IntroInfo? SoundIntro(Configuration.PluginConfiguration config)
    {
        // One option is drawn at random, and only that factory is invoked, so EnsureItem runs for
        // one file at most.
        var list = Options(TrailerStore.SoundEntries(config), TrailerStore.SoundName, config.CinemaClipSound, "Sound-Trailer");
        return list.Count > 0 ? list[Random.Shared.Next(list.Count)]() : null;
    }

    private List<IntroInfo> AdIntros(Configuration.PluginConfiguration config, int count)
    {
        // Every ad is named "Werbung". Sorting by a random key shuffles the options, and only the
        // first count are invoked.
        return Options(TrailerStore.AdEntries(config), entry => "Werbung", config.CinemaClipAd, "Werbung")
            .OrderBy(_ => Random.Shared.Next())
            .Take(count)
            .Select(option => option())
            .ToList();
    }

    /// <summary>
    /// Entries become intro suppliers only once their file exists; a missing file is queued for download instead.
    /// </summary>
    private List<Func<IntroInfo>> Options(IEnumerable<string> entries, Func<string, string> nameOf, string clip, string clipName)
    {
        var options = new List<Func<IntroInfo>>();
        foreach (var entry in entries)
        {
            // A "yt:" entry holds a YouTube id after the prefix. A GUID entry is used only if it
            // resolves to a library Video; other entries are ignored.
            if (entry.StartsWith("yt:", StringComparison.Ordinal))
            {
                var youtubeId = entry[3..];
                var path = TrailerStore.FileFor(_paths, youtubeId, true);
                if (path is not null)
                {
                    var name = nameOf(entry);
                    // The factory defers EnsureItem until this option is actually chosen.
                    options.Add(() => new IntroInfo
                    {
                        ItemId = TrailerStore.EnsureItem(_library, _providers, _fileSystem, path, name)
                    });
                }
                else
                {
                    TrailerDownloader.Instance?.Enqueue(youtubeId, true);
                }
            }
            else if (Guid.TryParse(entry, out var id) && _library.GetItemById(id) is Video)
            {
                // Id of an existing Jellyfin video.
                options.Add(() => new IntroInfo { ItemId = id });
            }
        }

        // Only the file-name part of the configured clip is used, and it is always resolved inside
        // the plugin's cinema folder. The clip joins the entries as one more option in the random
        // draw.
        if (!string.IsNullOrEmpty(clip))
        {
            var clipFile = Path.Combine(
                _paths.PluginConfigurationsPath,
                "BetterJellyfin",
                "cinema",
                Path.GetFileName(clip));
            if (File.Exists(clipFile))
            {
                options.Add(() => new IntroInfo
                {
                    ItemId = TrailerStore.EnsureItem(_library, _providers, _fileSystem, clipFile, clipName)
                });
            }
        }

        return options;
    }

    /// <param name="pick">recent | random | unwatched | anything else: genre</param>
    private List<IntroInfo> Pick(Movie movie, User user, int count, string pick)
    {
        var result = new List<IntroInfo>();
        // The playing movie's own id (in "N" format) and its name/year key are seeded, so neither
        // the movie nor another copy of it is picked as its trailer.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { movie.Id.ToString("N"), Key(movie) };
        var downloader = TrailerDownloader.Instance;

        // This newest-first query serves both the "recent" mode and the final fill-up pass.
        var query = Query(user, q => q.OrderBy = new[] { (ItemSortBy.DateCreated, SortOrder.Descending) });

        void Take(IEnumerable<BaseItem> items)
        {
            foreach (var item in items)
            {
                // Each pass stops once the requested count is reached.
                if (result.Count >= count)
                {
                    return;
                }

                if (item is not Movie candidate || seen.Contains(candidate.Id.ToString("N")) || seen.Contains(Key(candidate)))
                {
                    continue;
                }

                IntroInfo? info = null;
                // A local trailer extra takes priority over a YouTube trailer.
                var local = candidate.GetExtras(new[] { ExtraType.Trailer }, null).FirstOrDefault();
                if (local is not null)
                {
                    info = new IntroInfo { ItemId = local.Id };
                }
                else
                {
                    var youtubeId = TrailerStore.YouTubeIdOf(candidate);
                    if (youtubeId is not null)
                    {
                        var path = TrailerStore.FileFor(_paths, youtubeId, false);
                        if (path is not null)
                        {
                            info = new IntroInfo { ItemId = TrailerStore.EnsureItem(_library, _providers, _fileSystem, path, candidate.Name + " – Trailer") };
                        }
                        else
                        {
                            // A missing trailer file is queued for download; it becomes an intro once it exists.
                            downloader?.EnqueueAny(TrailerStore.YouTubeIdsOf(candidate));
                        }
                    }
                }

                // Candidates without a usable trailer are not marked seen, so the fill-up pass may
                // visit them again and enqueue their downloads again.
                if (info is not null)
                {
                    seen.Add(candidate.Id.ToString("N"));
                    seen.Add(Key(candidate));
                    result.Add(info);
                }
            }
        }

        // Any pick value other than the three named modes, including an empty one, uses the genre
        // mode.
        switch (pick)
        {
            case "recent":
                Take(_library.GetItemList(query));
                break;
            case "random":
                Take(_library.GetItemList(Query(user, q => q.OrderBy = new[] { (ItemSortBy.Random, SortOrder.Ascending) })));
                break;
            case "unwatched":
                Take(_library.GetItemList(Query(user, q => { q.OrderBy = new[] { (ItemSortBy.Random, SortOrder.Ascending) }; q.IsPlayed = false; })));
                break;
            default:
                // Up to three genres of the playing movie filter the query; a movie with no genres
                // falls back to random movies.
                var genres = movie.Genres.Take(3).ToArray();
                var items = genres.Length > 0
                    ? _library.GetItemList(Query(user, q => { q.OrderBy = new[] { (ItemSortBy.Random, SortOrder.Ascending) }; q.Genres = genres; }))
                    : _library.GetItemList(Query(user, q => q.OrderBy = new[] { (ItemSortBy.Random, SortOrder.Ascending) }));
                // Candidates are ordered by TrailerRanking.Score total. Ties keep their position
                // from the random query, so equal scores stay in random order.
                var scored = items
                    .Select((item, index) => (item, relevance: TrailerRanking.Score(movie, item).Total, index))
                    .OrderByDescending(x => x.relevance)
                    .ThenBy(x => x.index)
                    .Select(x => x.item);
                Take(scored);
                break;
        }

        // Not enough yet: fill up with the most recently added titles.
        if (result.Count < count)
        {
            // The seen set skips titles already taken, so this fill-up only adds new trailers.
            Take(_library.GetItemList(query));
        }

        return result;
    }

    /// <summary>Fingerprint of a movie for seen-dedup across the different item types.</summary>
    private static string Key(BaseItem it) => "name:" + it.Name + "|" + it.ProductionYear;

    private InternalItemsQuery Query(User user, Action<InternalItemsQuery> extra)
    {
        // Each query returns at most 80 movies, so if too few of them have trailers the result can
        // stay shorter than count.
        var query = new InternalItemsQuery(user)
        {
            IncludeItemTypes = new[] { BaseItemKind.Movie },
            Recursive = true,
            IsVirtualItem = false,
            Limit = 80
        };

        // The caller's adjustments run after the defaults, so they can override any of them.
        extra(query);
        return query;
    }
}
