/*
 * Runs two independent timer loops while the host is up. The first is a one-minute maintenance
 * pass: it flushes the audit log, enforces the directory lease and checks due instances. It then
 * alerts, pushes releases and advances catalog, sync, wishes and the TV guide. The second is a
 * 15-second pass that pings instances whose health interval has run out. Each loop has its own
 * busy flag, so an overlapping tick is skipped. Both share one cancellation source that StopAsync
 * triggers.
 */
using System.Linq;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Watchdog für die Instanzen. Jede Minute wird das Protokoll in die Datei
/// geschrieben, fällige Instanzen werden geprüft, Freigaben eingespielt und
/// Katalog, Abgleich und Wünsche fortgeführt. Alle 15 Sekunden läuft getrennt
/// davon die Erreichbarkeitsprüfung, höchstens acht Instanzen gleichzeitig.
/// </summary>
public sealed class MultiWatcher : IHostedService, IDisposable
{
    /// <summary>
    /// Used as due time and period, so the first maintenance pass runs one minute after start.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    private readonly IApplicationPaths _paths;
    private readonly ILogger<MultiWatcher> _logger;
    private readonly MultiDirectoryService _directory;
    private readonly MultiCatalogService _catalog;
    private readonly MultiSyncService _sync;
    private readonly MultiWishService _wishes;
    private readonly IUserManager _users;
    private readonly MultiLiveTvService _live;
    private Timer? _timer;
    /// <summary>
    /// Holds 1 during RunAsync; a tick arriving meanwhile sees 1 from Interlocked.Exchange and
    /// returns.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Becomes 1 in the first RunAsync that passes the enabled check; until then HealthAsync does
    /// nothing, so pings never precede the startup check.
    /// </summary>
    private int _startChecked;
    private Timer? _healthTimer;
    private int _healthBusy;
    private static readonly TimeSpan HealthTick = TimeSpan.FromSeconds(15);

    /// <summary>Einheitliche Verbindungs-Prüfung für alle regelmäßigen Abläufe.</summary>
    private async ValueTask CheckOneAsync(string id, System.Threading.CancellationToken token)
    {
        // Non-cancellation exceptions are swallowed here, because one escaping the
        // Parallel.ForEachAsync body would stop the loop for all remaining instances.
        try { await MultiService.CheckAsync(_paths, id, _logger, token).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Better-Jellyfin: Prüfung einer Instanz fehlgeschlagen");
        }
    }

    private readonly CancellationTokenSource _stop = new();

    /// <summary>Legt den Watchdog an.</summary>
    public MultiWatcher(
        IApplicationPaths paths,
        MultiDirectoryService directory,
        MultiCatalogService catalog,
        MultiSyncService sync,
        MultiWishService wishes,
        IUserManager users,
        ILogger<MultiWatcher> logger,
        MultiLiveTvService live)
    {
        _live = live;
        _users = users;
        _wishes = wishes;
        _sync = sync;
        _catalog = catalog;
        _directory = directory;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>Startet den Watchdog.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The task is discarded; RunAsync catches its own exceptions and clears its flag in
        // finally.
        _timer = new Timer(_ => _ = RunAsync(), null, Tick, Tick);
        _healthTimer = new Timer(_ => _ = HealthAsync(), null, HealthTick, HealthTick);
        return Task.CompletedTask;
    }

