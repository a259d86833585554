using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Viewing tickets for multi-stream playback, keyed by media key. A ticket
/// lives until its expiry; plays opened on a key can be cancelled by
/// revoking a user who holds a ticket there.
/// </summary>
public sealed class MultiStreamTickets
{
    /// <summary>Shared instance.</summary>
    public static readonly MultiStreamTickets Shared = new();

    /// <summary>Default lifetime of a viewing ticket.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(8);

    /// <summary>Synthetic probe identity whose tickets mark a title as
    /// lying in an allowed library; probe tickets name no user and are
    /// excluded from <see cref="Holder(string)"/>.</summary>
    public static readonly Guid Probe = new("b7e1c0de-0000-4000-8000-00000000f00d");

    /// <summary>Lifetime of a library-allowed probe ticket.</summary>
    public static readonly TimeSpan ProbeLifetime = TimeSpan.FromMinutes(4);

    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<Guid, DateTime>> _tickets
        = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<CancellationTokenSource>> _live
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Grant or refresh user's ticket on a media key. Refresh only ever
    /// extends the grant.
    /// </summary>
    public void Grant(string mediaKey, Guid user, DateTime now) =>
        Grant(mediaKey, user, now, Lifetime);

    /// <summary>Grant or refresh with an explicit lifetime (probes use the
    /// short bound). Still only ever extends an existing grant.</summary>
    public void Grant(string mediaKey, Guid user, DateTime now, TimeSpan lifetime)
    {
        lock (_gate)
        {
            if (!_tickets.TryGetValue(mediaKey, out var holders))
            {
                holders = new Dictionary<Guid, DateTime>();
                _tickets[mediaKey] = holders;
            }

            var expiry = now + lifetime;
            // An earlier expiry never replaces a later one, so a short probe grant cannot cut a
            // full ticket short.
            if (!holders.TryGetValue(user, out var current) || current < expiry)
                holders[user] = expiry;
        }
    }

    /// <summary>Drop user's ticket on a media key.</summary>
    public void Release(string mediaKey, Guid user)
    {
        lock (_gate)
        {
            // The key entry goes only when its last holder leaves, matching what Grant recreates
            // on demand.
            if (_tickets.TryGetValue(mediaKey, out var holders) && holders.Remove(user) && holders.Count == 0)
                _tickets.Remove(mediaKey);
        }
    }

    /// <summary>
    /// Register a play on a media key, linked to the request token. Opened
    /// plays outlive the admitting request; <see cref="Revoke(Guid)"/>
    /// cancels them. Returns the linked CTS for the streaming path.
    /// </summary>
    public CancellationTokenSource Open(string mediaKey, CancellationToken request)
    {
        // The linked source is created before taking the lock; the caller owns it and must hand it
        // back to Close, which disposes it.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(request);
        lock (_gate)
        {
            if (!_live.TryGetValue(mediaKey, out var set))
            {
                set = new HashSet<CancellationTokenSource>();
                _live[mediaKey] = set;
            }

            set.Add(cts);
        }

        return cts;
    }

    /// <summary>Close a play opened by <see cref="Open(string, CancellationToken)"/>.</summary>
    public void Close(string mediaKey, CancellationTokenSource cts)
    {
        lock (_gate)
        {
            if (_live.TryGetValue(mediaKey, out var set) && set.Remove(cts) && set.Count == 0)
                _live.Remove(mediaKey);
        }

        // Disposal happens even when the play was not registered under this key, so Close must be
        // called once per Open.
        cts.Dispose();
    }

