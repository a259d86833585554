using System.Collections.Concurrent;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Antwortzeiten der Bund-Knoten, gleitend (jede neue Messung geht mit 30%
/// ein) und damit träge gegen jeden Spitzenwert.
/// </summary>
public static class MultiLatency
{
    /// <summary>
    /// The cache is static and process-wide. Measurements are lost on restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, double> Ms = new(StringComparer.Ordinal);

    /// <summary>Wartezeit eines noch unvermessenen Knotens und Strafe eines ausgefallenen.</summary>
    public const double Unknown = 400, Penalty = 5000;

    /// <summary>Anfrage erfolgreich abgeschlossen.</summary>
    public static void Record(string instance, double ms)
        => Ms.AddOrUpdate(instance, ms, (_, old) => old >= Penalty ? ms : old * 0.7 + ms * 0.3);

    /// <summary>Anfrage gescheitert: gedrosselt, nicht ausgeschlossen.</summary>
    public static void Failed(string instance) => Ms[instance] = Penalty;

    /// <summary>Messwert oder null.</summary>
    public static double? Of(string instance) => Ms.TryGetValue(instance, out var ms) ? ms : null;

    /// <summary>
    /// Die festgelegte Quelle geht vor, danach die schnelleren;
    /// Ausgefallene weiter hinten.
    /// </summary>
    public static List<MultiMirrorSource> Order(IReadOnlyList<MultiMirrorSource> sources, string? pinned)
        => sources.Select((s, i) => new { s, i }).OrderBy(x => x.s.Instance == pinned ? 0 : 1)
            .ThenBy(x => Of(x.s.Instance) ?? Unknown).ThenBy(x => x.i).Select(x => x.s).ToList();

    /// <summary>Leert den Cache.</summary>
    public static void Reset() => Ms.Clear();
}
