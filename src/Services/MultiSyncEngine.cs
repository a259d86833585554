using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// One incoming change and its effect on the ledger.
/// </summary>
/// <param name="Outcome">Outcome.</param>
/// <param name="Conflict">Conflict.</param>
/// <param name="Record">Record.</param>
public sealed record MultiSyncResult(
    MultiSyncOutcome Outcome,
    bool Conflict,
    MultiSyncRecord? Record);

/// <summary>
/// Pure sync decisions. No IO, clock, Jellyfin or network dependency.
/// </summary>
public partial class MultiSyncEngine
{
    /// <summary>
    /// All configurable areas.
    /// </summary>
    public static readonly string[] AllAreas = ["progress", "favorites", "hidden"];

    /// <summary>Public areas.</summary>
    public static readonly string[] Areas = ["progress", "favorites"];

    /// <summary>Directions.</summary>
    public static readonly string[] Directions = ["none", "in", "out", "both"];

    /// <summary>Progress area.</summary>
    public const string Progress = "progress";

    /// <summary>Favorites area.</summary>
    public const string Favorites = "favorites";

    /// <summary>Hidden area.</summary>
    public const string Hidden = "hidden";

    /// <summary>
    /// Bounded number of durable conflict notices.
    /// </summary>
    public const int MaxConflicts = 100;

    /// <summary>
    /// Maximum future peer timestamp accepted.
    /// </summary>
    public const int MaxFutureMinutes = 5;

    /// <summary>
    /// Maximum peer retry delay.
    /// </summary>
    public const int MaxBackoffMinutes = 60;

    private readonly Dictionary<string, MultiSyncRecord> _alias = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates an engine over a json data object.
    /// </summary>
    /// <param name="data">Persistent data.</param>
    public MultiSyncEngine(MultiSyncData data)
    {
        Data = data;
        // Builds the key alias index from persisted records; it is kept in memory only and rebuilt
        // on each construction.
        data.Records.ForEach(Index);
    }

    /// <summary>
    /// Persistent state.
    /// </summary>
    public MultiSyncData Data { get; }

    /// <summary>
    /// Checks direction for sending an area to a peer.
    /// </summary>
    /// <param name="inst">Peer instance.</param>
    /// <param name="area">Area.</param>
    /// <returns>True if sending is allowed.</returns>
    public static bool CanSend(MultiInstance inst, string area)
    {
        // Hidden has no direction setting of its own and follows the progress direction. A missing
        // area gives null, which allows neither direction.
        var mode = inst.Sync.GetValueOrDefault(area == Hidden ? Progress : area);
        return mode is "out" or "both";
    }

    /// <summary>
    /// Checks direction for receiving an area from a peer.
    /// </summary>
    /// <param name="inst">Peer instance.</param>
    /// <param name="area">Area.</param>
    /// <returns>True if receiving is allowed.</returns>
    public static bool CanReceive(MultiInstance inst, string area)
    {
        var mode = inst.Sync.GetValueOrDefault(area == Hidden ? Progress : area);
        return mode is "in" or "both";
    }

    /// <summary>
    /// Deterministic bounded peer retry delay.
    /// </summary>
    /// <param name="attempts">Consecutive failures.</param>
    /// <returns>Delay.</returns>
    public static TimeSpan Backoff(int attempts)
    {
        // Grows as 2^attempts minutes, capped at MaxBackoffMinutes: attempts 1..5 give 2, 4, 8,
        // 16, 32 minutes, 6 and above give 60. The clamp keeps Math.Pow small for large counts;
        // zero or negative attempts give 1 minute.
        return TimeSpan.FromMinutes(Math.Min(MaxBackoffMinutes, Math.Pow(2, Math.Clamp(attempts, 0, 10))));
    }

