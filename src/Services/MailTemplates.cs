using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Die Mail-Vorlagen mit ihrem Schlüssel, Titel, Beschreibung, Platzhaltern,
/// Standard-Betreff und Standard-Text. Eigene Texte liegen in den Einstellungen;
/// fehlt dort eine Vorlage, gilt der Standard hier.
/// </summary>
public static class MailTemplates
{
    /// <summary>
    /// Each entry is a key, a title, a description, a flag, the placeholders the server fills for
    /// it, and the default subject and body. The key is what Info, ButtonLabel and the stored
    /// templates in the settings look up, so renaming it breaks the link to texts already stored
    /// under the old key.
    /// </summary>
    public static readonly MailTemplateInfo[] All =
    {
        new("securityChange", "Sicherheitsrelevante Änderung",
            "Passwort geändert, Konto gesperrt, E-Mail-Adresse geändert", true,
            new[] { "server", "user", "date", "change" },
            "{{server}}: Änderung an deinem Konto",
            "Hallo {{user}},\n\n"
            + "an deinem Konto auf {{server}} gab es am {{date}} eine Änderung:\n\n"
            + "{{change}}\n\n"
            + "Warst du das nicht, melde dich bitte sofort beim Administrator."),
        new("unusualActivity", "Sicherheit: Neue Anmeldung",
            "Anmeldung von einer Adresse, die für dieses Konto noch nicht bekannt ist (Einstellung unter „Anmeldehinweise“)", true,
            new[] { "server", "user", "date", "device", "ip", "reason" },
            "{{server}}: Neue Anmeldung bei deinem Konto",
            "Hallo {{user}},\n\n"
            + "am {{date}} hat sich jemand bei deinem Konto auf {{server}} angemeldet. {{reason}}\n\n"
            + "Gerät: {{device}}\n"
            + "IP-Adresse: {{ip}}\n\n"
            + "Warst du das selbst, ist alles in Ordnung.\n"
            + "Warst du das nicht, ändere bitte sofort dein Passwort und melde dich beim Administrator."),
        new("passwordReset", "Passwort zurücksetzen",
            "Geht an das Konto, wenn jemand „Passwort vergessen“ nutzt", true,
            new[] { "server", "user", "date", "link", "code" },
            "{{server}}: Passwort zurücksetzen",
            "Hallo {{user}},\n\n"
            + "über diesen Link kannst du dein Passwort zurücksetzen:\n\n"
            + "{{link}}\n\n"
            + "Hast du das nicht angefordert, ignoriere diese E-Mail einfach."),
        new("newRegistration", "Neue Registrierung",
            "Geht an Admins und die Admin-Adresse, sobald sich jemand registriert", true,
            new[] { "server", "user", "email", "date", "link" },
            "{{server}}: Neue Registrierung von {{user}}",
            "{{user}} ({{email}}) hat sich am {{date}} auf {{server}} registriert.\n\n"
            + "Zur Freigabe: {{link}}"),
        new("registrationApproved", "Registrierung freigegeben",
            "Nach der Freigabe durch einen Admin", true,
            new[] { "server", "user", "date", "link" },
            "{{server}}: Dein Konto ist freigegeben",
            "Hallo {{user}},\n\n"
            + "dein Konto auf {{server}} wurde freigegeben. Du kannst dich jetzt anmelden.\n\n"
            + "Dein Benutzername: {{user}}\n\n"
            + "{{link}}"),
        new("registrationRejected", "Registrierung abgelehnt",
            "Nach der Ablehnung durch einen Admin", true,
            new[] { "server", "user", "date", "reason" },
            "{{server}}: Deine Registrierung",
            "Hallo {{user}},\n\n"
            + "deine Registrierung auf {{server}} wurde leider abgelehnt.\n\n"
            + "{{reason}}"),
        new("invitation", "Einladung",
            "Wird nur von Hand über „Einladung versenden“ verschickt", true,
            new[] { "server", "user", "date", "link", "domain", "note", "regkey" },
            "Du bist eingeladen: {{server}}",
            "Hallo {{user}},\n\n"
            + "wir freuen uns sehr, dass du dabei bist! Auf {{server}} kannst du ab sofort unsere Filme und Serien schauen, wann und wo du möchtest.\n"
            + "{{note}}\n\n"
            + "Diese Apps brauchst du:\n"
            + "Android-Handy und -Tablet: „Jellyfin“ im Google Play Store\n"
            + "iPhone und iPad: „Jellyfin Mobile“ im App Store\n"
            + "Android TV und Google TV: „Jellyfin for Android TV“ im Google Play Store\n"
            + "Amazon Fire TV: „Jellyfin for Fire TV“ im Amazon Appstore\n"
            + "Apple TV: „Swiftfin“ im App Store\n"
            + "Am Computer brauchst du nichts zu installieren, dort reicht der Browser.\n\n"
            + "So geht es los:\n"
            + "1. Installiere die passende App.\n"
            + "2. Trage als Server-Adresse ein: {{domain}}\n"
            + "3. Melde dich mit deinem Konto an. Noch keins? Dann registriere dich auf der Anmeldeseite oder sag uns kurz Bescheid.\n"
            + "{{regkey}}\n\n"
            + "{{link}}\n\n"
            + "Viel Spaß beim Schauen!"),
        new("wishAvailable", "Wunsch verfügbar",
            "Sobald ein Wunsch auf dem Server angekommen ist", true,
            new[] { "server", "user", "date", "change" },
            "{{server}}: {{change}} ist da",
            "Hallo {{user}},\n\n"
            + "dein Wunsch ist jetzt auf {{server}} verfügbar:\n\n"
            + "{{change}}\n\n"
            + "Viel Spaß beim Schauen!"),
        new("adminAccountLocked", "Admin: Konto gesperrt",
            "Geht an Admins, wenn ein Konto nach Fehlversuchen gesperrt wurde", true,
            new[] { "server", "user", "date" },
            "{{server}}: Konto {{user}} wurde gesperrt",
            "Das Konto {{user}} wurde am {{date}} nach zu vielen fehlgeschlagenen Anmeldungen gesperrt.\n\n"
            + "Entsperren kannst du es in der Benutzerverwaltung."),
        new("adminInstanceAlert", "Admin: Instanz-Warnung",
            "Geht an Admins, wenn eine verbundene Instanz ausfällt, wieder da ist oder ihr Zertifikat abläuft", true,
            new[] { "server", "user", "date", "change" },
            "{{server}}: Instanz {{user}}",
            "Meldung zur Instanz {{user}} vom {{date}}:\n\n"
            + "{{change}}\n\n"
            + "Die Einstellung findest du unter Multi-Jellyfin bei dieser Instanz."),
        new("adminNewDevice", "Admin: Neue Anmeldung",
            "Geht an Admins, wenn sich ein Benutzer von einer unbekannten Adresse anmeldet", true,
            new[] { "server", "user", "date", "device", "ip", "reason" },
            "{{server}}: Neue Anmeldung von {{user}}",
            "{{user}} hat sich am {{date}} angemeldet. {{reason}}\n\n"
            + "Gerät: {{device}}\n"
            + "IP-Adresse: {{ip}}"),
        new("adminWishCreated", "Admin: Neuer Wunsch",
            "Geht an Admins, wenn jemand einen neuen Wunsch einträgt", true,
            new[] { "server", "user", "date", "change" },
            "{{server}}: Neuer Wunsch von {{user}}",
            "{{user}} hat sich am {{date}} etwas gewünscht:\n\n{{change}}"),
        new("adminAccountDeleted", "Admin: Konto gelöscht",
            "Geht an Admins, wenn jemand das eigene Konto löscht", true,
            new[] { "server", "user", "date" },
            "{{server}}: {{user}} hat das Konto gelöscht",
            "{{user}} hat am {{date}} das eigene Konto auf {{server}} gelöscht."),
        new("adminTaskFailed", "Admin: Aufgabe fehlgeschlagen",
            "Geht an Admins, wenn eine geplante Aufgabe des Servers scheitert", true,
            new[] { "server", "user", "date", "change" },
            "{{server}}: Aufgabe {{user}} fehlgeschlagen",
            "Die geplante Aufgabe {{user}} ist am {{date}} fehlgeschlagen.\n\n{{change}}"),
        new("adminReleaseMissing", "Admin: Kein Release",
            "Geht an Admins, wenn der Release-Monitor für einen Titel seit Tagen keinen Release findet", true,
            new[] { "server", "user", "date", "change" },
            "{{server}}: Kein Release für {{user}}",
            "Für {{user}} findet der Release-Monitor keinen Release.\n\n{{change}}"),
        new("twoFactorEnabled", "Zwei-Faktor-Anmeldung aktiviert",
            "Auslöser folgt mit der Zwei-Faktor-Anmeldung", false,
            new[] { "server", "user", "date" },
            "{{server}}: Zwei-Faktor-Anmeldung aktiviert",
            "Hallo {{user}},\n\n"
            + "für dein Konto auf {{server}} wurde am {{date}} die Zwei-Faktor-Anmeldung aktiviert.\n\n"
            + "Warst du das nicht, melde dich bitte sofort beim Administrator."),
    };

