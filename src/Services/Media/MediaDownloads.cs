/*
 * Builds a download board by merging active Seerr requests, open Lidarr wishes from the wishlist
 * and live SABnzbd queue status, then hands them to ArrBoard.GatherAsync along with Jellyfin
 * library lookups. NotesAsync is the cached entry point: at most once a minute it reloads the
 * board, derives notes keyed by wish key and by "req:" request id, and publishes the full item
 * list and claimed set through Board and Claimed. LiveSabAsync caches SAB status separately for
 * five seconds. Profile switching reads only the board last published by NotesAsync, so
 * ProfilesAsync and SetProfileAsync find nothing until NotesAsync has succeeded once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

public static class MediaDownloads
{
    /// <summary>
    /// Returned by ProfilesAsync and SetProfileAsync when the key no longer resolves to an eligible
    /// board item with a ready server.
    /// </summary>
    public const string SwitchGone = "Dieser Titel lässt sich gerade nicht mehr umstellen.";

    // Die Hinweise der Karte gelten höchstens eine Minute lang.
    static readonly SemaphoreSlim NotesGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Timestamp and dictionary are replaced together as one tuple; DateTime.MinValue makes the
    /// first NotesAsync call reload.
    /// </summary>
    static (DateTime At, Dictionary<string, BoardItem> Items) _notes = (DateTime.MinValue, new Dictionary<string, BoardItem>());

    /// <summary>
    /// Replaced whole by NotesAsync rather than mutated, so a reader enumerating Board keeps a
    /// consistent snapshot.
    /// </summary>
    static IReadOnlyList<BoardItem> _board = Array.Empty<BoardItem>();
    static IReadOnlySet<string> _claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public static IReadOnlyList<BoardItem> Board => _board;
    public static IReadOnlySet<string> Claimed => _claimed;

    /// <summary>
    /// A null key yields null; otherwise the first item with that key on the last published board.
    /// </summary>
    public static BoardItem? Find(string? key) => key == null ? null : _board.FirstOrDefault(i => i.Key == key);

    /// <summary>
    /// Keeps the cached items but resets both timestamps, so the next NotesAsync or LiveSabAsync
    /// call reloads while failures can still fall back to the old items.
    /// </summary>
    public static void Invalidate()
    {
        _notes = (DateTime.MinValue, _notes.Items);
        _sabLive = (DateTime.MinValue, _sabLive.Items);
    }

    static readonly SemaphoreSlim SabGate = new SemaphoreSlim(1, 1);
    static (DateTime At, SabStatus[] Items) _sabLive = (DateTime.MinValue, Array.Empty<SabStatus>());

    /// <summary>
    /// Not cached: every call queries Seerr, every ready SAB server, the Arr services and the
    /// Jellyfin library.
    /// </summary>
    internal static async Task<BoardLoad> LoadBoardAsync(IApplicationPaths paths, ILibraryManager library, CancellationToken token)
    {
        var seerr = SeerrStore.Read(paths);
        var sab = SabStore.Read(paths);
        var arr = ArrStore.Read(paths);
        var wishes = new List<BoardWish>();
        string? seerrError = null;

        if (seerr.Ready)
        {
            // Requests collapse by type plus the first non-null of Tmdb, Tvdb or Id, so two
            // requests for the same movie Tmdb id become one wish and the first is kept.
            var (error, running) = await SeerrWorker.ActivityAsync(paths, seerr, token).ConfigureAwait(false);
            seerrError = error;
            wishes = running
                .GroupBy(r => r.Wish.Type + ":" + (r.Wish.Tmdb ?? r.Wish.Tvdb ?? r.Wish.Id))
                .Select(g => g.First())
                .Select(r => new BoardWish(r.Wish.Type, r.Wish.Title, r.Wish.Year, r.Wish.Tmdb, r.Wish.Tvdb, r.State,
                    r.Wish.SeerrRequestId, r.Wish.Seerr4k, r.NoServer, r.Wish.Seasons, r.Wish.UserName,
                    r.Progress?.Percent, r.Progress?.Eta, null))
                .ToList();
        }

        // Hörwünsche zählen nur, wenn ein Lidarr bereitsteht.
        if (arr.Lidarr.Any(s => s.Ready))
        {
            // The 30 newest are taken before deduplicating by Mbid, so duplicates can leave fewer
            // than 30 music wishes.
            wishes.AddRange(WishlistStore.Read(paths).Items
                .Where(i => (i.Type is "Album" or "Artist") && (i.Status is "open" or "progress") && !string.IsNullOrEmpty(i.Mbid))
                .OrderByDescending(i => i.Added)
                .Take(30)
                .GroupBy(i => i.Mbid)
                .Select(g => g.First())
                .Select(i => new BoardWish(i.Type, i.Title, i.Year, null, null, null, null, false, false,
                    Array.Empty<int>(), i.UserName, null, null, i.Mbid)));
        }

        // Ready SAB servers are queried concurrently; a SabException becomes an Error entry
        // instead of failing the load, while other exceptions propagate.
        var sabResults = await Task.WhenAll(sab.All().Where(s => s.Ready).Select(async s =>
        {
            try
            {
                var status = await SabApi.StatusAsync(s, token).ConfigureAwait(false);
                return (Server: s, Status: (SabStatus?)status, Error: (string?)null);
            }
            catch (SabException ex) { return (Server: s, Status: (SabStatus?)null, Error: (string?)ex.Message); }
        })).ConfigureAwait(false);

        var live = sabResults.Where(s => s.Status != null).ToList();
        // Entries with an empty Id are dropped; the same Id on several servers, compared
        // case-insensitively, keeps the first.
        var sabItems = live.SelectMany(s => s.Status!.Items)
            .Where(i => i.Id.Length > 0)
            .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Paused only if at least one server answered and every answering server is paused; failed
        // servers do not count.
        var paused = live.Count > 0 && live.All(s => s.Status!.Paused);

        // The two callbacks let ArrBoard check library presence and list episodes already in
        // Jellyfin.
        var (items, claimed, errors) = await ArrBoard.GatherAsync(arr, wishes, sabItems, paused,
            (w, t) => InJellyfin(library, w, t), token, (w, t) => EpisodeNumbers(library, w, t)).ConfigureAwait(false);

        return new BoardLoad(seerr, seerrError, arr, sabResults, sabItems, items, claimed, errors);
    }

    /// <summary>
    /// Tries Tmdb before Tvdb, each time preferring the wish's id over the Arr title's; the first
    /// hit wins.
    /// </summary>
    static BaseItem? FindSeries(ILibraryManager library, BoardWish wish, ArrTitle? title)
    {
        foreach (var (provider, id) in new[] { ("Tmdb", wish.Tmdb ?? title?.Tmdb), ("Tvdb", wish.Tvdb ?? title?.Tvdb) })
        {
            if (string.IsNullOrEmpty(id)) continue;

            var found = library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = new[] { BaseItemKind.Series },
                Recursive = true,
                IsVirtualItem = false,
                HasAnyProviderId = new Dictionary<string, string> { [provider] = id },
                Limit = 1
            }).FirstOrDefault();

            if (found != null) return found;
        }

        return null;
    }

    /// <summary>
    /// Returns an empty set when no series matches, so callers see no episodes as present.
    /// </summary>
    static IReadOnlyCollection<(int Season, int Episode)> EpisodeNumbers(ILibraryManager library, BoardWish wish, ArrTitle? title)
    {
        var numbers = new HashSet<(int Season, int Episode)>();
        var series = FindSeries(library, wish, title);
        if (series == null) return numbers;

        foreach (var episode in library.GetItemList(new InternalItemsQuery
        {
            IncludeItemTypes = new[] { BaseItemKind.Episode },
            Recursive = true,
            IsVirtualItem = false,
            AncestorIds = new[] { series.Id }
        }))
        {
            // Episodes lacking a season or episode number are skipped.
            if (episode.ParentIndexNumber is not int season || episode.IndexNumber is not int first) continue;

            // Doppelfolgen decken alle Nummern bis zum Ende ab.
            var last = (episode as Episode)?.IndexNumberEnd ?? first;
            // A double episode S2E5 with IndexNumberEnd 6 adds (2,5) and (2,6).
            for (var number = first; number <= last; number++) numbers.Add((season, number));
        }

        return numbers;
    }

    static (bool Found, int? Episodes) InJellyfin(ILibraryManager library, BoardWish wish, ArrTitle? title)
    {
        if (wish.Type is "Album" or "Artist")
        {
            // Music presence is delegated to the wishlist lookup; no episode count applies.
            var item = BetterJellyfin.Api.WishlistController.FindItem(library,
                new WishItem { Type = wish.Type, Title = wish.Title, Mbid = wish.Mbid });
            return (item != null, null);
        }

        // Anything other than "Series" is searched as a movie.
        var series = wish.Type == "Series";

        foreach (var (provider, id) in new[] { ("Tmdb", wish.Tmdb ?? title?.Tmdb), ("Tvdb", wish.Tvdb ?? title?.Tvdb) })
        {
            if (string.IsNullOrEmpty(id)) continue;

            var found = library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = new[] { series ? BaseItemKind.Series : BaseItemKind.Movie },
                Recursive = true,
                IsVirtualItem = false,
                HasAnyProviderId = new Dictionary<string, string> { [provider] = id },
                Limit = 1
            }).FirstOrDefault();

            // No match for this provider id falls through to the next provider.
            if (found == null) continue;
            if (!series) return (true, null);

            var episodes = library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = new[] { BaseItemKind.Episode },
                Recursive = true,
                IsVirtualItem = false,
                AncestorIds = new[] { found.Id }
            });

            // With requested seasons only their episodes count; otherwise episodes with season
            // number above zero count, leaving out season 0 and episodes without a season.
            var count = wish.Seasons.Count > 0
                ? episodes.Count(e => e.ParentIndexNumber is int season && wish.Seasons.Contains(season))
                : episodes.Count(e => e.ParentIndexNumber > 0);

            return (true, count);
        }

        return (false, null);
    }

    public static async Task<Dictionary<string, BoardItem>> NotesAsync(IApplicationPaths paths, ILibraryManager library, CancellationToken token)
    {
        // The gate serializes reloads; concurrent callers wait and then read the fresh cache.
        await NotesGate.WaitAsync(token).ConfigureAwait(false);

        try
        {
            if (DateTime.UtcNow - _notes.At < TimeSpan.FromMinutes(1)) return _notes.Items;

            var load = await LoadBoardAsync(paths, library, token).ConfigureAwait(false);

            // Wish notes cover stages 1 to 3 at level bad, wait or ok, excluding the
            // Lidarr-missing headline; the first item per wish key wins.
            var notes = load.Items
                .Where(i => i.WishKey != null && i.Stage is > 0 and < 4 && (i.Level is "bad" or "wait" or "ok") &&
                    i.Headline != "Noch nicht in Lidarr")
                .GroupBy(i => i.WishKey!)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var group in load.Items
                .Where(i => i.RequestId.HasValue && i.Stage is > 0 and < 4 && (i.Level is "bad" or "wait" or "ok"))
                .GroupBy(i => i.RequestId!.Value))
            {
                // A second key space for Seerr requests, for example "req:42"; this filter does
                // not exclude the Lidarr headline.
                notes["req:" + group.Key.ToString(CultureInfo.InvariantCulture)] = group.First();
            }

            // Reached only on success; on ArrException, SeerrException or SabException the catch
            // returns the previous notes and leaves the timestamp untouched, so the next call
            // retries.
            _notes = (DateTime.UtcNow, notes);
            _board = load.Items.ToList();
            _claimed = new HashSet<string>(load.Claimed, StringComparer.OrdinalIgnoreCase);

            return notes;
        }
        catch (Exception ex) when (ex is ArrException or SeerrException or SabException) { return _notes.Items; }
        finally { NotesGate.Release(); }
    }

    public static async Task<SabStatus[]> LiveSabAsync(IApplicationPaths paths, CancellationToken token)
    {
        await SabGate.WaitAsync(token).ConfigureAwait(false);

        try
        {
            // Five-second cache; SabException is swallowed per server below, so this method does
            // not fall back to old data.
            if (DateTime.UtcNow - _sabLive.At < TimeSpan.FromSeconds(5)) return _sabLive.Items;

            var statuses = await Task.WhenAll(SabStore.Read(paths).All().Where(s => s.Ready).Select(async s =>
            {
                try { return await SabApi.StatusAsync(s, token).ConfigureAwait(false); }
                catch (SabException) { return (SabStatus?)null; }
            })).ConfigureAwait(false);

            // Failed servers are dropped, so if all fail an empty array is cached for five
            // seconds.
            _sabLive = (DateTime.UtcNow, statuses.OfType<SabStatus>().ToArray());

            return _sabLive.Items;
        }
        finally { SabGate.Release(); }
    }

    // Umstellbar ist nur ein Radarr-/Sonarr-Titel, zu dem noch kein passendes Release gefunden wurde.
    public static bool Switchable(BoardItem item) => item.Headline == "Noch kein passendes Release" &&
        item.ArrId.HasValue && item.InstanceId != null &&
        item.Kind is "radarr" or "sonarr";

    /// <summary>
    /// Same test as Switchable without the headline, used when any is true.
    /// </summary>
    public static bool HasProfile(BoardItem item) => item.ArrId.HasValue && item.InstanceId != null &&
        item.Kind is "radarr" or "sonarr";

    /// <summary>
    /// Looks the item up on the published board and picks the ready server of its kind whose id
    /// matches InstanceId; null if the item is gone, not eligible or its server is not ready.
    /// </summary>
    static (ArrApi Api, BoardItem Item)? SwitchTarget(IApplicationPaths paths, string key, bool any)
    {
        var item = _board.FirstOrDefault(i => i.Key == key);
        if (item == null || (any ? !HasProfile(item) : !Switchable(item))) return null;

        var server = ArrStore.Read(paths).Of(item.Kind).FirstOrDefault(s => s.Id == item.InstanceId && s.Ready);
        return server == null ? null : (new ArrApi(item.Kind, server), item);
    }

    public static async Task<(bool Ok, string? Error, List<(int Id, string Name)> Profiles)> ProfilesAsync(
        IApplicationPaths paths, string key, CancellationToken token, bool any = false)
    {
        // Profiles come back sorted by name, case-insensitively in the current culture.
        if (SwitchTarget(paths, key, any) is not { } target) return (false, SwitchGone, new());

        try
        {
            var profiles = await target.Api.ProfilesAsync(token).ConfigureAwait(false);
            return (true, null, profiles.OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase)
                .Select(p => (p.Key, p.Value)).ToList());
        }
        catch (ArrException ex) { return (false, ex.Message, new()); }
    }

    public static async Task<(bool Ok, string Text)> SetProfileAsync(IApplicationPaths paths, string key, int profileId,
        CancellationToken token, bool any = false)
    {
        if (SwitchTarget(paths, key, any) is not { } target) return (false, SwitchGone);

        try
        {
            // Profiles are fetched again to confirm the id still exists and to get its name for
            // the message.
            if (!(await target.Api.ProfilesAsync(token).ConfigureAwait(false)).TryGetValue(profileId, out var name))
                return (false, "Dieses Profil gibt es nicht mehr.");

            var id = target.Item.ArrId!.Value;
            await target.Api.SetProfileAsync(id, profileId, token).ConfigureAwait(false);

            var settings = ArrStore.Read(paths);
            // Clears the waiting entry for this title; settings are written only when an entry was
            // removed.
            if (settings.Waiting.Remove(BetterJellyfin.Api.ArrController.WaitKey(target.Item.Kind, target.Item.InstanceId!, id)))
                ArrStore.Write(paths, settings);

            // A failed search still reports failure, though the profile is already changed and the
            // waiting entry removed.
            try { await target.Api.SearchAsync(id, false, token).ConfigureAwait(false); }
            catch (ArrException ex)
            {
                return (false, $"Profil „{name}“ ist gesetzt, die Suche ließ sich aber nicht starten: {ex.Message}");
            }

            return (true, $"Profil „{name}“ ist gesetzt, die Suche läuft.");
        }
        catch (ArrException ex) { return (false, ex.Message); }
    }
}
