using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Anfrage eines Rücksetz-Links oder einer PIN (Adresse oder Name), mit Sicherheitsabfrage.</summary>
public class SecurityResetInput
{
    public string? Email { get; set; }
    public string? Pin { get; set; }
    public string? CaptchaToken { get; set; }
    public string? CaptchaAnswer { get; set; }
}

/// <summary>Das neue Passwort zu einem Link.</summary>
public class SecurityConfirmInput
{
    public string? Token { get; set; }
    public string? Password { get; set; }
}

/// <summary>Die Passwortregeln und das Zurücksetzen aus den Einstellungen.</summary>
public class SecuritySettingsInput
{
    public bool RulesEnabled { get; set; }
    public int MinLength { get; set; } = 8;
    public int MaxLength { get; set; } = 128;
    public bool RequireUpper { get; set; }
    public bool RequireLower { get; set; }
    public bool RequireDigit { get; set; }
    public bool RequireSpecial { get; set; }
    public int ExpiryDays { get; set; }
    public int HistoryCount { get; set; }
    public bool ResetEnabled { get; set; }
    public int ResetMinutes { get; set; } = 60;
    public bool MissingMailNotice { get; set; }
    public List<string>? ForceChange { get; set; }
}
