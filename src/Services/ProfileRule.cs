namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Wer ein Profil ausfüllen darf.
/// Modus "free" ist der Standard; Allowed nennt die freigegebenen Nutzer.
/// </summary>
public class ProfileRule
{
    /// <summary>
    /// Only "free" appears in the shown code; an absent rule keeps this default.
    /// </summary>
    public string Mode { get; set; } = "free";
    public List<string> Allowed { get; set; } = [];
}
