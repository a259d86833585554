namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

/// <summary>Das letzte Ergebnis von „Testen" für einen Dienst, Schlüssel „kind:id".</summary>
public sealed record MediaTest(bool Ok, string Version, string Message, DateTime At);

/// <summary>Name und Farbe je Dienstart, wie die Dienste-Liste und das Dashboard sie zeigen.</summary>
public static class MediaConfig
{
    /// <summary>Anzeigename und Grundfarbe einer Dienstart.</summary>
    public sealed record Look(string Label, string Color);

    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["seerr"] = new("Seerr", "#7b61ff"),
        ["radarr"] = new("Radarr", "#ffc230"),
        ["sonarr"] = new("Sonarr", "#35c5f4"),
        ["lidarr"] = new("Lidarr", "#1db954"),
        ["sabnzbd"] = new("SABnzbd", "#f5a623"),
        ["prowlarr"] = new("Prowlarr", "#e66000"),
    };

    public static Look For(string kind) => Looks.GetValueOrDefault(kind) ?? new Look(kind, "#888888");

    public static string Label(string kind) => For(kind).Label;

    /// <summary>
    /// Jede Instanz bekommt ihre eigene Abstufung der Grundfarbe, fest aus ihrem Schlüssel: zwei Radarr
    /// lassen sich so auseinanderhalten, ohne dass die Liste sie durchnummeriert.
    /// </summary>
    public static string Recolour(string key, string color)
    {
        var step = key.Aggregate(0, (sum, c) => (sum * 31 + c) & 0xffff) % 4;
        if (step == 0 || color.Length != 7 || color[0] != '#') return color;
        var rgb = Convert.FromHexString(color[1..]);
        // Abwechselnd heller und dunkler, je Stufe um ein Fünftel.
        var shade = rgb.Select(b => (byte)(step % 2 == 1 ? b + (255 - b) * step / 5 : b * (5 - step) / 5)).ToArray();
        return "#" + Convert.ToHexString(shade).ToLowerInvariant();
    }
}

/// <summary>Das Media Management Center.</summary>
public static class Center
{
    /// <summary>
    /// Dienste, die Wunschliste und Download-Board auch ohne das Center nutzen: der Ausschalter des
    /// Centers lässt sie weiterlaufen. Alles andere (Prowlarr) hält er an.
    /// </summary>
    public static readonly IReadOnlySet<string> Apps = new HashSet<string> { "seerr", "radarr", "sonarr", "lidarr", "sabnzbd" };
}
