using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Ein Befund der Bibliotheks-Prüfung, auf den sich eine Aktion bezieht.</summary>
public class HealthItemBody
{
    /// <summary>
    /// Item and Code together form the "item:code" key. Only the Ignore action reads Undo.
    /// </summary>
    public string? Item { get; set; }
    public string? Code { get; set; }
    public bool Undo { get; set; }
}

/// <summary>Speichern der Bibliotheks-Prüfung: Schalter, Sprache, Turnus.</summary>
public class HealthSettingsBody
{
    public string? Language { get; set; }
    public List<string>? Off { get; set; }
    public List<string>? SkipLibraries { get; set; }
    /// <summary>
    /// The default of 7 applies when the body omits EveryDays.
    /// </summary>
    public int EveryDays { get; set; } = 7;
}