    /// <summary>Platzhalter, die der Server selbst füllt.</summary>
    private static readonly string[] ReservedPlaceholders =
    {
        "user", "email", "device", "ip", "change", "link", "code", "reason",
        "date", "logo", "images", "domain", "note", "regkey",
    };

    /// <summary>
    /// Returns null when no template has this key. Keys compare ordinally and case-sensitively.
    /// </summary>
    public static MailTemplateInfo? Info(string key)
        => All.FirstOrDefault(t => t.Key == key);

    /// <summary>
    /// Keys without their own label fall back to a generic "Öffnen", so a new template that carries
    /// a link still gets a button.
    /// </summary>
    private static string ButtonLabel(string key)
        => key switch
        {
            "passwordReset" => "Passwort zurücksetzen",
            "newRegistration" => "Zur Freigabe",
            "registrationApproved" => "Jetzt anmelden",
            "invitation" => "Zum Server",
            _ => "Öffnen",
        };

    /// <summary>
    /// Die Standard-Vorlage als HTML: der Absatz des Textes, der den Link trägt,
    /// wird zum Knopf in der Akzentfarbe, die anderen Absätze bleiben Absätze.
    /// </summary>
    public static string DefaultHtml(MailTemplateInfo info)
    {
        // Paragraphs are split on a blank line, so the default bodies must separate paragraphs
        // with "\n\n" for the link paragraph to become a button on its own.
        var text = new System.Text.StringBuilder();
        foreach (var para in info.Body.Split("\n\n"))
        {
            // This matches a paragraph that is only {{link}}, optionally preceded by one line
            // ending in a colon. "Zur Freigabe: {{link}}" matches and the label text is dropped in
            // favour of the button. A paragraph with more text around the link stays a plain
            // paragraph.
            if (Regex.IsMatch(para, @"^(?:[^\n]*:\s*)?\{\{link\}\}$"))
            {
                // Ein Absatz, der nur den Link trägt, wird zum Knopf mit Ersatz-Link darunter.
                text.Append("<table role=\"presentation\" cellspacing=\"0\" cellpadding=\"0\" style=\"margin:24px 0\">"
                    + "<tr><td style=\"border-radius:8px;background:{{accent}}\">"
                    + "<a href=\"{{link}}\" style=\"display:inline-block;padding:13px 26px;color:#ffffff;font-weight:700;text-decoration:none\">")
                    .Append(ButtonLabel(info.Key))
                    .Append("</a></td></tr></table>"
                    + "<p style=\"margin:0 0 16px;font-size:13px;color:#a7a2b5\">Falls der Knopf nicht funktioniert: <a href=\"{{link}}\" style=\"color:#b07ff0\">{{link}}</a></p>\n");
            }
            else
            {
                // Body text is inserted without HTML encoding, so the default bodies must not
                // contain markup characters. Placeholders stay as {{name}} and are filled later by
                // RenderHtml.
                text.Append("<p style=\"margin:0 0 16px\">")
                    .Append(para.Replace("\n", "<br>", StringComparison.Ordinal))
                    .Append("</p>\n");
            }
        }
        // The page still holds {{server}}, {{accent}}, {{background}} and {{logo}}. RenderHtml
        // fills them later and leaves any without a value as literal text. The title is inserted
        // here without encoding.
        return "<!doctype html>\n<html lang=\"de\"><head><meta charset=\"utf-8\">"
            + "<meta name=\"viewport\" content=\"width=device-width\">"
            + "<title>{{server}}</title></head>\n"
            + "<body style=\"margin:0;padding:0;background:#0f0c16\">\n"
            + "<table role=\"presentation\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\" style=\"background:#0f0c16\"><tr><td align=\"center\" style=\"padding:28px 12px\">\n"
            + "<table role=\"presentation\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\" style=\"max-width:600px;background:#1b1622;border:1px solid #33294a;border-radius:16px;overflow:hidden;font-family:Arial,Helvetica,sans-serif;font-size:16px;line-height:1.55;color:#e8e6ef\">\n"
            + "<tr><td align=\"center\" background=\"{{background}}\" style=\"padding:44px 24px;background-color:#14111a;background-image:url('{{background}}');background-size:cover;background-position:center\">{{logo}}</td></tr>\n"
            + "<tr><td style=\"height:4px;background:{{accent}};font-size:0;line-height:0\">&nbsp;</td></tr>\n"
            + "<tr><td style=\"padding:32px 32px 18px\">\n"
            + "<h1 style=\"margin:0 0 18px;font-size:22px;line-height:1.3;color:#ffffff\">" + info.Title + "</h1>\n"
            + text
            + "</td></tr>\n"
            + "<tr><td style=\"padding:16px 32px;background:#14111a;font-size:12px;color:#a7a2b5\">Diese E-Mail wurde automatisch von {{server}} versendet.</td></tr>\n"
            + "</table>\n</td></tr></table>\n</body></html>";
    }

