using System.Collections.Concurrent;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Response times per instance, kept in memory and used to order mirror
    /// sources fastest first.
    /// </summary>
    public static class MultiLatency
    {
        /// <summary>What an unmeasured instance counts for.</summary>
        public const double Unknown = 400;

        /// <summary>What a failed instance counts for, so it sorts behind the others.</summary>
        public const double Penalty = 5000;

        /// <summary>
        /// Measurements live only in memory and are lost on restart or Reset.
        /// </summary>
        private static readonly ConcurrentDictionary<string, double> Ms = new(StringComparer.Ordinal);

        /// <summary>Remembers one measured round's answer, blended into what is known.</summary>
        public static void Record(string instance, double ms) => Ms.AddOrUpdate(instance, ms, (_, old)
            => old >= Penalty ? ms : old * 0.7 + ms * 0.3);

        /// <summary>Marks the instance as failed, however long the round took.</summary>
        public static void Failed(string instance) => Ms[instance] = Penalty;

        /// <summary>The remembered response time, if any.</summary>
        public static double? Of(string instance) => Ms.TryGetValue(instance, out var v) ? v : null;

        /// <summary>
        /// The candidates, the pinned instance first, the rest fastest first.
        /// An instance with nothing remembered counts at <see cref="Unknown"/>;
        /// ties keep the given order.
        /// </summary>
        public static List<MultiMirrorSource> Order(IReadOnlyList<MultiMirrorSource> sources, string pinned)
            => sources.Select((s, i) => (s, i))
                .OrderBy(x => x.s.Instance == pinned ? 0 : 1)
                .ThenBy(x => Of(x.s.Instance) ?? Unknown)
                .ThenBy(x => x.i)
                .Select(x => x.s)
                .ToList();

        /// <summary>Forgets all measurements.</summary>
        public static void Reset() => Ms.Clear();
    }
}
