/*
 * Keeps the titles of mirrored movies and episodes equal to the title in the NFO file next to each
 * media file. A hosted watcher reacts to library add and update events for videos under the mirror
 * root. Three minutes after start it also runs one sweep over all non-virtual movies and episodes
 * there. Both paths go through FixAsync, which reads the NFO title, compares it with the item name
 * through MirrorTitles.Wanted and saves only on a difference. A shared set of item ids stops two
 * fixes of the same item from running at once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Jellyfin.Data.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Titel gespiegelter Einträge aus der NFO-Datei neben der Mediendatei bestimmen.
/// </summary>
public static class MirrorTitles
{
    /// <summary>
    /// Der Titel aus der NFO-Datei neben der Mediendatei.
    /// </summary>
    public static string? NfoTitle(string mediaPath)
    {
        // Path.ChangeExtension swaps the media extension, so Film.mkv is read as Film.nfo, and a
        // path without an extension just gets .nfo appended.
        var nfoPath = Path.ChangeExtension(mediaPath, ".nfo");
        if (!File.Exists(nfoPath))
        {
            return null;
        }

        try
        {
            // Only a direct title child of the root element counts; its text is trimmed, so a
            // title made only of whitespace becomes empty and is treated like a missing one.
            var title = XDocument.Load(nfoPath).Root?.Element("title")?.Value.Trim();
            return string.IsNullOrEmpty(title) ? null : title;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
        {
            // Unreadable or malformed NFO files count as having no title; any other exception type
            // still reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// Der Titel, der am gespiegelten Eintrag stehen soll — null, wo er schon stimmt oder kein Titel in der Datei steht.
    /// </summary>
    public static string? Wanted(string? current, string? nfoTitle)
        => nfoTitle is { Length: > 0 } want && !string.Equals(current, want, StringComparison.Ordinal)
            ? want
            : null;
}

/// <summary>
/// Setzt den Titel gespiegelter Einträge auf den Titel aus der NFO-Datei zurück.
/// </summary>
public sealed class MirrorTitleWatcher : IHostedService, IDisposable
{
    private readonly ILibraryManager _library;
    private readonly IApplicationPaths _paths;
    private readonly ILogger<MirrorTitleWatcher> _logger;
    /// <summary>
    /// Ids of items whose fix is running; the byte value is unused, and the dictionary serves only
    /// as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _busy = new();
    private Timer? _timer;

    public MirrorTitleWatcher(ILibraryManager library, IApplicationPaths paths, ILogger<MirrorTitleWatcher> logger)
    {
        _library = library;
        _paths = paths;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _library.ItemAdded += OnChanged;
        _library.ItemUpdated += OnChanged;
        // With an infinite period this timer fires once, after three minutes; its task is
        // discarded, so SweepAsync has to catch its own errors.
        _timer = new Timer(_ => _ = SweepAsync(), null, TimeSpan.FromMinutes(3), Timeout.InfiniteTimeSpan);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _library.ItemAdded -= OnChanged;
        _library.ItemUpdated -= OnChanged;
        // Only halts a pending sweep; the timer object itself is released in Dispose.
        _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        return Task.CompletedTask;
    }

    public void Dispose() => _timer?.Dispose();

    private string Root() => MultiCatalogStore.MirrorRoot(_paths);

    private void OnChanged(object? sender, ItemChangeEventArgs e)
    {
        // Extras, which have an ExtraType, are skipped, as are videos outside the mirror root;
        // this is the same filter the sweep uses.
        if (e.Item is Video video
            && !video.ExtraType.HasValue
            && MultiMapping.IsMirrored(video.Path, Root()))
        {
            // Runs on the thread pool so the library event handler returns at once.
            _ = Task.Run(() => FixAsync(video));
        }
    }

    private async Task FixAsync(Video video)
    {
        // If a fix for the same id is already running, from an event or the sweep, this call does
        // nothing.
        if (!_busy.TryAdd(video.Id, 0))
        {
            return;
        }

        try
        {
            // Stops when the NFO gives no usable title or the name already matches ordinally: name
            // "Film" and NFO title "Film" yield null.
            if (MirrorTitles.Wanted(video.Name, MirrorTitles.NfoTitle(video.Path)) is not { } want)
            {
                return;
            }

            _logger.LogInformation("Better-Jellyfin: Titel „{Old}“ eines gespiegelten Eintrags auf „{New}“ zurückgesetzt (eingebetteter Titel der Datei)", video.Name, want);
            video.Name = want;
            video.SortName = null;
            // CancellationToken.None lets the save finish even while the host is stopping.
            await video.UpdateToRepositoryAsync(ItemUpdateType.MetadataEdit, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Failures are logged only at debug level, and the finally block still frees the id.
            _logger.LogDebug(e, "Better-Jellyfin: Titel eines gespiegelten Eintrags konnte nicht gesetzt werden");
        }
        finally
        {
            // Freeing the id lets later events or the sweep fix the item again.
            _busy.TryRemove(video.Id, out _);
        }
    }

    private async Task SweepAsync()
    {
        try
        {
            var root = Root();
            // Covers all non-virtual movies and episodes, found recursively. Afterwards only
            // videos without an extra type under the mirror root are kept, matching the event
            // filter.
            var videos = _library.GetItemList(new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { BaseItemKind.Movie, BaseItemKind.Episode },
                    Recursive = true,
                    IsVirtualItem = false,
                    DtoOptions = new DtoOptions(false)
                })
                .OfType<Video>()
                .Where(v => v.ExtraType is null && MultiMapping.IsMirrored(v.Path, root))
                .ToList();

            foreach (var video in videos)
            {
                // Each fix is awaited before the next starts, so items are handled one at a time,
                // and an item that an event is fixing is skipped.
                await FixAsync(video).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            // Logged at debug level only, because the timer discards this task and a thrown error
            // would go unobserved.
            _logger.LogDebug(e, "Better-Jellyfin: Titel gespiegelter Einträge konnten nicht geprüft werden");
        }
    }
}