    /// <summary>Gilt der Standard oder der hinterlegte Text der Vorlage.</summary>
    public static MailTemplate Effective(MailSettings data, MailTemplateInfo info)
        => data.Templates.TryGetValue(info.Key, out var mine)
            ? mine
            : new MailTemplate { Subject = info.Subject, Body = DefaultHtml(info), Html = true };

    /// <summary>
    /// Fehlermeldung, wenn ein eigener Platzhalter nicht zulässig ist, sonst null:
    /// der Name muss ein Wort aus Buchstaben, Ziffern und _ sein und darf keinen
    /// der Namen überschreiben, die der Server selbst füllt. Die Akzentfarbe muss
    /// eine Farbe wie #7c3aed sein, das Hintergrundbild eine http(s)-Adresse.
    /// </summary>
    public static string? CheckPlaceholder(string name, string value)
    {
        // \A and \z anchor the whole string, so a trailing newline fails. \w also admits non-ASCII
        // letters and digits. The length is 1 to 40 characters.
        if (!Regex.IsMatch(name, @"\A\w{1,40}\z"))
        {
            return "Der Name „" + name + "“ darf nur aus Buchstaben, Ziffern und _ bestehen.";
        }
        // The comparison ignores case, so "User" is rejected as well as "user".
        if (ReservedPlaceholders.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return "{{" + name + "}} füllt der Server selbst, das lässt sich nicht ändern.";
        }
        // Values longer than 2000 characters are refused outright rather than truncated.
        if (value.Length > 2000)
        {
            return "Der Wert von {{" + name + "}} ist zu lang.";
        }
        // `{{accent}}` steht im Stil-Text wie `background:{{accent}}`. Der Wert darf also
        // keine CSS-Blöcke und keine Anführungszeichen enthalten, sonst ginge der
        // eigene Stil der Seite unter.
        if (name == "accent" && value.Length > 0 && !Regex.IsMatch(value, @"\A#[0-9a-fA-F]{6}\z"))
        {
            // An empty accent passes the check and is applied as an empty value.
            return "{{accent}} muss eine Farbe wie #7c3aed sein.";
        }
        // `{{background}}` steht als Bildadresse im Kopf der Mail und muss eine
        // Seite im Netz sein, keine Datei auf dem eigenen Rechner.
        if (name == "background" && value.Length > 0
            && !(Uri.TryCreate(value, UriKind.Absolute, out var u)
                 && u.Scheme is "http" or "https"))
        {
            // An empty value passes. Any other value must parse as an absolute URI with an http or
            // https scheme.
            return "{{background}} muss eine Adresse mit http:// oder https:// sein.";
        }
        // A null result means the placeholder is allowed.
        return null;
    }

