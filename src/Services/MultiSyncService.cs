/*
 * Carries watch-state changes between paired instances. Local user-data saves and hide toggles
 * become sync records through the engine, and those records are queued for each paired instance. A
 * delayed background run sends them in batches. Incoming batches are checked against the sender's
 * direction and the shadow user's rights, merged by the engine, forwarded to the other instances
 * and applied to the mapped local user. All engine access happens under one lock. A dirty flag
 * decides when the engine data is written back to the JSON file, and records whose item can't be
 * found yet stay pending until the tick retries them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Logging;

#pragma warning disable CA5351, CA1515, CA1861

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Der Abgleich nach dem Fanout. Die Engine ist reine Logik und steht an ihrem eigenen Ort; dieser Dienst
/// ist der Laufzeitteil: er nimmt die Schreibvorgänge der Sehliste entgegen, stellt sie allen gekoppelten
/// Instanzen zu und wendet das Eintreffende auf die Rechte des lokalen Gastes an.
/// </summary>
public sealed partial class MultiSyncService
{
    /// <summary>
    /// The path RunAsync posts each batch to on the paired instance.
    /// </summary>
    public const string SyncPath = "/BetterJellyfin/Multi/Peer/Sync";
    /// <summary>
    /// One run sends at most BatchSize × MaxBatchesPerRun records per instance, so 100 × 40 = 4000;
    /// anything beyond that waits for a later run.
    /// </summary>
    private const int BatchSize = 100;
    private const int MaxBatchesPerRun = 40;
    /// <summary>
    /// The delay before a kicked run starts, so that changes arriving within these 20 seconds share
    /// one run.
    /// </summary>
    private const int KickSeconds = 20;

    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// Only these save reasons are captured. Import, which ApplyLocally uses, is not among them, so
    /// applying a received record does not capture it again.
    /// </summary>
    private static readonly MediaBrowser.Model.Entities.UserDataSaveReason[] Watched =
    {
        MediaBrowser.Model.Entities.UserDataSaveReason.PlaybackFinished,
        MediaBrowser.Model.Entities.UserDataSaveReason.TogglePlayed,
        MediaBrowser.Model.Entities.UserDataSaveReason.PlaybackProgress,
        MediaBrowser.Model.Entities.UserDataSaveReason.UpdateUserRating
    };

    private readonly IApplicationPaths _paths;
    private readonly IUserDataManager _userData;
    private readonly IUserManager _users;
    private readonly ILibraryManager _library;
    private readonly MultiCatalogService _catalog;
    private readonly ILogger<MultiSyncService> _logger;
    private readonly MultiSyncEngine _engine;
    /// <summary>
    /// _gate guards the engine, the dirty flag and the item index, while _running lets only one
    /// send run proceed at a time.
    /// </summary>
    private readonly object _gate = new();
    private readonly SemaphoreSlim _running = new(1, 1);
    /// <summary>
    /// A cached catalog index from mapping keys to local item ids, which Items rebuilds once it is
    /// older than ten minutes.
    /// </summary>
    private Dictionary<string, Guid> _index;
    private DateTime _indexAt;
    private bool _dirty;
    /// <summary>
    /// Holds 1 while a delayed run is scheduled and 0 otherwise; it is only switched with
    /// Interlocked.
    /// </summary>
    private int _kicked;

    public MultiSyncService(IApplicationPaths paths, IUserDataManager userData, IUserManager users,
        ILibraryManager library, MultiCatalogService catalog, ILogger<MultiSyncService> logger)
    {
        _paths = paths;
        _userData = userData;
        _users = users;
        _library = library;
        _catalog = catalog;
        _logger = logger;
        // The engine is built from the persisted data before the handler is subscribed, so every
        // captured save lands on loaded state.
        _engine = new MultiSyncEngine(Load());
        _userData.UserDataSaved += OnSaved;
    }

    private string FileOf() => Path.Combine(_paths.PluginConfigurationsPath, "BetterJellyfin", "multi-sync.json");

    /// <summary>
    /// Returns empty data when the file is missing or deserializes to null. Only JSON errors are
    /// caught here, so other IO errors leave the constructor.
    /// </summary>
    private MultiSyncData Load()
    {
        try
        {
            var file = FileOf();
            return File.Exists(file)
                ? JsonSerializer.Deserialize<MultiSyncData>(File.ReadAllText(file), Json) ?? new MultiSyncData()
                : new MultiSyncData();
        }
        catch (JsonException e)
        {
            // Eine unlesbare Datei wird beiseitegelegt und durch leere Daten ersetzt.
            _logger.LogWarning(e, "Better-Jellyfin: Sync-Daten unlesbar, sie werden beiseitegelegt");
            var file = FileOf();
            // Overwrites any earlier .defekt copy.
            File.Move(file, file + ".defekt", true);
            return new MultiSyncData();
        }
    }

    /// <summary>
    /// Writes to a temp file and then replaces the target with a move, so the file holds either the
    /// old or the new content. The dirty flag is cleared only after the move succeeds.
    /// </summary>
    private void SaveIfDirty()
    {
        lock (_gate)
        {
            // Während der Deinstallation wird nichts mehr geschrieben.
            if (Uninstaller.Running) return;
            if (!_dirty) return;
            var file = FileOf();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(_engine.Data, Json));
            File.Move(file + ".tmp", file, true);
            _dirty = false;
        }
    }

    // ---------------------------------------------------------------- Erfassen

    private void OnSaved(object sender, UserDataSaveEventArgs e)
    {
        if (!Watched.Contains(e.SaveReason)) return;
        // A cheap check before the full store is read.
        if (!MultiStore.MayHaveShadows(_paths)) return;
        try
        {
            Capture(e);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogWarning(ex, "Better-Jellyfin: Änderung konnte nicht vorgemerkt werden");
        }
    }

    /// <summary>
    /// Turns one save into records. The local user must map to an allowed shadow, and the item must
    /// yield at least one mapping key. Each area that fits the save reason and the shadow's rights
    /// gives one record under the shadow's central id, queued for every paired instance that may
    /// receive that area.
    /// </summary>
    private void Capture(UserDataSaveEventArgs e)
    {
        var local = e.UserId.ToString("N");
        var data = MultiStore.Read(_paths);
        if (data.Unreadable || !data.Enabled || data.Mode == "backbone") return;
        var shadow = data.Shadows.Find(s => s.LocalId == local && s.Allowed);
        if (shadow is null) return;
        var item = e.Item;
        var described = MultiCatalogService.Describe(item);
        if (described is null) return;
        var keys = MultiMapping.Keys(described);
        if (keys.Count == 0) return;

        var now = DateTime.UtcNow;
        var changed = false;
        lock (_gate)
        {
            // Progress is considered for every watched reason, the other areas only for
            // UpdateUserRating. For example, a TogglePlayed save gives at most a progress record,
            // even when the shadow holds the favorites right.
            foreach (var area in MultiSyncEngine.Areas.Where(a =>
                (a == "progress" || e.SaveReason == MediaBrowser.Model.Entities.UserDataSaveReason.UpdateUserRating)
                    && shadow.Permissions.Contains(MultiAccess.RightOfArea(a), StringComparer.Ordinal)))
            {
                var ev = new MultiSyncEvent
                {
                    UserId = shadow.CentralId,
                    Keys = keys,
                    Area = area,
                    Position = e.UserData.PlaybackPositionTicks,
                    Played = e.UserData.Played,
                    LastPlayed = e.UserData.LastPlayedDate,
                    Favorite = e.UserData.IsFavorite
                };
                var record = _engine.LocalChange(ev, now, data.InstanceId);
                // When the engine returns no record for this change, nothing is queued.
                if (record is null) continue;
                foreach (var inst in data.Instances.Where(i => i.Paired && MultiSyncEngine.CanSend(i, area)))
                    _engine.Enqueue(inst.Id, record);
                changed = true;
            }
            _dirty |= changed;
        }

        // Capture does not save; the delayed run writes the data in its finally block.
        if (changed) Kick();
    }

    // -------------------------------------------------------------- Ausgeblendet

    /// <summary>
    /// Die Schlüssel, unter denen ein ausgeblendeter Eintrag versendet wird: bei Serien die Kennungen der
    /// Anbieter, bei Filmen die Schlüssel aus MultiMapping.
    /// </summary>
    public static List<string> HiddenKeys(MediaBrowser.Controller.Entities.BaseItem item)
    {
        // Series keys are built only from provider ids that pass these checks: IMDb must start
        // with tt, and TMDb or TVDb must be all ASCII digits. For example, Tmdb 1399 gives
        // series/tmdb:1399.
        if (item is Series series)
        {
            var looked = new List<string>();
            var imdb = series.GetProviderId(MetadataProvider.Imdb);
            if (!string.IsNullOrEmpty(imdb) && imdb.StartsWith("tt", StringComparison.Ordinal))
                looked.Add("series/imdb:" + imdb);
            // Tmdb und Tvdb zählen nur als reine Ziffernfolge.
            foreach (var name in new[] { "Tmdb", "Tvdb" })
            {
                var id = series.GetProviderId(name);
                if (!string.IsNullOrEmpty(id) && id.All(char.IsAsciiDigit))
                    looked.Add("series/" + name.ToLowerInvariant() + ":" + id);
            }
            // Keys longer than 40 characters are dropped, and at most six are kept.
            return looked.Where(k => k.Length <= 40).Take(6).ToList();
        }
        var mapped = MultiCatalogService.Describe(item);
        // Any other item yields keys only when it is described as a movie; otherwise the empty
        // list makes ResumeChanged skip it.
        return mapped?.Type == "movie" ? MultiMapping.Keys(mapped) : new List<string>();
    }

    /// <summary>
    /// Nimmt lokale Änderungen am Ausblenden entgegen und merkt sie für die gekoppelten Instanzen vor.
    /// </summary>
    public void ResumeChanged(Guid localUser, IReadOnlyList<(Guid Id, bool Hidden)> changes)
    {
        if (changes.Count == 0 || !MultiStore.MayHaveShadows(_paths)) return;
        var data = MultiStore.Read(_paths);
        if (data.Unreadable || !data.Enabled || data.Mode == "backbone") return;
        var local = localUser.ToString("N");
        var shadow = data.Shadows.Find(s => s.LocalId == local && s.Allowed);
        // Hidden changes are gated by the progress right, while sending is checked against the
        // hidden area.
        if (shadow is null || !shadow.Permissions.Contains(MultiAccess.RightOfArea("progress"), StringComparer.Ordinal)) return;
        var now = DateTime.UtcNow;
        var changed = false;
        lock (_gate)
        {
            foreach (var (id, hidden) in changes)
            {
                var item = _library.GetItemById(id);
                if (item is null) continue;
                var keys = HiddenKeys(item);
                if (keys is null || keys.Count == 0) continue;
                // The hidden state travels in the event's Played field, and ApplyLocally reads it
                // from there.
                var ev = new MultiSyncEvent { UserId = shadow.CentralId, Keys = keys, Area = "hidden", Played = hidden };
                var record = _engine.LocalChange(ev, now, data.InstanceId);
                if (record is null) continue;
                foreach (var inst in data.Instances.Where(i => i.Paired && MultiSyncEngine.CanSend(i, "hidden")))
                    _engine.Enqueue(inst.Id, record);
                changed = true;
            }
            _dirty |= changed;
        }
        if (changed)
        {
            // Unlike Capture, this saves at once before kicking the run.
            SaveIfDirty();
            Kick();
        }
    }

    /// <summary>
    /// Resolves received hidden keys to a local item, and the first key that matches wins. Movie
    /// keys go through the identity index; series keys are parsed and looked up by provider id. A
    /// null result leaves the record pending.
    /// </summary>
    private BaseItem FindHidden(IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            if (key.StartsWith("movie/", StringComparison.Ordinal))
            {
                if (!Items().TryGetValue(key, out var local)) continue;
                if (_library.GetItemById(local) is { } found) return found;
                continue;
            }
            var match = HiddenKeyRule().Match(key);
            if (!match.Success) continue;
            // Group 1 names the provider. By the pattern, anything other than imdb or tmdb can
            // only be tvdb.
            var name = match.Groups[1].Value switch
            {
                "imdb" => MetadataProvider.Imdb.ToString(),
                "tmdb" => MetadataProvider.Tmdb.ToString(),
                _ => MetadataProvider.Tvdb.ToString()
            };
            if (_library.GetItemList(new MediaBrowser.Controller.Entities.InternalItemsQuery
            {
                IncludeItemTypes = new[] { Jellyfin.Data.Enums.BaseItemKind.Series },
                Recursive = true,
                HasAnyProviderId = new Dictionary<string, string> { [name] = match.Groups[2].Value }
            }).FirstOrDefault() is { } series)
                return series;
        }
        return null;
    }

    // Genau das Format, das HiddenKeys für Serien schreibt.
    [System.Text.RegularExpressions.GeneratedRegex(@"^series/(imdb|tmdb|tvdb):(tt\d{1,12}|\d{1,12})$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex HiddenKeyRule();

    // ----------------------------------------------------------------- Versenden

    private void Kick()
    {
        // Only the first caller schedules a run; later callers return while that run is pending.
        if (Interlocked.Exchange(ref _kicked, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(KickSeconds)).ConfigureAwait(false);
                // The flag is cleared before the run starts, so changes made during the run
                // schedule another one.
                Interlocked.Exchange(ref _kicked, 0);
                // If another run holds _running, this call returns at once.
                await RunAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _logger.LogWarning(ex, "Better-Jellyfin: Abgleich fehlgeschlagen");
            }
        });
    }

    // ----------------------------------------------------------------- Empfangen

    public (int, int) Receive(MultiInstance sender, IReadOnlyList<MultiSyncEvent> events)
    {
        var data = MultiStore.Read(_paths);
        var now = DateTime.UtcNow;
        var applied = new List<MultiSyncRecord>();
        var rejected = 0;
        lock (_gate)
        {
            foreach (var e in events)
            {
                if (!MultiSyncEngine.CanReceive(sender, e.Area)
                    || !data.Shadows.Exists(s => s.CentralId == e.UserId && s.Allowed
                        && s.Permissions.Contains(MultiAccess.RightOfArea(e.Area), StringComparer.Ordinal)))
                {
                    rejected++;
                    continue;
                }
                var result = _engine.Merge(e, now);
                // Conflicts are audited whatever the outcome.
                if (result.Conflict) MultiAudit.Add("sync.conflict", sender.Domain, "Peer/Sync", "ok", e.Area);
                if (result.Outcome == MultiSyncOutcome.Invalid)
                {
                    rejected++;
                }
                else if (result.Outcome == MultiSyncOutcome.Applied && result.Record is not null)
                {
                    applied.Add(result.Record);
                    // Forwarding skips the sender and the record's origin, so a change is not sent
                    // back to where it came from.
                    foreach (var inst in data.Instances.Where(i => i.Paired && i.Id != sender.Id && i.Id != e.Origin && MultiSyncEngine.CanSend(i, e.Area)))
                        _engine.Enqueue(inst.Id, result.Record);
                }
            }
            _dirty |= applied.Count > 0;
        }
        // Records are applied outside the lock. Those still unresolved are marked pending and
        // saved together with the rest.
        applied.ForEach(r => ApplyLocally(r, data));
        SaveIfDirty();
        if (applied.Count > 0) Kick();
        return (applied.Count, rejected);
    }

    private Dictionary<string, Guid> Items()
    {
        lock (_gate)
        {
            // The index is rebuilt when it is missing or older than ten minutes. The dictionary
            // itself is returned, and callers only read it.
            if (_index is null || _indexAt < DateTime.UtcNow.AddMinutes(-10))
            {
                _index = _catalog.IdentityIndex();
                _indexAt = DateTime.UtcNow;
            }
            return _index;
        }
    }

    /// <summary>
    /// Writes a received record into the mapped local user's data. Without an allowed shadow or a
    /// local user it returns and leaves Pending unchanged. A missing item or missing user data
    /// marks the record pending for TickAsync.
    /// </summary>
    private void ApplyLocally(MultiSyncRecord r, MultiData data)
    {
        var shadow = data.Shadows.Find(s => s.CentralId == r.UserId && s.Allowed);
        var user = shadow is not null && Guid.TryParse(shadow.LocalId, out var localId) ? _users.GetUserById(localId) : null;
        if (user is null) return;

        if (r.Area == "hidden")
        {
            var hiddenItem = FindHidden(r.Keys);
            if (hiddenItem is null)
            {
                r.Pending = true;
                return;
            }
            ResumeHiddenStore.Set(_paths, user.Id, hiddenItem.Id, r.Played, r.UpdatedAt);
            r.Pending = false;
            return;
        }

        var index = Items();
        var id = r.Keys
            .Select(k => index.TryGetValue(k, out var found) ? found : Guid.Empty)
            .FirstOrDefault(g => g != Guid.Empty);
        var item = id == Guid.Empty ? null : _library.GetItemById(id);
        if (item is null)
        {
            r.Pending = true;
            return;
        }
        var userData = _userData.GetUserData(user, item);
        if (userData is null)
        {
            r.Pending = true;
            return;
        }

        if (r.Area == "favorites")
        {
            userData.IsFavorite = r.Favorite;
        }
        else
        {
            // The play count rises only when the item changes from unplayed to played.
            if (r.Played && !userData.Played) userData.PlayCount++;
            userData.Played = r.Played;
            // The position is capped at the runtime when the runtime is known. For example,
            // position 9000 on a runtime of 6000 ticks stores 6000.
            userData.PlaybackPositionTicks = item.RunTimeTicks is > 0
                ? Math.Min(r.Position, item.RunTimeTicks.Value)
                : r.Position;
            // A null LastPlayed keeps the existing date.
            userData.LastPlayedDate = r.LastPlayed ?? userData.LastPlayedDate;
        }
        // Saving with Import keeps OnSaved from capturing this write again.
        _userData.SaveUserData(user, item, userData, MediaBrowser.Model.Entities.UserDataSaveReason.Import, CancellationToken.None);
        r.Pending = false;
    }

    /// <summary>
    /// Wendet zurückgestellte Einträge erneut an und versendet danach die Warteschlangen.
    /// </summary>
    public async Task TickAsync(CancellationToken token)
    {
        var data = MultiStore.Read(_paths);
        if (data.Unreadable || !data.Enabled || data.Mode == "backbone") return;
        List<MultiSyncRecord> pending;
        lock (_gate)
        {
            // Pending records are collected under the lock and applied outside it; ApplyLocally
            // updates those same record objects.
            pending = _engine.Data.Records.Where(r => r.Pending).ToList();
        }
        if (pending.Count > 0)
        {
            pending.ForEach(r => ApplyLocally(r, data));
            lock (_gate)
            {
                // The data is marked dirty whether or not any pending record was resolved.
                _dirty = true;
            }
        }
        await RunAsync(token).ConfigureAwait(false);
    }

    public async Task RunAsync(CancellationToken token)
    {
        // With a zero timeout, a run already in progress turns this call into a no-op.
        if (!await _running.WaitAsync(0, token).ConfigureAwait(false)) return;
        try
        {
            var data = MultiStore.Read(_paths);
            // Unlike capture and receive, backbone mode still sends queued records.
            if (data.Unreadable || !data.Enabled) return;
            foreach (var inst in data.Instances.Where(i => i.Paired && i.Enabled && !i.Revoked))
            {
                for (var round = 0; round < MaxBatchesPerRun; round++)
                {
                    List<MultiSyncRecord> batch;
                    lock (_gate)
                    {
                        if (!MultiSyncEngine.Due(_engine.Peer(inst.Id), DateTime.UtcNow)) break;
                        // Records whose area this instance may not receive are left out of the
                        // batch, so sent and Ack cover only the filtered records.
                        batch = _engine.Batch(inst.Id, BatchSize).Where(r => MultiSyncEngine.CanSend(inst, r.Area)).ToList();
                        if (batch.Count == 0) break;
                    }
                    // Ack receives each record's id and UpdatedAt as they were read before the
                    // request.
                    var sent = batch.Select(r => (r.Id, r.UpdatedAt)).ToList();
                    var items = batch.Select(Wire).ToList();
                    var body = JsonSerializer.Serialize(items, Json);
                    var res = await MultiClient.SendAsync(_paths, data, inst, HttpMethod.Post, SyncPath, body, token).ConfigureAwait(false);
                    lock (_gate)
                    {
                        if (res.Ok) _engine.Ack(inst.Id, sent, DateTime.UtcNow);
                        else
                        {
                            // Nur das erste Scheitern einer Reihe kommt ins Protokoll.
                            var first = _engine.Peer(inst.Id).Attempts == 0;
                            _engine.Fail(inst.Id, res.Error, DateTime.UtcNow);
                            if (first) MultiAudit.Add("sync.failed", inst.Domain, "Peer/Sync", "fehler", res.Error);
                        }
                        _dirty = true;
                    }
                    // A failure ends the rounds for this instance; the other instances are still
                    // tried.
                    if (!res.Ok) break;
                }
            }
        }
        finally
        {
            // Saves even after an exception or cancellation, then frees the run slot.
            SaveIfDirty();
            _running.Release();
        }
    }

    /// <summary>
    /// Copies a record into the wire event. Unlike the events Capture builds, it also carries
    /// UpdatedAt, BaseAt and Origin.
    /// </summary>
    private static MultiSyncEvent Wire(MultiSyncRecord r) => new()
    {
        UserId = r.UserId,
        Keys = r.Keys,
        Area = r.Area,
        Position = r.Position,
        Played = r.Played,
        LastPlayed = r.LastPlayed,
        Favorite = r.Favorite,
        UpdatedAt = r.UpdatedAt,
        BaseAt = r.BaseAt,
        Origin = r.Origin
    };

    /// <summary>
    /// Stellt bei neu freigegebenen Richtungen den Bestand einmal in die Warteschlange der Instanz.
    /// </summary>
    public void DirectionChanged(string instance, IEnumerable<string> newlyOut)
    {
        // The data is saved at once, but nothing is sent before the next run because no kick
        // happens here.
        lock (_gate)
        {
            _engine.EnqueueAll(instance, newlyOut);
            _dirty = true;
        }
        SaveIfDirty();
    }

    // ----------------------------------------------------------- für die Verwaltung

    public object Status(MultiData data)
    {
        // Pending records are reported as conflicts. The 30 newest conflict entries are listed
        // newest first, with instance ids turned into names.
        lock (_gate)
        {
            return new
            {
                areas = MultiSyncEngine.Areas,
                records = _engine.Data.Records.Count,
                conflicts = _engine.Data.Records.Count(r => r.Pending),
                recent = _engine.Data.Conflicts.AsEnumerable().Reverse().Take(30).Select(c => new
                {
                    at = c.At,
                    area = c.Area,
                    key = c.Key,
                    winner = NameOf(data, c.Winner),
                    loser = NameOf(data, c.Loser)
                }).ToList(),
                queues = data.Instances.Where(i => i.Paired).Select(i =>
                {
                    var peer = _engine.Peer(i.Id);
                    return new
                    {
                        id = i.Id,
                        name = i.Name,
                        @out = MultiSyncEngine.Areas.ToDictionary(a => a, a => i.Sync.GetValueOrDefault(a, "none")),
                        waiting = peer.Outbox.Count,
                        lastOk = peer.LastOk,
                        lastError = peer.LastError,
                        nextAttempt = peer.NextAttempt
                    };
                }).ToList()
            };
        }
    }

    /// <summary>
    /// The own id maps to the local label, and unknown ids fall back to the raw id.
    /// </summary>
    private static string NameOf(MultiData data, string id) =>
        id == data.InstanceId ? "diese Instanz" : data.Instances.Find(i => i.Id == id)?.Name ?? id;
}
