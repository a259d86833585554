using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Ein Arr-Server: eine Adresse plus der Zugangschlüssel dieses Servers.</summary>
public class ArrServer
{
    /// <summary>Stabiles Kennzeichen des Eintrags.</summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

    /// <summary>Schlagwort, bei einem einzigen Server auch leer.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Adresse des Servers.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>Nur steuernde Instanz: ihre Releases lassen sich hier nicht ersetzen.</summary>
    public bool IsController { get; set; }

    /// <summary>Zugangschlüssel des Arr-Servers (Einstellungen → Allgemein).</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>Ob Adresse und Schlüssel stehen.</summary>
    [JsonIgnore]
    public bool Ready => Url.Length > 0 && ApiKey.Length > 0;
}

/// <summary>
/// Die Listen der Arr-Server – je Sorte (Film, Serie, Musik) eine eigene.
/// </summary>
public class ArrSettings
{
    /// <summary>Die Liste zur Sorte; unbekannte Sorten fallen auf Radarr.</summary>
    public List<ArrServer> Of(string kind)
    {
        // Any kind other than sonarr or lidarr returns the Radarr list, including null-free
        // unknown strings.
        return kind switch
        {
            "sonarr" => Sonarr,
            "lidarr" => Lidarr,
            _ => Radarr,
        };
    }

    /// <summary>Radarr-Arr-Dienst (Filme).</summary>
    public List<ArrServer> Radarr { get; set; } = new();

    /// <summary>Sonarr-Arr-Dienst (Serien).</summary>
    public List<ArrServer> Sonarr { get; set; } = new();

    /// <summary>Lidarr-Arr-Dienst (Musik).</summary>
    public List<ArrServer> Lidarr { get; set; } = new();

    /// <summary>Offene Meldungen nach dem Abschicken.</summary>
    public List<string> Waiting { get; set; } = new();
}