    /// <summary>Globaler Health-Check.</summary>
    private async Task HealthAsync()
    {
        /* Eigene Reihe: ein langsamer Aufruf verzögert weder das Protokoll
           noch das Einspielen. */
        if (Uninstaller.Running || Interlocked.Exchange(ref _healthBusy, 1) == 1) { return; }
        try
        {
            MultiData d;
            List<string>? ids;
            try
            {
                d = MultiStore.Read(_paths);
                // With an unreadable store, a disabled plugin or no finished first maintenance
                // pass, this tick ends quietly.
                if (d.Unreadable || !d.Enabled || Volatile.Read(ref _startChecked) == 0) { return; }
                var t = DateTime.UtcNow;
                // Clamped to 15–3600 seconds, minus two seconds so timing jitter doesn't push a
                // check one 15-second tick late: 60 gives 58 s, and 5 becomes 15, giving 13 s.
                var every = TimeSpan.FromSeconds(Math.Clamp(d.HealthSeconds, 15, 3600)) - TimeSpan.FromSeconds(2);
                ids = d.Instances.Where(i => i.Paired && i.Enabled && !i.Revoked
                    && (i.LastHealth is not { } last || t - last >= every)).Select(i => i.Id).ToList();
                if (ids.Count == 0) { return; }
                // Snapshot taken before the pings and compared with a fresh read afterwards, since
                // PingAsync stores results instead of returning them.
                var before = d.Instances.ToDictionary(i => i.Id, i => i.Status);
                await Parallel.ForEachAsync(ids, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = _stop.Token }, async (id, token) =>
                {
                    try { await MultiService.PingAsync(_paths, id, _logger, token).ConfigureAwait(false); }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        _logger.LogDebug(e, "Better-Jellyfin: Erreichbarkeit einer Instanz nicht geprüft");
                    }
                }).ConfigureAwait(false);
                // Notifies only if some known instance's status really changed; instances missing
                // from the snapshot don't count.
                if (MultiStore.Read(_paths).Instances.Any(i => before.TryGetValue(i.Id, out var s) && s != i.Status))
                {
                    MultiOffline.Changed();
                }
                SendAlerts();
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Better-Jellyfin: Health-Check fehlgeschlagen");
                return;
            }
        }
        finally { Interlocked.Exchange(ref _healthBusy, 0); }
    }

    /// <summary>Beendet den Watchdog.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _healthTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // Running loops then end with OperationCanceledException, which both passes treat as a
        // quiet exit.
        _stop.Cancel();
        /* Beim Anhalten werden noch wartende Protokollereignisse in die Datei geschrieben. */
        MultiAudit.Flush(_paths);
        return Task.CompletedTask;
    }

    /// <summary>Gibt den Zeitgeber frei.</summary>
    public void Dispose()
    {
        _timer?.Dispose();
        _healthTimer?.Dispose();
        _stop.Dispose();
    }

    /// <summary>Versendet Meldungen zu Zustandswechseln der Instanzen.</summary>
    private void SendAlerts()
    {
        var at = DateTime.UtcNow;
        // Decisions are collected inside MultiStore.Update; audit entries and mails follow after
        // that call returns. Unpaired, disabled or revoked instances get none.
        foreach (var (name, change) in MultiStore.Update(_paths, d => d.Instances
            .Where(i => i.Paired && i.Enabled && !i.Revoked)
            .Select(i => (i.Name, MultiAlerts.Decide(i, at)))
            .Where(x => x.Item2 is not null).ToList()))
        {
            MultiAudit.Add("instance.alert", name, "Watcher", "ok", change!);
            MailCenter.NotifyAdmins(_paths, _users, name, "adminInstanceAlert",
                new Dictionary<string, string> { ["change"] = change! }, _logger);
        }
    }

    private async Task RunAsync()
    {
        if (Uninstaller.Running || Interlocked.Exchange(ref _busy, 1) == 1) { return; }
        try
        {
            /* Protokoll in eine finale Fassung schreiben, auch wenn die
               Wartung im Folgenden fehlschlaegt. */
            MultiAudit.Flush(_paths);
            // Runs before the enabled check, so the lease is enforced even when the plugin is
            // disabled.
            await _directory.EnforceLeaseAsync().ConfigureAwait(false);
            var data = MultiStore.Read(_paths);
            // Returning here leaves _startChecked at 0, keeping health pings off too.
            if (data.Unreadable || !data.Enabled) { return; }
            var now = DateTime.UtcNow;

            /* Beim ersten Durchlauf sind alle Instanzen fällig. */
            var first = Interlocked.Exchange(ref _startChecked, 1) == 0;
            // Due means never checked, or checked at least DnsMinutes ago; with 10, a check at
            // 12:00 is due again from 12:10.
            var due = data.Instances.Where(i => first || (i.LastCheck is not { } last
                || now - last >= TimeSpan.FromMinutes(data.DnsMinutes))).Select(i => i.Id).ToList();
            await Parallel.ForEachAsync(due, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = _stop.Token }, CheckOneAsync).ConfigureAwait(false);
            // The push follows the checks so it works on their results, and is skipped when
            // nothing was checked.
            if (due.Count > 0)
            {
                SendAlerts();
                /* Nach der Prüfung: erst die Freigabe, dann der Katalog. */
                await _directory.PushAllAsync(_stop.Token).ConfigureAwait(false);
            }

            /* Beim ersten Durchlauf: je Instanz eine Protokollzeile zur Prüfung beim Start. */
            if (first)
            {
                var own = Plugin.Instance?.Version.ToString();
                foreach (var (name, (state, line)) in MultiStore.Update(_paths, d =>
                {
                    /* Erzwingt einen Katalog-Durchlauf nach dem Start. */
                    d.LastCatalogRun = null;
                    return d.Instances.Select(i => (i.Domain, MultiCompat.StartupLine(own, i))).ToList();
                }))
                {
                    MultiAudit.Add("startup.check", name, "Start", state, line);
                    // States other than "ok" are also logged as warnings.
                    if (state != "ok") { _logger.LogWarning("Better-Jellyfin: Prüfung beim Start: {Text}", line); }
                }
            }

            await _catalog.RefreshIfDueAsync(_stop.Token).ConfigureAwait(false);
            await _sync.TickAsync(_stop.Token).ConfigureAwait(false);
            await _wishes.TickAsync(_stop.Token).ConfigureAwait(false);
            /* Fernsehprogramm der eigenen Sender; prüft selbst nur alle 15 Minuten. */
            _live.KeepGuideFresh();
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
            // Only this pass ends; the flag is cleared and the next minute retries.
            _logger.LogWarning(e, "Better-Jellyfin: Instanz-Prüfung fehlgeschlagen");
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }
}
