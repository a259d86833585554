using System;
using System.Collections.Concurrent;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Die Zählung nach — rein, anhand der Uhr entschieden.
/// </summary>
public static partial class AdPacing
{
    private static readonly string[] Known = ["1", "2", "3", "5", "day"];

    // Ein zweiter Ansatz innerhalb derselben Minute ist dieselbe Veranstaltung; seine Zählung liefe bloß
    // später an denselben Ausgangswert an und zählte die Nummer doppelt hoch.
    private static readonly TimeSpan SameStart = TimeSpan.FromSeconds(60);

    /// <summary>Die tatsächliche Vorspannzahl für einen Ansatz — die Kette vor der Entscheidung.</summary>
    public static string Effective(string chosen, string allowedCsv)
    {
        // allowed[0] below is the fallback, so Allowed must always return at least one entry.
        var allowed = Allowed(allowedCsv);
        // An empty choice counts as "1"; a choice not in the allowed list falls back to its first
        // entry.
        var wanted = string.IsNullOrEmpty(chosen) ? "1" : chosen;
        return Array.Exists(allowed, value => value == wanted) ? wanted : allowed[0];
    }

    /// <summary>Die Obergrenze greift auf den Wert: eine zurückgelassene Stufe soll die eingestellte Zahl nicht heben.</summary>
    public static int Limit(int wanted, int max) => Math.Clamp(Math.Min(wanted, max), 0, 5);

    private sealed class Pace
    {
        public int Left { get; set; }

        public DateTime Day { get; set; }

        public DateTime At { get; set; }

        public bool Last { get; set; }
    }

    /// <summary>
    /// Per-user state lives only in memory: a restart resets every count, and entries are never
    /// removed.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Pace> Paces = new();

    /// <summary>Entscheidet, ob der Nutzer bei diesem Ansatz einen Vorspann bekommt.</summary>
    public static bool Decide(Guid user, string interval, DateTime now)
    {
        var pace = Paces.GetOrAdd(user, _ => new Pace());
        // GetOrAdd may run the factory twice under contention but returns one stored Pace, so
        // locking it serialises all calls for one user.
        lock (pace)
        {
            // Within 60 seconds of the last decision the same answer is repeated without changing
            // the count.
            if (pace.At != default && now - pace.At < SameStart)
            {
                return pace.Last;
            }

            bool bring;
            if (interval == "day")
            {
                // Compares calendar dates of now, so "day" brings one pre-roll per date of the
                // supplied clock, whatever its time zone.
                bring = pace.Day != now.Date;
                if (bring)
                {
                    pace.Day = now.Date;
                }
            }
            else
            {
                // Unparsable or values below 1 mean every start; with "3" the first start brings
                // one, Left becomes 2, then 1, 0, and the fourth brings the next.
                var every = int.TryParse(interval, out var parsed) ? Math.Max(parsed, 1) : 1;
                bring = pace.Left <= 0;
                pace.Left = bring ? every - 1 : pace.Left - 1;
            }

            pace.At = now;
            pace.Last = bring;
            return bring;
        }
    }
}
