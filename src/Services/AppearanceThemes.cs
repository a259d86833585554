namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Kleine Stil-Aufsätze, die als zusätzliche Stildatei zu den bestehenden
/// Startseite-Einstellungen geladen werden.
/// </summary>
public static class AppearanceThemes
{
    /// <summary>Bekannte Aufsatz-Namen.</summary>
    public static readonly string[] Known = ["red", "blue", "poster"];

    /// <summary>Ressourcenname zu einem Aufsatz, null wenn unbekannt.</summary>
    public static string? Resource(string theme)
    {
        // Only the three known names map to a resource, which also stops any other text from being
        // built into a resource path. The match is case-sensitive; "red" gives
        // "Web.theme-red.css".
        return Known.Contains(theme) ? "Web.theme-" + theme + ".css" : null;
    }
}
