namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Inhalt des Einstellungsformulars.</summary>
public class SabSettingsBody
{
    /// <summary>Adresse, zum Beispiel http://nas:8080/sabnzbd.</summary>
    public string? Url { get; set; }
    /// <summary>API-Schlüssel.</summary>
    public string? ApiKey { get; set; }
    /// <summary>Löscht den gespeicherten Schlüssel.</summary>
    public bool ClearKey { get; set; }
}
/// <summary>Kennung mit Richtung zum Verschieben.</summary>
public class SabMoveBody
{
    /// <summary>Instanz.</summary>
    public string? Instance { get; set; }
    /// <summary>Kennung der Instanz.</summary>
    public string? Id { get; set; }
    /// <summary>Richtung.</summary>
    public string? Direction { get; set; }
}