    /// <summary>Immediate revocation: user's ticket dies on every key and
    /// every play open on those keys is cancelled.</summary>
    public void Revoke(Guid user)
    {
        var kill = new List<CancellationTokenSource>();
        lock (_gate)
        {
            // The matching entries are copied with ToList first because the loop removes keys from
            // _tickets while walking them.
            foreach (var (key, holders) in _tickets.Where(t => t.Value.ContainsKey(user)).ToList())
            {
                holders.Remove(user);
                if (holders.Count == 0)
                    _tickets.Remove(key);

                // Plays on a key are cancelled even when other users still hold tickets there;
                // plays are tracked per key, not per user.
                if (_live.TryGetValue(key, out var set))
                    kill.AddRange(set);
            }
        }

        // Cancel runs outside the lock so callbacks registered on the tokens cannot re-enter this
        // class while _gate is held.
        // A play closed after the lock was released has already disposed its source; it needs no
        // cancelling.
        kill.ForEach(c =>
        {
            try
            {
                c.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    /// <summary>
    /// The user whose ticket on the media key expires last, or null. Probe
    /// tickets name no user, so they are excluded from this answer.
    /// </summary>
    public Guid? Holder(string mediaKey)
    {
        lock (_gate)
        {
            if (!_tickets.TryGetValue(mediaKey, out var holders))
                return null;

            // Expired tickets are not pruned here, so the answer can name a holder whose ticket
            // has already lapsed until Valid runs.
            var real = holders.Where(u => u.Key != Probe).ToList();
            return real.Count > 0 ? real.MaxBy(u => u.Value).Key : null;
        }
    }

    /// <summary>
    /// Whether the media key has a live viewing ticket, pruning expired
    /// ones on the way (lazily; empty keys are dropped).
    /// </summary>
    public bool Valid(string mediaKey, DateTime now)
    {
        lock (_gate)
        {
            if (!_tickets.TryGetValue(mediaKey, out var holders))
                return false;

            // Expiry is inclusive: a ticket whose expiry equals now is already dead.
            foreach (var expired in holders.Where(u => u.Value <= now).Select(u => u.Key).ToList())
                holders.Remove(expired);

            // Empty keys are dropped so _tickets does not grow with titles nobody holds.
            if (holders.Count == 0)
                _tickets.Remove(mediaKey);

            return holders.Count > 0;
        }
    }
}

/// <summary>
/// Per-instance outbound rate shaping for multi-stream: each instance
/// has a mbps budget and its transfers are paced to fit it.
/// </summary>
public sealed class MultiStreamThrottle
{
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _next =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Reserve bytes of transfer on instance and return the delay the
    /// caller must wait before writing (zero when unlimited/idle).
    /// Reservations advance the per-instance clock, so concurrent
    /// transfers share the budget instead of each getting all of it.
    /// </summary>
    public TimeSpan Reserve(string instance, int bytes, int mbps, DateTime now)
    {
        if (mbps <= 0)
            return TimeSpan.Zero;

        lock (_gate)
        {
            // An idle instance (clock in the past or never set) starts now, so unused budget is
            // not banked as a burst.
            var start = _next.TryGetValue(instance, out var next) && next > now
                ? next
                : now;
            // Pacing is bytes*8 / (mbps*1e6) seconds: 1,000,000 bytes at 8 mbps moves the instance
            // clock on by one second, so the next caller waits that long.
            _next[instance] = start + TimeSpan.FromSeconds(bytes * 8.0 / (mbps * 1_000_000.0));
            return start - now;
        }
    }
}

/// <summary>
/// Concurrent-slot accounting for variant fetches: per instance, at most
/// a given number of distinct titles may be fetched at once. Counting is
/// per title, so repeated fetches of an already open title are free.
/// </summary>
public sealed class MultiStreamSlots
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, int>> _open =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Try to start one concurrent fetch of mediaKey on instance, up to
    /// limit distinct titles (reopened titles are free). A limit of zero
    /// or less places no cap.
    /// </summary>
    public bool TryEnter(string instance, string mediaKey, int limit)
    {
        lock (_gate)
        {
            if (!_open.TryGetValue(instance, out var titles))
            {
                titles = new Dictionary<string, int>(StringComparer.Ordinal);
                _open[instance] = titles;
            }

            // A title already open on the instance always gets in, even at the limit; only new
            // titles are counted against it.
            if (limit > 0 && !titles.ContainsKey(mediaKey) && titles.Count >= limit)
                return false;

            // The per-title count lets Leave keep the title's slot until its last concurrent fetch
            // ends.
            titles[mediaKey] = titles.GetValueOrDefault(mediaKey) + 1;
            return true;
        }
    }

    /// <summary>Release one fetch of mediaKey on instance.</summary>
    public void Leave(string instance, string mediaKey)
    {
        lock (_gate)
        {
            if (_open.TryGetValue(instance, out var titles) &&
                titles.TryGetValue(mediaKey, out var count))
            {
                // Leave on an unknown instance or title does nothing; the instance's dictionary is
                // kept even when emptied.
                if (count > 1)
                    titles[mediaKey] = count - 1;
                else
                    titles.Remove(mediaKey);
            }
        }
    }
}