    /// <summary>
    /// Die eigenen Platzhalter der Einstellungen dazu: was nicht den Formen passt
    /// oder einen Namen des Servers überschreibt, bleibt weg, der Rest liegt drauf.
    /// </summary>
    public static void ApplyCustom(IDictionary<string, string> values, MailSettings data)
    {
        // The settings are checked here as well as where they are saved, so a stored placeholder
        // that would not pass the check, such as one that shadows a server name, never reaches the
        // mail.
        foreach (var (key, value) in data.Placeholders)
        {
            if (CheckPlaceholder(key, value) is null)
            {
                // A custom value overwrites an entry already in the dictionary under the same key.
                // Reserved names are rejected earlier, so only non-reserved keys such as server,
                // accent or background can be overwritten this way.
                values[key] = value;
            }
        }
    }

    /// <summary>
    /// Ersetzt jedes {{name}} im Text durch seinen Wert; unbekannte Namen bleiben stehen.
    /// </summary>
    public static string Render(string text, IReadOnlyDictionary<string, string> values)
        => Regex.Replace(text, @"\{\{\s*(\w+)\s*\}\}", m =>
            values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

    /// <summary>
    /// Wie `Render`, aber für einen HTML-Text: die Werte werden HTML-kodiert eingesetzt,
    /// sodass `<` als Zeichen im Text steht; nur `{{logo}}` wird unverändert eingesetzt.
    /// </summary>
    public static string RenderHtml(string html, IReadOnlyDictionary<string, string> values)
        => Regex.Replace(html, @"\{\{\s*(\w+)\s*\}\}", m =>
            values.TryGetValue(m.Groups[1].Value, out var v)
                ? (m.Groups[1].Value == "logo" ? v : WebUtility.HtmlEncode(v))
                : m.Value);

    /// <summary>
    /// Entfernt Skript-Blöcke; ein HTML-Text ohne eigenes `<html>` wird in eine
    /// vollständige Seite gesetzt.
    /// </summary>
    public static string FinishHtml(string html)
    {
        // Only complete <script>...</script> pairs are removed; the lazy match stops at the first
        // closing tag. The flags make the match ignore case and let it span line breaks.
        var clean = Regex.Replace(html, @"<script\b[^>]*>.*?</script\s*>", string.Empty,
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // A text that contains "<html" anywhere, in any case, is returned as it is without a
        // wrapper.
        return clean.Contains("<html", StringComparison.OrdinalIgnoreCase)
            ? clean
            : "<!doctype html><html><head><meta charset=\"utf-8\"></head><body>" + clean + "</body></html>";
    }

    /// <summary>
    /// Einfache Textfassung einer HTML-Vorlage für Mail-Apps, die nur Text zeigen: die
    /// Überschriften, Absätze und Links bleiben lesbar, Links mit ihrer Adresse.
    /// Absätze bleiben Absätze, nur die HTML-Formen kommen weg.
    /// </summary>
    public static string ToPlain(string html)
    {
        // Removing head, style, script and title first keeps their content, such as CSS and the
        // {{server}} title, out of the text version.
        var x = Regex.Replace(html, @"<(head|style|script|title)\b[^>]*>.*?</\1\s*>", string.Empty,
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Comments go before the link step so that links inside a comment are not turned into
        // text.
        x = Regex.Replace(x, @"<!--.*?-->", string.Empty, RegexOptions.Singleline);
        x = Regex.Replace(x, @"<a\b[^>]*?href\s*=\s*(""|')(.*?)\1[^>]*>(.*?)</a\s*>", m =>
        {
            var label = StripTags(m.Groups[3].Value);
            var url = m.Groups[2].Value;
            return label.Length > 0 && label != url ? label + " (" + url + ")" : url;
        }, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Line breaks are set before all other tags are stripped, because after that the block
        // boundaries are gone.
        x = Regex.Replace(x, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        x = Regex.Replace(x, @"</(p|div|tr|table|h[1-6]|li)\s*>", "\n", RegexOptions.IgnoreCase);
        // Entities are decoded only after the tags are removed, so an encoded "&lt;" in the text
        // becomes "<" and is not mistaken for a tag.
        x = WebUtility.HtmlDecode(Regex.Replace(x, @"<[^>]+>", string.Empty));
        // Each line has runs of spaces, tabs and no-break spaces collapsed to one space and is
        // trimmed. Lines that held only layout markup end up empty.
        x = string.Join("\n", x.Replace("\r", string.Empty).Split('\n').Select(l =>
            Regex.Replace(l, @"[ \t\u00A0]+", " ").Trim()));
        // Three or more newlines become one blank line. For example, "a\n\n\n\nb" becomes
        // "a\n\nb".
        return Regex.Replace(x, @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Tags are removed and the result is trimmed. Entities are left as they are.
    /// </summary>
    internal static string StripTags(string s) => Regex.Replace(s, "<[^>]+>", string.Empty).Trim();

    /// <summary>
    /// Der fertige Text als kleine HTML-Seite: die Zeilenumbrüche bleiben, aus einer
    /// ganzen Adresse wird ein Link, die Zeichen, die im HTML besondere Bedeutung
    /// haben, erscheinen als Zeichen.
    /// </summary>
    public static string ToHtml(string body)
    {
        // Encoding happens before the links are built, so the address inside href is already
        // encoded, for example "&amp;" stays "&amp;", which is valid in an attribute.
        var text = WebUtility.HtmlEncode(body.Replace("\r\n", "\n"));
        // A link ends at the first whitespace or "<". Trailing punctuation such as a final "."
        // becomes part of the link.
        text = Regex.Replace(text, @"https?://[^\s<]+", m =>
            "<a href=\"" + m.Value + "\">" + m.Value + "</a>");
        return "<!doctype html><html><body style=\"font-family:Arial,sans-serif;line-height:1.5;color:#222\">"
            + text.Replace("\n", "<br>")
            + "</body></html>";
    }
}
