/*
 * Asks Radarr or Sonarr whether a wished-for video is really out, and keeps the answer on the
 * stored wish. WishReleaseWatcher calls SweepAsync on a timer. SweepAsync picks pending wishes,
 * skips those Jellyfin already holds, runs CheckAsync, writes back through Store and hands newly
 * available wishes to SeerrWorker.AutoSend. Evaluate yields the states that Waiting and Gated
 * read.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Api;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

// Veröffentlichung +1:
// Kinostart + 1 ist nur eine Schätzung. Erst wenn die DVD, Blu-ray oder das
// Streaming wirklich da ist, wird der Wunsch geholt - nicht vorher.
// Das entscheidet Radarr bzw. Sonarr: die wissen es am besten.
public static class WishRelease
{
    public const string BlockMessage = "Dieser Titel ist noch nicht verfügbar. Der Wunsch kann erst freigegeben werden, wenn Radarr oder Sonarr die Verfügbarkeit bestätigt.";

    // Reine Bewertung. Was noch nicht veröffentlicht ist, kommt noch nicht an
    // die Reihe. Vergleich in Zeitbereich, nicht a.Date == b.Date.
    public static string Evaluate(ReleaseFacts facts, DateTime now)
    {
        // Confirmation wins over dates, so a confirmed title counts as available even when its
        // dates lie ahead.
        if (facts.Confirmed) return "available";
        // Takes the earlier of the digital and physical dates and uses the cinema date only when
        // both are missing. Digital in ten days gives waiting, and a past cinema date alone gives
        // released.
        DateTime? first = new[] { facts.Digital, facts.Physical }.Where(d => d.HasValue).Min() ?? facts.Cinema;
        if (first is not { } date) return "unknown";
        return date > now ? "waiting" : "released";
    }

    /// <summary>
    /// A null state, meaning no check or no answer, is not counted here.
    /// </summary>
    private static bool Waiting(string state)
    {
        return state is "unknown" or "waiting" or "released";
    }

    /// <summary>
    /// Blocks only wishes not yet sent to Seerr that are neither upgrades nor season additions.
    /// </summary>
    public static bool Gated(WishItem wish)
    {
        return Waiting(wish.ReleaseState) && wish.SeerrSent == null && !wish.Upgrade && !wish.AddSeasons;
    }

    private static bool Pending(WishItem w)
    {
        // Only unsent video wishes with a TMDB id are swept, and only if they are no upgrade or
        // season addition, are open or in progress and are not yet available.
        bool eligible = SeerrWorker.IsVideo(w) && w.Tmdb != null && w.SeerrSent == null && !w.Upgrade && !w.AddSeasons;
        return eligible && w.Status is "open" or "progress" && w.ReleaseState != "available";
    }

    // Holt die Daten frisch bei Radarr bzw. Sonarr. Netzwerkfehler bleiben unbekannt.
    public static async Task CheckAsync(IApplicationPaths paths, WishItem item, CancellationToken token)
    {
        ArrSettings arr = ArrStore.Read(paths);
        // Series go to Sonarr and every other type to Radarr, using the first server marked ready.
        string which = item.Type == "Series" ? "sonarr" : "radarr";
        ArrServer? server = (item.Type == "Series" ? arr.Sonarr : arr.Radarr).FirstOrDefault(s => s.Ready);
        // Without a ready server the state is cleared to null rather than left at an older value.
        if (server == null) { item.ReleaseState = null; return; }
        try
        {
            ReleaseFacts? facts = await new ArrApi(which, server).ReleaseAsync(item.Tmdb, item.Tvdb, item.Title, token).ConfigureAwait(false);
            item.ReleaseChecked = DateTime.UtcNow;
            // The check time is kept even when no facts come back, and in that case the state is
            // cleared.
            if (facts == null) { item.ReleaseState = null; return; }
            item.ReleaseState = Evaluate(facts, DateTime.UtcNow);
            item.ReleaseCinema = facts.Cinema; item.ReleaseDigital = facts.Digital; item.ReleasePhysical = facts.Physical; item.ReleaseSource = facts.Source;
        }
        catch (Exception ex) when (ex is ArrException or System.Net.Http.HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            // Arr, HTTP and timeout failures are caught only while the token is not cancelled.
            // They keep the previous state and turn only a null state into unknown.
            item.ReleaseState ??= "unknown";
        }
    }

    // Frisch holen und gleich speichern.
    public static async Task RefreshAsync(IApplicationPaths paths, WishItem item, CancellationToken token)
    {
        await CheckAsync(paths, item, token).ConfigureAwait(false);
        Store(paths, item, false);
    }

    private static void Store(IApplicationPaths paths, WishItem from, bool news)
    {
        WishlistStore.Update(paths, data =>
        {
            // Copies only the release fields onto the record with the same Id, as read inside the
            // update. A wish deleted in the meantime is skipped.
            WishItem? w = data.Items.FirstOrDefault(i => i.Id == from.Id);
            if (w == null) return 0;
            w.ReleaseState = from.ReleaseState;
            w.ReleaseCinema = from.ReleaseCinema;
            w.ReleaseDigital = from.ReleaseDigital;
            w.ReleasePhysical = from.ReleasePhysical;
            w.ReleaseSource = from.ReleaseSource;
            w.ReleaseChecked = from.ReleaseChecked;
            // The news flag is set only for a transition and only when the wish asks for release
            // notices.
            if (news && w.NotifyRelease) w.ReleaseNews = true;
            return 0;
        });
    }

    // Einmal durchlaufen: für jeden offenen, noch nicht gesendeten Wunsch die Verfügbarkeit prüfen.
    public static async Task<int> SweepAsync(IApplicationPaths paths, ILibraryManager library, CancellationToken token)
    {
        int changed = 0;
        foreach (WishItem wish in WishlistStore.Read(paths).Items.Where(Pending).ToList())
        {
            // Steht der Film bereits in Jellyfin, ist er schon verfügbar.
            if (WishlistController.FindItem(library, wish) != null) continue;
            string before = wish.ReleaseState;
            await CheckAsync(paths, wish, token).ConfigureAwait(false);
            // A wish whose state was null before may turn available here without being counted or
            // sent on.
            bool nowready = Waiting(before) && wish.ReleaseState == "available";
            // Nur der gemerkte Datensatz, sonst schriebe jeder Durchlauf über
            // änderungen des WebViews hinweg.
            Store(paths, wish, nowready);
            if (nowready)
            {
                changed++;
                SeerrWorker.AutoSend(paths, wish, wish.UserName, false);
            }
        }
        return changed;
    }
}

// Prüft die Veröffentlichungstage gelegentlich im Hintergrund.
public sealed class WishReleaseWatcher : IHostedService, IDisposable
{
    private readonly ILibraryManager _library;
    private readonly IApplicationPaths _paths;
    private readonly ILogger<WishReleaseWatcher> _logger;
    private System.Threading.Timer? _timer;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Kept only in memory, so the first tick after a start always sweeps.
    /// </summary>
    private DateTime _last = DateTime.MinValue;

    public WishReleaseWatcher(ILibraryManager library, IApplicationPaths paths, ILogger<WishReleaseWatcher> logger)
    {
        _library = library;
        _paths = paths;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The first tick comes after three minutes, then one every ten, and each starts TickAsync
        // without awaiting it.
        _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(10));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _timer?.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _gate.Dispose();
    }

    private async Task TickAsync()
    {
        // A tick arriving while a sweep still runs returns at once instead of queuing.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            // Clamped, so 0 hours becomes 1 and 500 becomes 168.
            int every = Math.Clamp(WishlistStore.Read(_paths).ReleaseCheckHours, 1, 168);
            if (DateTime.UtcNow - _last < TimeSpan.FromHours(every)) return;
            // Set before sweeping, so a failed sweep also waits a full interval before the next
            // try.
            _last = DateTime.UtcNow;
            int n = await WishRelease.SweepAsync(_paths, _library, CancellationToken.None).ConfigureAwait(false);
            if (n > 0) _logger.LogInformation("Better-Jellyfin: {Count} Wünsche sind jetzt verfügbar", n);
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
