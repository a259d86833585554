/*
 * Fills in media streams in the background for mirrored .strm entries that have none. A timer
 * fires TickAsync, which allows one pass at a time. Each pass selects real movies and episodes
 * under the mirror root that are neither finished nor recently failed, and probes up to PerRun of
 * them one by one. Each probe grants a stream ticket for the item's media key, runs a full
 * metadata refresh with remote probing, then releases the ticket. Results go into the in-memory
 * _done and _failed records that later passes consult.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.IO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    // Зеркальные .strm без медиапотоков разбираются в фоне, не больше PerRun за проход.
    // На время разбора выдаётся талон на поток (MultiStreamTickets.Probe), после — отзывается.
    // Неудачные элементы повторяются не раньше чем через RetryAfter.
    //
    public sealed class MultiProbeWatcher : IHostedService, IDisposable
    {
        public const int PerRun = 10;
        private static readonly TimeSpan RetryAfter = TimeSpan.FromHours(6);

        private readonly ILibraryManager _library;
        private readonly IMediaSourceManager _sources;
        private readonly IFileSystem _fs;
        private readonly IApplicationPaths _paths;
        private readonly ILogger<MultiProbeWatcher> _logger;
        /// <summary>
        /// Lets one pass run at a time; a tick that finds it taken returns at once.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        private System.Threading.Timer? _timer;
        /// <summary>
        /// UTC time of the last failed probe per item, checked against RetryAfter.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> _failed = [];
        /// <summary>
        /// Items that already have streams or were probed successfully; every later pass of this
        /// instance skips them.
        /// </summary>
        private readonly HashSet<Guid> _done = [];
        /// <summary>
        /// Earliest time for a new scan while the catalog has not changed since the last one.
        /// </summary>
        private DateTime _nextScan = DateTime.MinValue;
        /// <summary>
        /// LastCatalogRun seen at the previous scan; a different value forces a scan before
        /// _nextScan.
        /// </summary>
        private DateTime _catalogSeen = DateTime.MinValue;
        private readonly CancellationTokenSource _stop = new();

        public MultiProbeWatcher(
            ILibraryManager library, IMediaSourceManager sources, IFileSystem fs,
            IApplicationPaths paths, ILogger<MultiProbeWatcher> logger)
        {
            _library = library;
            _sources = sources;
            _fs = fs;
            _paths = paths;
            _logger = logger;
        }

        /// <summary>
        /// True only for a .strm path under the mirror root with no streams yet. For example,
        /// streams 0 with a .strm inside the root gives true, while any stream count above zero
        /// gives false.
        /// </summary>
        public static bool NeedsProbe(string? path, string mirrorRoot, int streams)
            => streams == 0
               && path is not null
               && path.EndsWith(".strm", StringComparison.OrdinalIgnoreCase)
               && MultiMapping.InsideFolder(path, mirrorRoot);

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // First pass two minutes after start, then every five minutes. The task is discarded,
            // so TickAsync must catch its own exceptions.
            _timer = new System.Threading.Timer(_ => _ = TickAsync(),
                null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stops further ticks and cancels the pause and any running refresh.
            _timer?.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
            _stop.Cancel();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _gate.Dispose();
            _stop.Dispose();
        }

        private async Task TickAsync()
        {
            // Zero timeout: a tick arriving while the previous pass still runs is dropped, not
            // queued.
            if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                var config = MultiStore.Read(_paths);
                var root = MultiCatalogStore.MirrorRoot(_paths);
                if (config.Unreadable || !config.Enabled || !Directory.Exists(root)) return;

                var now = DateTime.UtcNow;
                var generation = config.LastCatalogRun ?? DateTime.MinValue;
                // Skips the scan while _nextScan is in the future, unless a newer catalog run has
                // been recorded.
                if (now < _nextScan && generation == _catalogSeen) return;
                _catalogSeen = generation;

                var q = new InternalItemsQuery
                {
                    IncludeItemTypes = [Jellyfin.Data.Enums.BaseItemKind.Movie, Jellyfin.Data.Enums.BaseItemKind.Episode],
                    Recursive = true,
                    IsVirtualItem = false,
                };
                // Cheap filters come first; the stream lookup happens only in the loop below,
                // which stops once PerRun candidates are found.
                var found = _library.GetItemList(q)
                    .Where(i => !_done.Contains(i.Id)
                                && (!_failed.TryGetValue(i.Id, out var at) || now - at >= RetryAfter)
                                && i.Path?.EndsWith(".strm", StringComparison.OrdinalIgnoreCase) == true
                                && MultiMapping.InsideFolder(i.Path, root))
                    .ToList();
                var batch = new List<BaseItem>();
                foreach (var i in found)
                {
                    // Items that already have streams go into _done so they are not looked up
                    // again.
                    if (NeedsProbe(i.Path, root, _sources.GetMediaStreams(i.Id).Count))
                    {
                        batch.Add(i);
                        if (batch.Count >= PerRun) break;
                    }
                    else _done.Add(i.Id);
                }
                // A full batch suggests more work, so the next tick may scan right away; a short
                // batch waits an hour unless the catalog changes.
                _nextScan = batch.Count >= PerRun ? now : now.AddHours(1);

                foreach (var i in batch)
                {
                    await ProbeAsync(i).ConfigureAwait(false);
                    // Pauses five seconds between probes; StopAsync cancels the pause, and the
                    // resulting OperationCanceledException ends the pass quietly.
                    await Task.Delay(TimeSpan.FromSeconds(5), _stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Better-Jellyfin: Gespiegelte Medien konnten nicht untersucht werden");
            }
            finally { _gate.Release(); }
        }

        private async Task ProbeAsync(BaseItem item)
        {
            // Each probe is capped at three minutes and also ends on shutdown.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            limit.CancelAfter(TimeSpan.FromMinutes(3));
            var mediaKey = MediaKeyOf(item.Path);
            // The ticket lets the probe read the stream while the refresh runs. Without a media
            // key the refresh still runs, but no ticket is granted.
            if (mediaKey is not null) MultiStreamTickets.Shared.Grant(mediaKey, MultiStreamTickets.Probe, DateTime.UtcNow, MultiStreamTickets.ProbeLifetime);
            try
            {
                await item.RefreshMetadata(new MetadataRefreshOptions(new DirectoryService(_fs))
                {
                    EnableRemoteContentProbe = true,
                    MetadataRefreshMode = MetadataRefreshMode.FullRefresh,
                }, limit.Token).ConfigureAwait(false);
                // A refresh that completes but still finds no streams counts as a failure and is
                // retried after RetryAfter.
                if (_sources.GetMediaStreams(item.Id).Count == 0) _failed[item.Id] = DateTime.UtcNow;
                else _done.Add(item.Id);
            }
            catch (Exception e) when (e is not OperationCanceledException || !_stop.IsCancellationRequested)
            {
                // Reached for any error, including the three-minute timeout, but not for
                // cancellation caused by shutdown, which propagates to TickAsync.
                _failed[item.Id] = DateTime.UtcNow;
                _logger.LogDebug(e, "Better-Jellyfin: {Name} konnte nicht untersucht werden", item.Name);
            }
            finally
            {
                // Released whether the refresh succeeded, failed or was cancelled, so no probe
                // ticket outlives its probe.
                if (mediaKey is not null) MultiStreamTickets.Shared.Release(mediaKey, MultiStreamTickets.Probe);
            }
        }

        private static string? MediaKeyOf(string? path)
        {
            // Reads the .strm contents to derive the key; a read or permission error returns null
            // instead of aborting the probe.
            try { return path is null ? null : MultiStreamToken.MediaKeyOf(System.IO.File.ReadAllText(path)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }
    }
}
