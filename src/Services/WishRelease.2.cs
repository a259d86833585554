/*
 * Tracks whether wished-for videos are out by asking the first ready Radarr or Sonarr server and
 * mapping its answer to a release state: "available", "waiting", "released", "unknown", or null
 * when there is no server or no answer. CheckAsync sets the state on a WishItem in memory only.
 * Store copies just the release fields into the saved wishlist. RefreshAsync chains the two for
 * one wish, and SweepAsync does so for all pending wishes, handing newly available ones to
 * SeerrWorker.AutoSend. WishReleaseWatcher runs SweepAsync from a timer, at most once per
 * configured interval and never twice at once.
 */
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Der Veröffentlichungsstand eines einzelnen Titels aus der Arr-Suche.</summary>
public sealed record ReleaseFacts(string Status, DateTime? Cinema, DateTime? Digital, DateTime? Physical, bool Confirmed, string Source);

/// <summary>Prüft Wünsche gegen den Veröffentlichungsstand bei Radarr/Sonarr.</summary>
public static class WishRelease
{
    public const string BlockMessage = "Dieser Titel ist noch nicht verfügbar. Der Wunsch kann erst freigegeben werden, wenn Radarr oder Sonarr die Verfügbarkeit bestätigt.";

    /// <summary>
    /// Confirmed wins over any date. Example: digital in 10 days, physical in 40, cinema last month
    /// gives the digital date as expected, so "waiting", although the cinema date has passed; a
    /// date equal to now gives "released".
    /// </summary>
    public static string Evaluate(ReleaseFacts facts, DateTime now)
    {
        if (facts.Confirmed)
        {
            return "available";
        }

        // Frühestes Datum aus digital/physisch, sonst das Kinodatum.
        var expected = new[] { facts.Digital, facts.Physical }
            .Where(d => d.HasValue).Min() ?? facts.Cinema;
        if (expected == null)
        {
            return "unknown";
        }

        return expected.Value > now ? "waiting" : "released";
    }

    /// <summary>
    /// "released" counts as unconfirmed because a passed date is not a confirmation; null is not
    /// waiting, so a wish without a checker is never gated.
    /// </summary>
    private static bool Waiting(string state) => state is "unknown" or "waiting" or "released";

    /// <summary>
    /// Only unsent wishes are held back; upgrades and season additions are never gated.
    /// </summary>
    public static bool Gated(WishItem wish) =>
        Waiting(wish.ReleaseState) && !wish.SeerrSent.HasValue && !wish.Upgrade && !wish.AddSeasons;

    /// <summary>
    /// Status is matched against "open" or "progress" as one pattern before the final &amp;&amp;
    /// applies.
    /// </summary>
    private static bool Pending(WishItem w) =>
        SeerrWorker.IsVideo(w) && w.Tmdb != null && !w.SeerrSent.HasValue && !w.Upgrade
        && !w.AddSeasons
        && w.Status is "open" or "progress" && w.ReleaseState != "available";

    /// <summary>Fragt den ersten bereiten Radarr-/Sonarr-Server nach dem Stand des Wunschs.</summary>
    public static async Task CheckAsync(IApplicationPaths paths, WishItem item, CancellationToken token)
    {
        // Series wishes go to Sonarr and every other type to Radarr; only the first Ready server
        // is asked, and no other server is tried if it fails.
        var arr = ArrStore.Read(paths);
        var type = item.Type == "Series" ? "sonarr" : "radarr";
        var server = (item.Type == "Series" ? arr.Sonarr : arr.Radarr).FirstOrDefault(s => s.Ready);
        if (server == null)
        {
            item.ReleaseState = null;
            return;    // ohne Arr kein Prüfer
        }

        try
        {
            var facts = await new ArrApi(type, server).ReleaseAsync(item.Tmdb, item.Tvdb, item.Title, token).ConfigureAwait(false);
            // Stamped even when the server has no facts, but not when the call throws.
            item.ReleaseChecked = DateTime.UtcNow;
            if (facts == null)
            {
                // Only the state is cleared; the earlier dates and source stay on the item.
                item.ReleaseState = null;
            }
            else
            {
                item.ReleaseState = Evaluate(facts, DateTime.UtcNow);
                item.ReleaseCinema = facts.Cinema;
                item.ReleaseDigital = facts.Digital;
                item.ReleasePhysical = facts.Physical;
                item.ReleaseSource = facts.Source;
            }
        }
        catch (Exception ex) when ((ex is ArrException or HttpRequestException or TaskCanceledException) && !token.IsCancellationRequested)
        {
            // On an Arr, HTTP or timeout error the previous state is kept, and only a
            // never-checked wish becomes "unknown"; a cancellation requested through the token, or
            // any other exception, propagates.
            item.ReleaseState ??= "unknown";
        }
    }

