/*
 * A hosted service starts a one-minute timer, and each tick runs one round unless a round is
 * already running or the uninstaller is active. A round flushes the audit, enforces the directory
 * lease and reads the store, then stops if the store is unreadable or the feature is off.
 * Otherwise it checks the due instances, at most eight at a time. When any were checked, it sends
 * alerts and pushes the directory; on the first round it also writes startup lines. It ends with
 * the catalogue, sync and request ticks, in that order, all sharing one cancellation token that
 * StopAsync cancels.
 */
using System.Threading;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Background service that checks the linked instances once a minute,
    /// reports status changes to the administrators and then runs the
    /// catalogue, sync and request rounds.
    /// </summary>
    public sealed class MultiWatcher : IHostedService, IDisposable
    {
        /// <summary>
        /// Used as both the first delay and the period, so the first round starts a minute after
        /// StartAsync, not at once.
        /// </summary>
        private static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

        private readonly IApplicationPaths _paths;
        private readonly ILogger<MultiWatcher> _logger;
        private readonly MultiDirectoryService _directory;
        private readonly MultiCatalogService _catalog;
        private readonly MultiSyncService _sync;
        private readonly MultiWishService _wishes;
        private readonly IUserManager _users;
        private readonly CancellationTokenSource _stop = new();
        private Timer _timer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked.Exchange so that overlapping timer callbacks skip
        /// instead of running rounds side by side.
        /// </summary>
        private int _busy;
        /// <summary>
        /// Flips from 0 to 1 in the first round that gets past the store check, so an unreadable or
        /// disabled store leaves the first round still pending.
        /// </summary>
        private int _startChecked;

        /// <summary>Initializes a new instance.</summary>
        public MultiWatcher(
            IApplicationPaths paths,
            MultiDirectoryService directory,
            MultiCatalogService catalog,
            MultiSyncService sync,
            MultiWishService wishes,
            IUserManager users,
            ILogger<MultiWatcher> logger)
        {
            _users = users;
            _wishes = wishes;
            _sync = sync;
            _catalog = catalog;
            _directory = directory;
            _paths = paths;
            _logger = logger;
        }

        /// <inheritdoc />
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The returned task is not awaited; RunAsync handles exceptions from its checks and
            // ticks in its own catch blocks.
            _timer = new Timer(_ => _ = RunAsync(), null, Tick, Tick);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The timer is stopped before the token is cancelled so no new round starts; a round
            // already running ends through _stop.Token.
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _stop.Cancel();
            MultiAudit.Flush(_paths);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _timer?.Dispose();
            _stop.Dispose();
        }

        private void SendAlerts()
        {
            var at = DateTime.UtcNow;
            // Decide runs inside the store update and keeps only non-null changes; the audit
            // entries and mails are handled after Update returns.
            var changes = MultiStore.Update(_paths, d => d.Instances
                .Where(i => i.Paired && i.Enabled && !i.Revoked)
                .Select(i => (name: i.Name, change: MultiAlerts.Decide(i, at)))
                .Where(x => x.change is not null)
                .ToList());
            foreach (var (name, change) in changes)
            {
                MultiAudit.Add("instance.alert", name, "Watcher", "ok", change!);
                MailCenter.NotifyAdmins(_paths, _users, name, "adminInstanceAlert",
                    new Dictionary<string, string> { ["change"] = change! }, _logger);
            }
        }

        private async Task RunAsync()
        {
            // A previous value of 1 means another round holds the flag; returning before the try
            // leaves that flag for its owner's finally to clear.
            if (Uninstaller.Running || Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                MultiAudit.Flush(_paths);
                await _directory.EnforceLeaseAsync().ConfigureAwait(false);
                var data = MultiStore.Read(_paths);
                // Nothing runs while the store is unreadable or the feature is off.
                if (data.Unreadable || !data.Enabled) return;
                var now = DateTime.UtcNow;
                // The first round after start checks every instance.
                var first = Interlocked.Exchange(ref _startChecked, 1) == 0;
                // For example, with DnsMinutes at 5, an instance last checked 3 minutes ago is
                // skipped and one checked 6 minutes ago is due; an instance never checked is
                // always due.
                var due = data.Instances.Where(i => first
                    || i.LastCheck == null
                    || now - i.LastCheck!.Value >= TimeSpan.FromMinutes(data.DnsMinutes))
                    .Select(i => i.Id).ToList();
                // A failed check is logged and the remaining instances still run; cancellation
                // skips that catch and reaches the outer handler.
                await Parallel.ForEachAsync(due, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = _stop.Token },
                    async (id, token) =>
                    {
                        try { await MultiService.CheckAsync(_paths, id, _logger, token).ConfigureAwait(false); }
                        catch (Exception e) when (e is not OperationCanceledException)
                        { _logger.LogWarning(e, "Better-Jellyfin: Prüfung einer Instanz fehlgeschlagen"); }
                    }).ConfigureAwait(false);
                // Alerts and directory push only after instances were checked.
                if (due.Count > 0)
                {
                    SendAlerts();
                    await _directory.PushAllAsync(_stop.Token).ConfigureAwait(false);
                }

                // Once per start: reset the catalogue run and record a startup
                // line per instance in the audit, warning in the log when not ok.
                if (first)
                {
                    var own = Plugin.Instance?.Version.ToString();
                    var found = MultiStore.Update(_paths, d =>
                    {
                        d.LastCatalogRun = null;
                        return d.Instances
                            .Select(i => (domain: i.Domain, notes: MultiCompat.StartupLine(own, i)))
                            .ToList();
                    });
                    foreach (var (domain, notes) in found)
                    {
                        // Each startup line goes to the audit with its own level, and only levels
                        // other than "ok" also go to the log.
                        MultiAudit.Add("startup.check", domain, "Start", notes.level, notes.text);
                        if (notes.level != "ok")
                            _logger.LogWarning("Better-Jellyfin: Prüfung beim Start: {Text}", notes.text);
                    }
                }

                // The three ticks run one after another, each awaited before the next starts.
                await _catalog.RefreshIfDueAsync(_stop.Token).ConfigureAwait(false);
                await _sync.TickAsync(_stop.Token).ConfigureAwait(false);
                await _wishes.TickAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutting down
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Better-Jellyfin: Instanz-Prüfung fehlgeschlagen");
            }
            finally
            {
                // Runs after every return or exception once the flag was taken, so a failed round
                // never blocks later ones.
                Interlocked.Exchange(ref _busy, 0);
            }
        }
    }
}
