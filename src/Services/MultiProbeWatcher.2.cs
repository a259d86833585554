using Jellyfin.Data.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Untersucht im Hintergrund gespiegelte .strm-Medien, die noch keine Spuren haben.
/// Während der Untersuchung erhält das Medium ein Ticket der Untersucher-Rolle (ADR-0059).
/// </summary>
public sealed class MultiProbeWatcher : IHostedService, IDisposable
{
    /// <summary>Höchstzahl der Medien, die ein Lauf nacheinander untersucht.</summary>
    public const int PerRun = 10;

    /// <summary>Wartezeit, bevor ein erfolglos untersuchtes Medium erneut versucht wird.</summary>
    private static readonly TimeSpan RetryAfter = TimeSpan.FromHours(6);

    private readonly ILibraryManager _library;
    private readonly IMediaSourceManager _sources;
    private readonly MediaBrowser.Model.IO.IFileSystem _fs;
    private readonly IApplicationPaths _paths;
    private readonly ILogger<MultiProbeWatcher> _logger;
    private Timer? _timer;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<Guid, DateTime> _failed = [];

    private readonly HashSet<Guid> _done = [];

    /// <summary>Bis dahin wird nicht wieder gesucht, solange sich der Abgleich nicht geändert hat.</summary>
    private DateTime _nextScan = DateTime.MinValue;

    private DateTime _catalogSeen = DateTime.MinValue;
    private readonly CancellationTokenSource _stop = new();

    public MultiProbeWatcher(
        ILibraryManager library,
        IMediaSourceManager sources,
        MediaBrowser.Model.IO.IFileSystem fs,
        IApplicationPaths paths,
        ILogger<MultiProbeWatcher> logger)
    {
        _library = library;
        _sources = sources;
        _fs = fs;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>Wahr für gespiegelte Medien ohne Spuren; nur sie erhalten das Ticket.</summary>
    public static bool NeedsProbe(string? path, string mirrorRoot, int streams)
        => streams == 0
           && path != null
           && path.EndsWith(".strm", StringComparison.OrdinalIgnoreCase)
           && MultiMapping.InsideFolder(path, mirrorRoot);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _timer = new Timer(
            _ => _ = TickAsync(),
            null,
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(5));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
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
        // A wait time of zero tries to enter without waiting, so a tick that finds the gate taken
        // returns at once instead of queueing.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return; // Ein Lauf dauert bis zu PerRun mal drei Minuten; überlappende Läufe werden übersprungen.
        }

        try
        {
            var data = MultiStore.Read(_paths);
            var mirror = MultiCatalogStore.MirrorRoot(_paths);
            if (data.Unreadable || !data.Enabled || !Directory.Exists(mirror))
            {
                return;
            }

            var now = DateTime.UtcNow;
            var seen = data.LastCatalogRun ?? DateTime.MinValue;
            // The scan is skipped only while both hold: the wait has not run out, and the catalog
            // run time is unchanged. A new catalog run forces a scan at once.
            if (now < _nextScan && seen == _catalogSeen)
            {
                return; // Nichts umgebaut und die Wartezeit nicht um: nachschauen bringt nichts.
            }

            _catalogSeen = seen;

            var query = new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.Movie, BaseItemKind.Episode],
                Recursive = true,
                IsVirtualItem = false,
            };
            // Items already done, or failed within RetryAfter, are excluded before their streams
            // are queried, which saves a lookup per item.
            var items = _library.GetItemList(query)
                .Where(i => !_done.Contains(i.Id)
                            && !(_failed.TryGetValue(i.Id, out var failedAt) && now - failedAt < RetryAfter)
                            && i.Path is { } path
                            && path.EndsWith(".strm", StringComparison.OrdinalIgnoreCase)
                            && MultiMapping.InsideFolder(path, mirror))
                .ToList();

            // Höchstens PerRun Medien ohne Spuren vormerken; Medien mit Spuren gelten als erledigt.
            var work = new List<BaseItem>();
            foreach (var item in items)
            {
                // Stream counts are read for each item only until PerRun candidates are found.
                // Items after the break stay unchecked until a later run.
                if (NeedsProbe(item.Path, mirror, _sources.GetMediaStreams(item.Id).Count))
                {
                    work.Add(item);
                    if (work.Count >= PerRun)
                    {
                        break;
                    }
                }
                else
                {
                    _done.Add(item.Id);
                }
            }

            // Noch etwas ausgelassen: gleich den nächsten Lauf; sonst nach einer Stunde oder dem nächsten Abgleich.
            _nextScan = work.Count >= PerRun ? now : now.AddHours(1);
            foreach (var item in work)
            {
                await ProbeAsync(item).ConfigureAwait(false);
                // This delay uses the stop token, so stopping ends the loop here through
                // OperationCanceledException, which the catch ignores.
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
        finally
        {
            _gate.Release();
        }
    }

    private async Task ProbeAsync(BaseItem item)
    {
        // The linked token ends the probe after three minutes or when the service stops, whichever
        // comes first.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        limit.CancelAfter(TimeSpan.FromMinutes(3));

        var mediaKey = MediaKeyOf(item.Path);
        if (mediaKey != null)
        {
            // The ticket is granted before the refresh so the probe is allowed to read the stream,
            // and the finally block always releases it. Without a readable key there is no ticket.
            MultiStreamTickets.Shared.Grant(mediaKey, MultiStreamTickets.Probe, DateTime.UtcNow, MultiStreamTickets.ProbeLifetime);
        }

        try
        {
            await item.RefreshMetadata(
                new MetadataRefreshOptions(new DirectoryService(_fs))
                {
                    MetadataRefreshMode = MetadataRefreshMode.FullRefresh,
                    EnableRemoteContentProbe = true,
                },
                limit.Token).ConfigureAwait(false);

            // Weiterhin ohne Spuren: nach RetryAfter erneut versuchen.
            if (_sources.GetMediaStreams(item.Id).Count == 0)
            {
                _failed[item.Id] = DateTime.UtcNow;
            }
            else
            {
                _done.Add(item.Id);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException || !_stop.IsCancellationRequested)
        {
            // Fehler und Zeitüberschreitung vormerken; erneuter Versuch nach RetryAfter.
            _failed[item.Id] = DateTime.UtcNow;
            _logger.LogDebug(e, "Better-Jellyfin: {Name} konnte nicht untersucht werden", item.Name);
        }
        finally
        {
            if (mediaKey != null)
            {
                MultiStreamTickets.Shared.Release(mediaKey, MultiStreamTickets.Probe);
            }
        }
    }

    /// <summary>Medienkennung aus dem Inhalt einer .strm-Datei; null, wenn sie nicht lesbar ist.</summary>
    private static string? MediaKeyOf(string? path)
    {
        try
        {
            return path == null ? null : MultiStreamToken.MediaKeyOf(File.ReadAllText(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
