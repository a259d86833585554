using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class MailLinksInput
{
    public string? Url { get; set; }
    public string? Approved { get; set; }
    public string? Admin { get; set; }
}

/// <summary>Speichern der Mail-Platzhalter.</summary>
public class MailPlaceholdersInput
{
    /// <summary>
    /// Null when the body omits Values.
    /// </summary>
    public Dictionary<string, string>? Values { get; set; }
}

/// <summary>Speichern der SMTP-Einstellungen.</summary>
public class MailSettingsInput
{
    public string? Host { get; set; }
    /// <summary>
    /// 0 when the body omits Port.
    /// </summary>
    public int Port { get; set; }
    public string? Encryption { get; set; }
    public string? UserName { get; set; }
    public string? Password { get; set; }

    /// <summary>Hinterlegtes Passwort löschen.</summary>
    public bool ClearPassword { get; set; }
    public string? FromName { get; set; }
    public string? FromAddress { get; set; }
    public string? AdminAddress { get; set; }
    public string? ServerName { get; set; }

    /// <summary>
    /// false unless the body sets it.
    /// </summary>
    public bool AllowInvalidCertificate { get; set; }
}

/// <summary>Speichern einer Mail-Vorlage.</summary>
public class MailTemplateInput
{
    public bool Enabled { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public bool Html { get; set; }
}

/// <summary>Logo der Mails wählen: Dateiname im Mail-Ordner oder leer.</summary>
public class MailLogoInput
{
    public string? Name { get; set; }
}

/// <summary>Logo hochladen: Bild als data:-URL aus dem Datei-Auswahldialog.</summary>
public class MailImageInput
{
    /// <summary>
    /// Carries the whole image inside the JSON body, so request size grows with the file.
    /// </summary>
    public string? Data { get; set; }
}

public class MailAddressInput
{
    public string? Email { get; set; }
}

public class MailNoticesInput
{
    public Dictionary<string, bool>? Values { get; set; }
}

/// <summary>Einladungs-Key erzeugen.</summary>
public class MailInviteInput
{
    public string? To { get; set; }
    public string? Name { get; set; }

    public string? Note { get; set; }

    /// <summary>Einen konkreten, von Hand geschriebenen Key eintragen statt einen Zufälligen erzeugen.</summary>
    public string? Key { get; set; }
    /// <summary>once = einmal verbraucht; account = bleibt für das ganze Konto (Einladungslink).</summary>
    public string? Mode { get; set; }
    /// <summary>
    /// 0 when the body omits Hours.
    /// </summary>
    public int Hours { get; set; }

    public string? UserName { get; set; }

    /// <summary>
    /// Defaults to true, so an invite body without this field counts as auto-approve.
    /// </summary>
    public bool AutoApprove { get; set; } = true;

    public bool NewKey { get; set; }
}

/// <summary>„Neuer Anmelde-Ort“-Warnung.</summary>
public class MailLoginAlertInput
{
    /// <summary>
    /// 0 when the body omits RememberDays.
    /// </summary>
    public int RememberDays { get; set; }
    public bool IgnoreLocal { get; set; }
    public bool AlsoNewDevice { get; set; }
}

public class MailTestInput
{
    public string? To { get; set; }
}
