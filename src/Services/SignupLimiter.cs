using System.Collections.Concurrent;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Zählt Zugriffe je Bereich und Adresse in einem gleitenden Zeitfenster.
/// </summary>
public static class SignupLimiter
{
    private static readonly TimeSpan SweepEvery = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan Forget = TimeSpan.FromDays(2);
    private const int MaxKeys = 100_000;
    private static readonly ConcurrentDictionary<string, List<DateTime>> Hits = new();
    private static long _nextSweep;

    /// <summary>Anzahl der verfolgten Einträge.</summary>
    public static int Tracked => Hits.Count;

    /// <summary>
    /// Entfernt höchstens alle zehn Minuten Einträge, die seit zwei Tagen ruhen;
    /// sind es danach noch zu viele, wird alles geleert.
    /// </summary>
    private static void Sweep(DateTime now)
    {
        var due = Interlocked.Read(ref _nextSweep);
        // Returns at once unless the table is over its cap or a sweep is due.
        if (Hits.Count <= MaxKeys && now.Ticks < due) return;
        // Einer, nicht alle, sonst prüfen fortan alle gleichzeitig.
        if (Interlocked.CompareExchange(ref _nextSweep, (now + SweepEvery).Ticks, due) != due) return;
        foreach (var (key, stamps) in Hits)
        {
            lock (stamps)
                if (stamps.Count == 0 || stamps[^1] <= now - Forget) Hits.TryRemove(key, out _);
        }
        // Clearing the table resets every counter, including those of addresses currently being
        // limited.
        if (Hits.Count > MaxKeys) Hits.Clear();
    }

    public static bool Allow(string bucket, string ip, int max, TimeSpan window, DateTime now)
    {
        Sweep(now);
        // Every caller without an address shares the "?" entry within a bucket.
        var stamps = Hits.GetOrAdd($"{bucket}:{ip ?? "?"}", _ => new());
        lock (stamps)
        {
            // The window slides. With max 5 and a one-hour window, a sixth call within an hour is
            // refused. Refused calls are not recorded, so they do not extend the block.
            stamps.RemoveAll(t => t <= now - window);
            if (stamps.Count >= max) return false;
            stamps.Add(now);
            return true;
        }
    }
}
