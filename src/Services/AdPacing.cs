using System;
using System.Collections.Concurrent;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Zählt je Wiedergabeanfrage, wann Werbung läuft. Eine zweite Anfrage binnen einer Minute
/// gilt als dasselbe Abspielen und bekommt denselben Entschluss. Der Stand liegt nur im
/// Speicher; ein Neustart beginnt neu.
/// </summary>
public static partial class AdPacing
{
    /// <summary>
    /// Left counts requests until the next ad. Day is the date of the last daily ad. At and Last
    /// hold the previous decision.
    /// </summary>
    private sealed class Pace
    {
        public int Left { get; set; }
        public DateTime Day { get; set; }
        public DateTime At { get; set; }
        public bool Last { get; set; }
    }

    private static readonly ConcurrentDictionary<Guid, Pace> Paces = new();
    private static readonly TimeSpan SameStart = TimeSpan.FromSeconds(60);
    private static readonly string[] Known = { "1", "2", "3", "5", "day" };

    /// <summary>
    /// Die gewählte Betriebsart, wenn sie erlaubt ist, sonst die erste erlaubte. Ohne Wahl gilt »1«.
    /// </summary>
    public static string Effective(string? chosen, string? allowedCsv)
    {
        var allowed = Allowed(allowedCsv);
        var c = string.IsNullOrEmpty(chosen) ? "1" : chosen!;
        return Array.Exists(allowed, a => a == c) ? c : allowed[0];
    }

    /// <summary>
    /// Die vom Admin erlaubten Betriebsarten (Komma-Liste) in der Reihenfolge von Known; unbekannte fallen weg.
    /// Bleibt nichts übrig, sind alle erlaubt, damit Effective immer eine erste Wahl hat.
    /// </summary>
    public static string[] Allowed(string? allowedCsv)
    {
        var given = (allowedCsv ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var allowed = Array.FindAll(Known, k => Array.IndexOf(given, k) >= 0);
        return allowed.Length > 0 ? allowed : Known;
    }

    /// <summary>
    /// The result is the lower of wanted and max, kept within 0 to 5. Wanted 8 with max 10 gives 5.
    /// </summary>
    public static int Limit(int wanted, int max) => Math.Clamp(Math.Min(wanted, max), 0, 5);

    public static bool Decide(Guid user, string interval, DateTime now)
    {
        // One entry per user, created on first use and never removed.
        var p = Paces.GetOrAdd(user, _ => new());
        lock (p)
        {
            // A repeat request within 60 seconds does not advance the counter.
            if (p.At != default && now - p.At < SameStart) return p.Last; // derselbe Anfang
            bool play;
            if (interval == "day")
            {
                play = p.Day != now.Date;
                if (play) p.Day = now.Date;
            }
            else
            {
                play = p.Left <= 0;
                // With "3" the pattern is ad, skip, skip, ad. Non-numbers and values below 1 act
                // as 1, so every start plays an ad.
                p.Left = play ? Math.Max(int.TryParse(interval, out var n) ? n : 1, 1) - 1 : p.Left - 1;
            }
            p.At = now; p.Last = play;
            return play;
        }
    }
}
