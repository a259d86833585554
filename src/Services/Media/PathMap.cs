namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

// Ordnerkarte: ordnet einen Pfad, wie ihn Radarr, Sonarr oder Lidarr sehen,
// dem Pfad zu, unter dem Jellyfin denselben Ordner sieht.

public class PathMap
{
    // App, zu der die Zuordnung gehört: radarr, sonarr oder lidarr
    public string App { get; set; } = string.Empty;
    // Instanz der App, für die die Zuordnung gilt.
    public string Instance { get; set; } = string.Empty;
    // Der Pfad, unter dem die App den Zielordner sieht, z.B. C:\downloads\tv
    public string ArrRoot { get; set; } = string.Empty;
    // Der Jellyfin-Pfad zum selben Ordner, z.B. D:\Mediatheken\Serien
    public string Local { get; set; } = string.Empty;
    // Weitere App-Instanzen, die diese Zuordnung mitbenutzen.
    public List<string> SharedWith { get; set; } = new();

    /// <summary>
    /// Every property starts empty rather than null, so a new map always has usable strings and an
    /// empty SharedWith list.
    /// </summary>
    public PathMap() { }
}