    public static async Task RefreshAsync(IApplicationPaths paths, WishItem item, CancellationToken token)
    {
        await CheckAsync(paths, item, token).ConfigureAwait(false);
        // CheckAsync changes only this object, so Store is needed to persist it; news is false, so
        // a manual refresh never sets ReleaseNews.
        Store(paths, item, news: false);
    }

    private static void Store(IApplicationPaths paths, WishItem from, bool news)
    {
        // Works on freshly loaded data under the store lock and copies only release fields,
        // matched by Id, so other edits made since the item was read survive; a wish deleted
        // meanwhile is skipped, but the file is still rewritten.
        _ = WishlistStore.Update(paths, data =>
        {
            var wish = data.Items.FirstOrDefault(i => i.Id == from.Id);
            if (wish != null)
            {
                wish.ReleaseState = from.ReleaseState;
                wish.ReleaseCinema = from.ReleaseCinema;
                wish.ReleaseDigital = from.ReleaseDigital;
                wish.ReleasePhysical = from.ReleasePhysical;
                wish.ReleaseSource = from.ReleaseSource;
                wish.ReleaseChecked = from.ReleaseChecked;
                // ReleaseNews is only ever set here, never cleared, and only for wishes with
                // NotifyRelease.
                if (news && wish.NotifyRelease)
                {
                    wish.ReleaseNews = true;
                }
            }

            return 0;
        });
    }

    /// <summary>Alle noch offenen Filmwünsche prüfen.</summary>
    public static async Task<int> SweepAsync(IApplicationPaths paths, MediaBrowser.Controller.Library.ILibraryManager library, CancellationToken token)
    {
        var changed = 0;
        // ToList snapshots the matches, so the loop works on read copies while each Store call
        // saves back separately.
        foreach (var wish in WishlistStore.Read(paths).Items.Where(Pending).ToList())
        {
            if (Api.WishlistController.FindItem(library, wish) != null)
            {
                continue;   // da liegt er schon
            }

            var before = wish.ReleaseState;
            await CheckAsync(paths, wish, token).ConfigureAwait(false);
            // Only a change from an unconfirmed state to "available" counts: "waiting" to
            // "available" is counted and auto-sent, while null to "available" is stored but
            // neither counted nor sent.
            var released = Waiting(before) && wish.ReleaseState == "available";
            Store(paths, wish, released);
            if (released)
            {
                changed++;
                SeerrWorker.AutoSend(paths, wish, wish.UserName, false);
            }
        }

        return changed;
    }
}

/// <summary>Prüft in festen Abständen offene Wünsche gegen den Katalog.</summary>
public sealed class WishReleaseWatcher : Microsoft.Extensions.Hosting.IHostedService, IDisposable
{
    private readonly MediaBrowser.Controller.Library.ILibraryManager _library;
    private readonly IApplicationPaths _paths;
    private readonly Microsoft.Extensions.Logging.ILogger<WishReleaseWatcher> _logger;
    /// <summary>
    /// Runs TickAsync every 10 minutes after a 3-minute delay.
    /// </summary>
    private Timer? _timer;
    /// <summary>
    /// Lets only one tick run at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// In memory only, so the first tick after each start sweeps.
    /// </summary>
    private DateTime _last = DateTime.MinValue;

    public WishReleaseWatcher(MediaBrowser.Controller.Library.ILibraryManager library, IApplicationPaths paths, Microsoft.Extensions.Logging.ILogger<WishReleaseWatcher> logger)
    {
        _library = library;
        _paths = paths;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The timer only ticks; the stored interval decides whether a tick sweeps, so 6 hours
        // means a sweep roughly every 6 h to 6 h 10 min. The callback discards the task because
        // TickAsync catches its own exceptions.
        _timer = new Timer(_ => _ = TickAsync(), null, TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(10));   // ticken; das eingestellte Fenster bestimmt die Prüfung
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stops further ticks without disposing the timer; a tick already running finishes.
        _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _gate.Dispose();
    }

    private async Task TickAsync()
    {
        // A zero timeout returns at once, so an overlapping tick is dropped, not queued.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return;   // voriger Lauf noch nicht fertig
        }

        try
        {
            // Read on every tick, so a changed setting applies without a restart; 0 or less
            // becomes 1 and anything above 168 becomes 168.
            var hours = Math.Clamp(WishlistStore.Read(_paths).ReleaseCheckHours, 1, 168);
            if (DateTime.UtcNow - _last < TimeSpan.FromHours(hours))
            {
                return;
            }

            // Set before the sweep, so a failed sweep waits for the next full interval.
            _last = DateTime.UtcNow;
            // StopAsync does not cancel a sweep already running.
            var changed = await WishRelease.SweepAsync(_paths, _library, CancellationToken.None).ConfigureAwait(false);
            if (changed > 0)
            {
                _logger.LogInformation("Better-Jellyfin: {Count} Wünsche sind jetzt verfügbar", changed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Better-Jellyfin: Veröffentlichungen konnten nicht geprüft werden");
        }
        finally
        {
            _gate.Release();
        }
    }
}
