namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Settings-Body des SAB-Admin-Panels: Pflicht-URL und optionaler Key.</summary>
public class SabSettingsBody
{
    /// <summary>SABnzbd-URL (Pflicht).</summary>
    public string? Url { get; set; }

    /// <summary>Optionaler SABnzbd-API-Key.</summary>
    public string? ApiKey { get; set; }

    /// <summary>Erase-the-key-Flag: explizit löschen statt "nicht ändern".</summary>
    public bool ClearKey { get; set; }
}

/// <summary>Move-Body: eine Queue-Row innerhalb einer Instanz verschieben.</summary>
public class SabMoveBody
{
    /// <summary>Ziel-Instanz.</summary>
    public string? Instance { get; set; }

    /// <summary>nzo_id der Row.</summary>
    public string? Id { get; set; }

    /// <summary>"top" oder "bottom".</summary>
    public string? Direction { get; set; }
}