    /// <summary>
    /// Checks a peer event contract without network or storage side effects.
    /// </summary>
    /// <param name="e">Peer event.</param>
    /// <param name="now">Reference time.</param>
    /// <returns>True for protocol-safe content.</returns>
    public static bool Valid(MultiSyncEvent e, DateTime now)
    {
        // Rejects unknown areas, malformed ids, 0 or more than 6 keys, negative positions, and
        // timestamps not after the Unix epoch or more than MaxFutureMinutes ahead of now, so a
        // skewed peer clock cannot win every later merge.
        return Array.IndexOf(AllAreas, e.Area) >= 0 && UserRule().IsMatch(e.UserId)
            && e.Keys.Count is >= 1 and <= 6 && e.Keys.TrueForAll(k => KeyRule().IsMatch(k))
            && e.Position >= 0 && UserRule().IsMatch(e.Origin)
            && e.UpdatedAt > DateTime.UnixEpoch && e.UpdatedAt <= now.AddMinutes(MaxFutureMinutes);
    }

    /// <summary>
    /// Applies a locally observed state transition.
    /// </summary>
    /// <param name="change">Observed change (its Origin is overwritten).</param>
    /// <param name="now">Current time.</param>
    /// <param name="self">Local instance id.</param>
    /// <returns>The changed record, or null if the value is unchanged.</returns>
    public MultiSyncRecord? LocalChange(MultiSyncEvent change, DateTime now, string self)
    {
        var old = Find(change.UserId, change.Area, change.Keys);
        // An unchanged value produces no record version, so nothing gets queued or sent to peers.
        if (old != null && SameValue(old, change))
        {
            return null;
        }

        change.Origin = self;
        // BaseAt records which version this edit replaced; peers compare it with their own
        // UpdatedAt to detect conflicting writes.
        change.BaseAt = old?.UpdatedAt;
        // Timestamps must strictly increase per record so peers see this edit as newer; if the
        // stored time is at or after now (clock went back), it is bumped by one tick instead.
        change.UpdatedAt = old != null && old.UpdatedAt >= now ? old.UpdatedAt.AddTicks(1) : now;
        if (old == null)
        {
            old = new MultiSyncRecord
            {
                UserId = change.UserId, Area = change.Area,
                Keys = [],
            };
            Data.Records.Add(old);
        }

        Copy(change, old);
        old.Pending = false;
        AddKeys(old, change.Keys);
        return old;
    }

    /// <summary>
    /// Deterministically merges one incoming change into the ledger.
    /// </summary>
    /// <param name="incoming">Incoming event.</param>
    /// <param name="now">Reference time.</param>
    /// <returns>The outcome.</returns>
    public MultiSyncResult Merge(MultiSyncEvent incoming, DateTime now)
    {
        if (!Valid(incoming, now))
        {
            return new MultiSyncResult(MultiSyncOutcome.Invalid, false, null);
        }

        var old = Find(incoming.UserId, incoming.Area, incoming.Keys);
        if (old == null)
        {
            old = new MultiSyncRecord
            {
                UserId = incoming.UserId,
                Area = incoming.Area,
                Keys = [],
            };
            Copy(incoming, old);
            Data.Records.Add(old);
            AddKeys(old, incoming.Keys);
            return new MultiSyncResult(MultiSyncOutcome.Applied, false, old);
        }

        // Keys are merged before the duplicate and stale checks, so even a losing event adds its
        // alternative ids to the record's alias index.
        AddKeys(old, incoming.Keys);
        if (incoming.UpdatedAt == old.UpdatedAt && incoming.Origin == old.Origin)
        {
            return new MultiSyncResult(MultiSyncOutcome.Duplicate, false, old);
        }

        // A conflict means a different origin wrote without having seen the current version: its
        // BaseAt does not match what this ledger holds. Changes from the same origin are treated
        // as its own sequence and never conflict.
        var conflict = incoming.Origin != old.Origin && incoming.BaseAt != old.UpdatedAt;
        // Newer timestamp wins; on an exact tie the ordinally greater origin wins, so every
        // instance picks the same winner regardless of arrival order.
        var winner = incoming.UpdatedAt > old.UpdatedAt || (incoming.UpdatedAt == old.UpdatedAt
            && string.CompareOrdinal(incoming.Origin, old.Origin) > 0);
        // Concurrent edits that reached the same value are not recorded, so the bounded history
        // holds only real disagreements.
        if (conflict && !SameValue(incoming, old))
        {
            Note(new MultiSyncConflict
            {
                At = now,
                UserId = incoming.UserId,
                Key = old.Keys[0],
                Area = incoming.Area,
                Winner = winner ? incoming.Origin : old.Origin,
                Loser = winner ? old.Origin : incoming.Origin,
            });
        }

        if (!winner)
        {
            return new MultiSyncResult(MultiSyncOutcome.Stale, conflict, old);
        }

        Copy(incoming, old);
        return new MultiSyncResult(MultiSyncOutcome.Applied, conflict, old);
    }

