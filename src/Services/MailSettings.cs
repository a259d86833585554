using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Die E-Mail-Vorlage: an/aus und was darin steht.</summary>
public class MailTemplate
{
    /// <summary>
    /// A new template is sent unless it is switched off.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public bool Html { get; set; }
}

/// <summary>Eine Zeile im Verlauf.</summary>
public class MailLogEntry
{
    public DateTime At { get; set; }
    public string Key { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

/// <summary>SMTP für die Benachrichtigungs-Mails – vom Administrator gepflegt.</summary>
public class MailSettings
{
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// 587 pairs with the starttls default below.
    /// </summary>
    public int Port { get; set; } = 587;

    public string Encryption { get; set; } = "starttls";

    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string FromName { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;

    /// <summary>Postfach des Administrators.</summary>
    public string AdminAddress { get; set; } = string.Empty;

    /// <summary>
    /// Default display name when nothing is set.
    /// </summary>
    public string ServerName { get; set; } = "Jellyfin";

    /// <summary>URL des Logos für die {logo}-Vorlage.</summary>
    public string LogoImage { get; set; } = string.Empty;

    public string DetectedUrl { get; set; } = string.Empty;

    /// <summary>Die Adresse, unter der die Jellyfin-Oberfläche für Nutzer erreichbar ist – Grundlage des Links in E-Mails.</summary>
    public string LinkUrl { get; set; } = string.Empty;

    public string LinkApproved { get; set; } = string.Empty;
    public string LinkAdmin { get; set; } = string.Empty;

    /// <summary>Freie Platzhalter der Vorlagen, die der Administrator selbst anlegt.</summary>
    public Dictionary<string, string> Placeholders { get; set; } = new();

    /// <summary>Bekannte Geräte je Nutzer.</summary>
    public Dictionary<string, List<string>> Devices { get; set; } = new();

    /// <summary>Regeln der Anmelde-Mail.</summary>
    public LoginAlertSettings LoginAlert { get; set; } = new();

    /// <summary>Bekannte Adressen je Nutzer – letzter Login je Adresse.</summary>
    public Dictionary<string, Dictionary<string, DateTime>> KnownIps { get; set; } = new();

    public Dictionary<string, Dictionary<string, bool>> Notices { get; set; } = new();

    public Dictionary<string, string> UserAddresses { get; set; } = new();

    /// <summary>Vorlagen je Ereignis.</summary>
    public Dictionary<string, MailTemplate> Templates { get; set; } = new();

    /// <summary>
    /// Each entry records the event key, recipient and whether the send worked.
    /// </summary>
    public List<MailLogEntry> Log { get; set; } = new();

    /// <summary>
    /// Off by default, so certificate errors fail the send.
    /// </summary>
    public bool AllowInvalidCertificate { get; set; }

    /// <summary>Alles Nötige beisammen.</summary>
    [JsonIgnore]
    public bool Ready => Host.Length > 0 && FromAddress.Length > 0;
}

/// <summary>Regeln, wann die Anmelde-Mail kommt.</summary>
public class LoginAlertSettings
{
    /// <summary>
    /// Default 30 days. MinDays and MaxDays below give the range 1 to 365.
    /// </summary>
    public int RememberDays { get; set; } = 30;

    public bool AlsoNewDevice { get; set; }

    /// <summary>
    /// On by default.
    /// </summary>
    public bool IgnoreLocal { get; set; } = true;

    public const int MinDays = 1;
    public const int MaxDays = 365;
}
