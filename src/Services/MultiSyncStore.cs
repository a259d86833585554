/*
 * Data shapes for queuing per-user watch state between instances: an event carries position,
 * played, favorite and timestamps for a set of keys, a record adds a queue id and pending flag,
 * each peer keeps an outbox and retry state, and conflicts name a winner and a loser.
 */
namespace Jellyfin.Plugin.BetterJellyfin.Services;

public class MultiSyncEvent
{
    public string UserId { get; set; } = string.Empty;

    public List<string> Keys { get; set; } = [];

    public string Area { get; set; } = string.Empty;

    public long Position { get; set; }

    public bool Played { get; set; }

    public DateTime? LastPlayed { get; set; }

    public bool Favorite { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? BaseAt { get; set; }

    public string Origin { get; set; } = string.Empty;
}

/// <summary>
/// Ein gequeuter Satz.
/// </summary>
public class MultiSyncRecord : MultiSyncEvent
{
    /// <summary>
    /// A fresh id is assigned whenever a record is constructed.
    /// </summary>
    public string Id { get; set; } = MultiStore.NewId();

    public bool Pending { get; set; }
}

public class MultiSyncConflict
{
    public DateTime At { get; set; }

    public string UserId { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    public string Area { get; set; } = string.Empty;

    public string Winner { get; set; } = string.Empty;

    public string Loser { get; set; } = string.Empty;
}

public class MultiSyncPeer
{
    /// <summary>
    /// Keys are compared ordinally, so case differences make separate entries.
    /// </summary>
    public Dictionary<string, DateTime> Outbox { get; set; }
        = new(StringComparer.Ordinal);

    public DateTime? LastOk { get; set; }

    public string LastError { get; set; } = string.Empty;

    public int Attempts { get; set; }

    public DateTime? NextAttempt { get; set; }
}

public class MultiSyncData
{
    public List<MultiSyncRecord> Records { get; set; } = [];

    /// <summary>
    /// Peer keys are compared ordinally as well.
    /// </summary>
    public Dictionary<string, MultiSyncPeer> Peers { get; set; }
        = new(StringComparer.Ordinal);

    public List<MultiSyncConflict> Conflicts { get; set; } = [];
}