    /// <summary>
    /// Appends and enforces bounded conflict history.
    /// </summary>
    /// <param name="conflict">Conflict.</param>
    private void Note(MultiSyncConflict conflict)
    {
        Data.Conflicts.Add(conflict);
        if (Data.Conflicts.Count > MaxConflicts)
        {
            // Drops the oldest entries so at most MaxConflicts notices are kept.
            Data.Conflicts.RemoveRange(0, Data.Conflicts.Count - MaxConflicts);
        }
    }

    /// <summary>
    /// Gets or creates peer state. Caller persists.
    /// </summary>
    /// <param name="instance">Instance id.</param>
    /// <returns>Peer.</returns>
    public MultiSyncPeer Peer(string instance)
    {
        if (!Data.Peers.TryGetValue(instance, out var peer))
        {
            peer = new MultiSyncPeer();
            Data.Peers[instance] = peer;
        }

        return peer;
    }

    /// <summary>
    /// Queues a specific record version for a peer.
    /// </summary>
    /// <param name="instance">Peer/instance id.</param>
    /// <param name="record">Record.</param>
    public void Enqueue(string instance, MultiSyncRecord record)
    {
        // Keyed by record id, so queueing again replaces the version and a record is sent once per
        // batch, at its latest state.
        Peer(instance).Outbox[record.Id] = record.UpdatedAt;
    }

    /// <summary>
    /// Queues all records in the selected Area.
    /// </summary>
    /// <param name="instance">Peer/instance id.</param>
    /// <param name="areas">Selected areas.</param>
    public void EnqueueAll(string instance, IEnumerable<string> areas)
    {
        // Area Progress transports both progress and hidden; hidden remains a separate semantic area.
        var wanted = areas.ToHashSet(StringComparer.Ordinal);
        if (wanted.Contains(Progress))
        {
            // Selecting progress also queues hidden records, since hidden is sent under the
            // progress direction.
            wanted.Add(Hidden);
        }

        Data.Records.Where(r => wanted.Contains(r.Area)).ToList().ForEach(r => Enqueue(instance, r));
    }

    /// <summary>
    /// Takes a bounded batch without removing it (removed on ack).
    /// </summary>
    /// <param name="instance">Peer/instance id.</param>
    /// <param name="max">Maximum events.</param>
    /// <returns>Record versions in insertion order.</returns>
    public List<MultiSyncRecord> Batch(string instance, int max)
    {
        var outbox = Peer(instance).Outbox;
        var byId = Data.Records.ToDictionary(r => r.Id, StringComparer.Ordinal);
        // Outbox ids with no matching record are dropped first so the lookup below cannot fail on
        // them.
        foreach (var id in outbox.Keys.Where(id => !byId.ContainsKey(id)).ToList())
        {
            outbox.Remove(id);
        }

        // Returns the current record state, which may be newer than the queued version; callers
        // should ack with the versions they actually sent.
        return [.. outbox.Keys.Take(max).Select(id => byId[id])];
    }

