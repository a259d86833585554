using System;
using System.Collections.Generic;
using System.Linq;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Eine Vorlage: Schlüssel, Titel, Beschreibung, ob ein Auslöser sie sendet, Platzhalter und Standardtext.</summary>
public sealed record MailTemplateInfo(string Key, string Title, string Hint, bool HasTrigger,
    string[] Placeholders, string Subject, string Body);

/// <summary>Eine Benachrichtigung, die ein Konto oder die Admin-Adresse an- und abwählen kann.</summary>
public sealed record MailNotice(string Key, string Title, string Hint, bool AdminOnly);

/// <summary>
/// Welche Benachrichtigungen ein Empfänger bekommt. Ohne eigene Wahl kommen alle;
/// gespeichert wird je Empfänger (Konto-ID oder "adminAddress") und Schlüssel.
/// </summary>
public static class MailNotices
{
    public static readonly MailNotice[] All =
    {
        new("securityChange", "Sicherheitsrelevante Änderung", "Passwort geändert, Konto gesperrt, E-Mail-Adresse geändert", false),
        new("unusualActivity", "Neue Anmeldung", "Anmeldung von einer unbekannten Adresse oder einem neuen Gerät", false),
        new("wishAvailable", "Wunsch verfügbar", "Ein Wunsch ist auf dem Server angekommen", false),
        new("newRegistration", "Neue Registrierung", "Jemand hat sich registriert", true),
        new("adminAccountLocked", "Konto gesperrt", "Ein Konto wurde nach Fehlversuchen gesperrt", true),
        new("adminAccountDeleted", "Konto gelöscht", "Jemand hat das eigene Konto gelöscht", true),
        new("adminNewDevice", "Anmeldung von unbekannter Adresse", "Ein Benutzer hat sich von einer unbekannten Adresse angemeldet", true),
        new("adminWishCreated", "Neuer Wunsch", "Jemand hat einen Wunsch eingetragen", true),
        new("adminInstanceAlert", "Instanz-Warnung", "Eine verbundene Instanz fällt aus, ist wieder da oder ihr Zertifikat läuft ab", true),
        new("adminTaskFailed", "Aufgabe fehlgeschlagen", "Eine geplante Aufgabe des Servers ist gescheitert", true),
        new("adminReleaseMissing", "Kein Release", "Der Release-Monitor findet für einen Titel seit Tagen keinen Release", true),
    };

    /// <summary>Will der Empfänger diese Benachrichtigung? Ohne eigene Wahl: ja.</summary>
    public static bool Wants(MailSettings settings, string owner, string key)
        => !(settings.Notices.TryGetValue(owner, out var mine) && mine.TryGetValue(key, out var on) && !on);

    /// <summary>Speichert die Wahl des Empfängers für die Benachrichtigungen, die er wählen darf.</summary>
    public static void Store(MailSettings settings, string owner, IDictionary<string, bool> values, Func<MailNotice, bool> allowed)
    {
        if (!settings.Notices.TryGetValue(owner, out var mine))
        {
            settings.Notices[owner] = mine = new Dictionary<string, bool>();
        }

        foreach (var notice in All.Where(allowed))
        {
            if (values.TryGetValue(notice.Key, out var on))
            {
                mine[notice.Key] = on;
            }
        }
    }
}