    /// <summary>
    /// Acknowledges a peer that accepted all events in a batch.
    /// </summary>
    /// <param name="instance">Peer/instance id.</param>
    /// <param name="sent">Record ids with the versions included in the batch.</param>
    /// <param name="now">Current time.</param>
    public void Ack(string instance, IEnumerable<(string Id, DateTime Version)> sent, DateTime now)
    {
        var p = Peer(instance);
        foreach (var (id, version) in sent)
        {
            // Only removed when the acknowledged version is still the queued one; a record changed
            // while the batch was in flight stays queued for its newer version.
            if (p.Outbox.TryGetValue(id, out var current) && current == version)
            {
                p.Outbox.Remove(id);
            }
        }

        // Success resets the failure state, so the next failure starts the backoff over at 2
        // minutes.
        p.LastOk = now;
        p.LastError = string.Empty;
        p.Attempts = 0;
        p.NextAttempt = null;
    }

    /// <summary>
    /// Records a failed send attempt with deterministic backoff.
    /// </summary>
    /// <param name="instance">Peer/instance id.</param>
    /// <param name="error">Error.</param>
    /// <param name="now">Current time.</param>
    public void Fail(string instance, string error, DateTime now)
    {
        var p = Peer(instance);
        p.Attempts++;
        p.LastError = error;
        p.NextAttempt = now + Backoff(p.Attempts);
    }

    /// <summary>
    /// Determines whether an outbox should be tried.
    /// </summary>
    /// <param name="peer">Peer.</param>
    /// <param name="now">Current time.</param>
    /// <returns>True when pending and due.</returns>
    public static bool Due(MultiSyncPeer peer, DateTime now)
    {
        // A peer with an empty outbox is never due, even when its retry time has passed.
        return peer.Outbox.Count > 0 && (peer.NextAttempt == null || peer.NextAttempt <= now);
    }

    private static string Alias(string user, string area, string key) { return user + "|" + area + "|" + key; }

    private void Index(MultiSyncRecord r)
    {
        // Later writes overwrite, so a key last indexed under another record now points here.
        r.Keys.ForEach(k => _alias[Alias(r.UserId, r.Area, k)] = r);
    }

    private MultiSyncRecord? Find(string user, string area, IEnumerable<string> keys)
    {
        // Any shared key matches, so the same item known by different ids (for example imdb and
        // tmdb) resolves to one record; the first key with a hit wins.
        return keys.Select(k => _alias.GetValueOrDefault(Alias(user, area, k))).OfType<MultiSyncRecord>().FirstOrDefault();
    }

    private static bool SameValue(MultiSyncEvent a, MultiSyncEvent b)
    {
        // Equality is judged only on the fields the area uses: favorite flag, played flag for
        // hidden, position and played for progress.
        return a.Area == Favorites ? a.Favorite == b.Favorite
            : a.Area == Hidden
                ? a.Played == b.Played
            : a.Position == b.Position && a.Played == b.Played;
    }

    private static void Copy(MultiSyncEvent from, MultiSyncRecord to)
    {
        to.Position = from.Position;
        to.Played = from.Played;
        to.LastPlayed = from.LastPlayed;
        to.Favorite = from.Favorite;
        to.UpdatedAt = from.UpdatedAt;
        to.BaseAt = from.BaseAt;
        to.Origin = from.Origin;
    }

    private void AddKeys(MultiSyncRecord r, IEnumerable<string> keys)
    {
        foreach (var k in keys.Where(k => !r.Keys.Contains(k)))
        {
            r.Keys.Add(k);
        }

        Index(r);
    }

    [GeneratedRegex("^[A-Za-z0-9]{1,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex UserRule();

    [GeneratedRegex(@"^((movie|series)/(imdb:tt\d{1,12}|tmdb:\d{1,12}|tvdb:\d{1,12})|episode/(imdb:tt\d{1,12}|tmdb:\d{1,12}|tvdb:\d{1,12})/\d{1,3}/\d{1,4})$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyRule();
}
