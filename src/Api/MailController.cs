/*
 * Serves the plugin's mail HTTP API under BetterJellyfin/Mail. Most endpoints are admin-only: SMTP
 * settings, login alerts, templates, placeholders, link addresses, images, the send log,
 * invitations and per-account addresses and notices. A few let any signed-in account manage its
 * own address and notices. State is read with MailStore.Read and changed with MailStore.Update,
 * which hands the stored settings to a lambda and returns whatever that lambda returns. Sending
 * goes through MailCenter, which reports an error string or null. Validation problems come back as
 * ordinary bodies with ok=false, while a missing identity gives 401 and an unknown image gives
 * 404.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Enums;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

// Postausgang: Einstellungen, eine Test-Mail, Vorlagen und Bilder werden
// von Administratoren gepflegt, das eigene Postfach von jedem Konto. Wie
// bei Sicherheit und Medien rechnet der Server hier selbst nach; die
// Oberflaeche sperrt nur.
[ApiController]
[Route("BetterJellyfin/Mail")]
[Authorize]
public partial class MailController : ControllerBase
{
    /// <summary>
    /// Passed to every store, to MailImages and to MailCenter; all persisted state in this
    /// controller is located through it.
    /// </summary>
    private readonly IApplicationPaths _paths;
    /// <summary>
    /// Used to list accounts, to resolve an id to a username and to check administrator permission.
    /// </summary>
    private readonly IUserManager _users;
    private readonly ILogger<MailController> _logger;

    public MailController(IApplicationPaths paths, IUserManager users, ILogger<MailController> logger)
    {
        _paths = paths;
        _users = users;
        _logger = logger;
    }

    [HttpGet("Settings")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> GetSettings()
    {
        var data = MailStore.Read(_paths);
        // The stored password is never returned; HasPassword only tells the page whether one
        // exists, which is why SaveSettings treats an empty password as "keep".
        return new
        {
            data.Host,
            data.Port,
            data.Encryption,
            data.UserName,
            HasPassword = data.Password.Length > 0,
            data.FromName,
            data.FromAddress,
            data.AdminAddress,
            data.ServerName,
            data.AllowInvalidCertificate,
            data.Ready
        };
    }

    [HttpPost("Settings")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SaveSettings([FromBody] MailSettingsInput input)
    {
        // Null inputs become empty strings so the Length checks below work; an empty host or
        // sender is allowed and simply leaves mail unconfigured.
        var host = (input.Host ?? string.Empty).Trim();
        var from = (input.FromAddress ?? string.Empty).Trim();
        var admin = (input.AdminAddress ?? string.Empty).Trim();
        var user = (input.UserName ?? string.Empty).Trim();
        // Any value other than "ssl" or "none", including null or a misspelling, is stored as
        // "starttls".
        var encryption = input.Encryption is "ssl" or "none" ? input.Encryption : "starttls";

        // CheckHostName accepts DNS names and IP literals; a value such as "smtp server" with a
        // space yields Unknown and is rejected.
        if (host.Length > 0 && Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            return Fail("Der Servername ist ungültig.");
        }

        // The port is checked even when the host is empty, so a cleared configuration still needs
        // a port from 1 to 65535.
        if (input.Port is < 1 or > 65535)
        {
            return Fail("Der Port muss zwischen 1 und 65535 liegen.");
        }

        if (from.Length > 0 && !SmtpSender.ValidAddress(from))
        {
            return Fail("Die Absenderadresse ist ungültig.");
        }

        if (admin.Length > 0 && !SmtpSender.ValidAddress(admin))
        {
            return Fail("Die Admin-Adresse ist ungültig.");
        }

        // Server und Absenderadresse sind für den ganzen Plugin-Versand
        // da. Läuft diese Instanz als Master, dürfen beide nicht geleert
        // werden, solange kein anderer Betriebsmodus gewählt ist.
        if (host.Length == 0 || from.Length == 0)
        {
            // Only consulted when the save would empty host or sender; an unreadable or missing
            // multi-instance file does not block the save.
            var multi = MultiStore.Read(_paths);
            if (multi is not null && !multi.Unreadable && multi.Mode is "master" or "mastershare")
            {
                return Fail("Diese Instanz läuft als Master. Server und Absenderadresse lassen sich erst leeren, wenn ein anderer Betriebsmodus gewählt ist.");
            }
        }

        // Rejects a setup that would send a username, and with it a password, over an unencrypted
        // connection.
        if (encryption == "none" && user.Length > 0)
        {
            return Fail("Ohne Verschlüsselung wird kein Passwort übertragen. Bitte STARTTLS oder SSL/TLS wählen oder den Benutzernamen leeren.");
        }

        // All checks run before this point, so a rejected request leaves the stored settings
        // untouched.
        MailStore.Update(_paths, settings =>
        {
            settings.Host = host;
            settings.Port = input.Port;
            settings.Encryption = encryption;
            settings.UserName = user;
            settings.FromName = (input.FromName ?? string.Empty).Trim();
            settings.FromAddress = from;
            settings.AdminAddress = admin;
            // A blank server name falls back to "Jellyfin".
            settings.ServerName = string.IsNullOrWhiteSpace(input.ServerName) ? "Jellyfin" : input.ServerName.Trim();
            settings.AllowInvalidCertificate = input.AllowInvalidCertificate;
            // ClearPassword takes precedence over a supplied password; with neither, the stored
            // password stays as it is.
            if (input.ClearPassword)
            {
                settings.Password = string.Empty;
            }
            else if (!string.IsNullOrEmpty(input.Password))
            {
                settings.Password = input.Password;
            }

            // Update needs a value from the lambda; it is not used here.
            return 0;
        });

        _logger.LogInformation("Better-Jellyfin: E-Mail-Einstellungen wurden geändert");
        return new { ok = true };
    }

    [HttpGet("LoginAlert")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> GetLoginAlert()
    {
        var data = MailStore.Read(_paths);
        var alert = data.LoginAlert;
        // The stored value is clamped for reporting, so even an out-of-range value in the file
        // gives a window between MinDays and MaxDays.
        var days = Math.Clamp(alert.RememberDays, LoginAlertSettings.MinDays, LoginAlertSettings.MaxDays);
        var cut = DateTime.UtcNow.AddDays(-days);
        // KnownIps maps each account to its remembered addresses with a last-seen time; only
        // entries at or after the cut are counted. With 30 days, an address last seen 40 days ago
        // is left out, while its account still counts in TrackedAccounts.
        var remembered = data.KnownIps.Values.Sum(v => v.Count(x => x.Value >= cut));
        return new
        {
            RememberDays = days,
            alert.IgnoreLocal,
            alert.AlsoNewDevice,
            RememberedAddresses = remembered,
            TrackedAccounts = data.KnownIps.Count,
            Min = LoginAlertSettings.MinDays,
            Max = LoginAlertSettings.MaxDays
        };
    }

    [HttpPost("LoginAlert")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SaveLoginAlert([FromBody] MailLoginAlertInput input)
    {
        // Uses the same bounds GetLoginAlert clamps to, but here out-of-range input is rejected
        // rather than clamped.
        if (input.RememberDays is < LoginAlertSettings.MinDays or > LoginAlertSettings.MaxDays)
        {
            return Fail("Die Merkdauer muss zwischen " + 1 + " und " + 365 + " Tagen liegen.");
        }

        MailStore.Update(_paths, s =>
        {
            s.LoginAlert.RememberDays = input.RememberDays;
            s.LoginAlert.IgnoreLocal = input.IgnoreLocal;
            s.LoginAlert.AlsoNewDevice = input.AlsoNewDevice;
            return 0;
        });

        _logger.LogInformation("Better-Jellyfin: Anmeldehinweise geändert ({Days} Tage)", input.RememberDays);
        return new { ok = true };
    }

    // Alle gemerkten Anmeldeadressen löschen.
    [HttpPost("LoginAlert/Forget")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> ForgetLoginAddresses()
    {
        MailStore.Update(_paths, s =>
        {
            // Drops the remembered addresses of every account at once; the alert settings
            // themselves stay.
            s.KnownIps.Clear();
            return 0;
        });
        _logger.LogInformation("Better-Jellyfin: Gemerkte Anmeldeadressen wurden gelöscht");
        return new { ok = true };
    }

    [HttpPost("Test")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Test([FromBody] MailTestInput input, CancellationToken token)
    {
        var to = (input.To ?? string.Empty).Trim();
        // The recipient is checked before any send is attempted.
        if (!SmtpSender.ValidAddress(to))
        {
            return Fail("Bitte eine gültige Empfängeradresse angeben.");
        }

        // Sends a fixed plain-text message under the key "test"; MailCenter returns null on
        // success or an error text, which Result maps.
        var error = await MailCenter.SendPlainAsync(
            _paths,
            "test",
            new OutgoingMail(to, "Better-Jellyfin: Testnachricht", "Der E-Mail-Versand funktioniert.", null),
            _logger,
            token).ConfigureAwait(false);
        return Result(error);
    }

    /// <summary>
    /// The failure is returned as a normal result body with ok=false, so the page reads the error
    /// text rather than a status code.
    /// </summary>
    private static ActionResult<object> Fail(string error) => new { ok = false, error };

    /// <summary>
    /// Turns a MailCenter result into the same shape: null means sent, anything else becomes the
    /// error.
    /// </summary>
    private static ActionResult<object> Result(string? error)
        => error is null ? new { ok = true } : new { ok = false, error };

    // Standardvorlagen mit dem aktuellen Stand: angepasste Vorlagen
    // gelten, sonst der Standard.
    [HttpGet("Templates")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> GetTemplates()
    {
        // Read once so every template is resolved against the same snapshot.
        var data = MailStore.Read(_paths);
        return MailTemplates.All.Select(info =>
        {
            // Effective yields the stored custom version when one exists, otherwise the default;
            // Modified tells the page which one it is seeing.
            var effective = MailTemplates.Effective(data, info);
            return new
            {
                info.Key,
                info.Title,
                info.Hint,
                info.HasTrigger,
                Placeholders = info.Placeholders,
                effective.Enabled,
                effective.Subject,
                effective.Body,
                effective.Html,
                Modified = data.Templates.ContainsKey(info.Key)
            };
        }).ToList();
    }

    // Speichert eine (angepasste) Vorlage.
    [HttpPost("Templates/{key}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SaveTemplate([FromRoute] string key, [FromBody] MailTemplateInput input)
    {
        // Only known template keys are accepted, so this route cannot add arbitrary entries to
        // Templates.
        if (MailTemplates.Info(key) is null)
        {
            return Fail("Unbekannte Vorlage.");
        }

        var subject = (input.Subject ?? string.Empty).Trim();
        var body = (input.Body ?? string.Empty).Trim();

        // Checked after trimming, so a whitespace-only subject or body counts as empty.
        if (subject.Length == 0 || body.Length == 0)
        {
            return Fail("Betreff und Text dürfen nicht leer sein.");
        }

        // The limit counts characters of the trimmed body; inline base64 images exceed it quickly,
        // hence the hint to upload them.
        if (body.Length > 500000)
        {
            return Fail("Der Text ist größer als 500 KB. Bilder bitte hochladen statt einbetten.");
        }

        // The pattern allows spaces inside the braces, so "{{ link }}" passes and "{link}" does
        // not.
        if (key == "passwordReset" && !Regex.IsMatch(body, @"\{\{\s*link\s*\}\}"))
        {
            return Fail("Diese Vorlage muss {{link}} enthalten, sonst bekommt niemand den Link zum Zurücksetzen.");
        }

        // The entry for the key is replaced as a whole, so Enabled, Subject, Body and Html are
        // always stored together.
        MailStore.Update(_paths, s => s.Templates[key] = new MailTemplate
        {
            Enabled = input.Enabled,
            Subject = subject,
            Body = body,
            Html = input.Html
        });

        return new { ok = true };
    }

    // Setzt eine Vorlage auf den Standard zurück.
    [HttpPost("Templates/{key}/Reset")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> ResetTemplate([FromRoute] string key)
    {
        // Removing the custom entry makes Effective fall back to the default; for an unknown or
        // unmodified key nothing changes and ok is still returned.
        MailStore.Update(_paths, s => s.Templates.Remove(key));
        return new { ok = true };
    }

    [HttpPost("Templates/{key}/Test")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> TestTemplate([FromRoute] string key, [FromBody] MailTestInput input, CancellationToken token)
    {
        var to = (input.To ?? string.Empty).Trim();
        if (!SmtpSender.ValidAddress(to))
        {
            return Fail("Bitte eine gültige Empfängeradresse angeben.");
        }

        // Beispielwerte, damit auch Vorlagen mit Platzhaltern als Test
        // verschickt werden können.
        var sample = new Dictionary<string, string>
        {
            ["user"] = "Beispielname",
            ["email"] = "name@example.com",
            ["device"] = "Beispielgerät (Jellyfin Web)",
            ["ip"] = "192.0.2.1",
            ["change"] = "Beispiel für eine Änderung.",
            ["link"] = "https://example.com/beispiel",
            ["code"] = "123456",
            ["reason"] = "Beispiel für eine Begründung.",
            ["domain"] = "https://example.com",
            ["note"] = "Beispiel für eine persönliche Nachricht.",
            ["regkey"] = "Dein Registrierungsschlüssel: BEISPIEL"
        };
        // The template goes through the same send path as real mails; the sample values fill every
        // placeholder name this controller uses.
        var error = await MailCenter.SendTemplateAsync(_paths, key, to, sample, _logger, true, token).ConfigureAwait(false);
        return Result(error);
    }

    // Einladungen an eine oder mehrere Adressen verschicken, auf Wunsch
    // mit einem neuen oder einem bestehenden Registrierungsschlüssel.
    [HttpPost("Invite")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Invite([FromBody] MailInviteInput input, CancellationToken token)
    {
        // This snapshot is reused for the readiness check, the template check and the later
        // {{regkey}} test.
        var data = MailStore.Read(_paths);
        if (!data.Ready)
        {
            return Fail("Der E-Mail-Versand ist noch nicht eingerichtet.");
        }

        // The null-forgiving operator relies on "invitation" being a known template key.
        var info = MailTemplates.Info("invitation")!;
        if (!MailTemplates.Effective(data, info).Enabled)
        {
            return Fail("Die Vorlage „Einladung“ ist ausgeschaltet.");
        }

        // Invitation links are built from this base address, so without it no usable link can be
        // sent.
        var domain = MailImages.LinkBase(_paths);
        if (domain.Length == 0)
        {
            return Fail("Es ist keine Server-Adresse bekannt. Trage sie unter „Link-Adressen“ ein.");
        }

        var list = Regex.Split(input.To ?? string.Empty, @"[\s,;]+")
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (list.Count == 0)
        {
            return Fail("Bitte mindestens eine Empfängeradresse angeben.");
        }

        // Counted after deduplication, so 25 entries containing five duplicates still pass.
        if (list.Count > 20)
        {
            return Fail("Bitte höchstens 20 Adressen auf einmal.");
        }

        // The first invalid address is named, and nothing is sent if any address fails.
        var wrong = list.FirstOrDefault(v => !SmtpSender.ValidAddress(v));
        if (wrong is not null)
        {
            return Fail("Diese Adresse ist ungültig: " + wrong);
        }

        var name = (input.Name ?? string.Empty).Trim();
        var note = (input.Note ?? string.Empty).Trim();
        if (name.Length > 80 || note.Length > 1000)
        {
            return Fail("Name oder persönliche Nachricht sind zu lang.");
        }

        // Wie lange der Einladungslink oder der uebergebene Schluessel
        // gelten soll.
        var hours = input.Hours > 0 ? input.Hours : 72;
        // Zero or negative hours mean the 72-hour default; 720 hours is the 30-day ceiling.
        if (hours > 720)
        {
            return Fail("Ein Einladungslink gilt höchstens 30 Tage.");
        }

        var now = DateTime.UtcNow;
        // until stays in UTC for storage; only the text shown in the mail is converted.
        var until = now.AddHours(hours);
        // Zeit in der Ortszeit des Servers. Die Datei haelt derweil UTC.
        var untilText = until.ToLocalTime().ToString("dd.MM.yyyy, HH:mm", CultureInfo.GetCultureInfo("de-DE")) + " Uhr";

        if (input.Mode == "account")
        {
            // Account mode is handed the already validated list, texts and expiry; the key
            // handling below is skipped for it.
            return await InviteAccountAsync(input, list, name, note, hours, untilText, domain, token).ConfigureAwait(false);
        }

        // Without a key the invitation links to the bare server address and regkey stays empty.
        var keyText = string.Empty;
        var invitationLink = domain;

        // Schluessel anlegen oder einen bestehenden uebergeben.
        if (input.NewKey)
        {
            // A new key is only created while registration is enabled; otherwise nothing is
            // written.
            if (!SignupStore.Read(_paths).Enabled)
            {
                return Fail("Die Registrierung ist ausgeschaltet. Schalte sie unter Benutzer › Registrierung ein oder lege das Konto direkt an.");
            }

            string plain;
            plain = SignupKeys.Create();
            // The label ends in the single address or, for three recipients, in "· 3 Personen",
            // and is cut to 80 characters when stored.
            var label = "Einladung " + now.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
                + (list.Count == 1 ? " · " + list[0] : " · " + list.Count + " Personen");
            SignupStore.Update(_paths, d =>
            {
                // Only the hash and the first five characters as a hint are stored; the plain key
                // is used just for the mail text and link built below. MaxUses equals the number
                // of recipients, giving one registration each, and the key expires at until.
                d.Keys.Add(new SignupKey
                {
                    Label = label.Length > 80 ? label.Substring(0, 80) : label,
                    Hash = SignupKeys.Hash(plain),
                    Hint = plain.Substring(0, 5),
                    Rights = d.DefaultRights,
                    Expires = until,
                    MaxUses = list.Count,
                    AutoApprove = input.AutoApprove,
                    Created = now
                });
                return 0;
            });

            // The expiry is shown in server local time.
            keyText = "Dein Registrierungsschlüssel: " + plain + " (gültig bis " + untilText + ")";
            invitationLink = MailImages.SignupLink(domain, plain);

            // When the effective template has no {{regkey}} placeholder, the key text is appended
            // to the personal note so it still reaches the recipient; an empty note becomes just
            // the key text.
            if (!MailTemplates.Effective(data, info).Body.Contains("{{regkey}}", StringComparison.Ordinal))
            {
                note = note.Length == 0 ? keyText : note + "\n\n" + keyText;
            }
        }
        else if (!string.IsNullOrWhiteSpace(input.Key))
        {
            // Checked against the signup store at the current time; a null result is treated as
            // unknown or expired.
            var peek = SignupKeys.Peek(SignupStore.Read(_paths), input.Key, DateTime.UtcNow);
            if (peek is null)
            {
                return Fail("Diesen Registrierungsschlüssel gibt es nicht, oder er ist nicht mehr gültig.");
            }

            // MaxUses 0 is treated as unlimited. With MaxUses 5 and Uses 3, two uses remain, so
            // inviting three people is refused.
            if (peek.MaxUses > 0 && peek.MaxUses - peek.Uses < list.Count)
            {
                return Fail("Dieser Schlüssel reicht nur noch für " + (peek.MaxUses - peek.Uses) + " Registrierung(en), du lädst aber " + list.Count + " Personen ein.");
            }

            // The mail shows the key as entered (trimmed), while the link carries its normalized
            // form.
            keyText = "Dein Registrierungsschlüssel: " + input.Key.Trim();
            invitationLink = MailImages.SignupLink(domain, SignupKeys.Normalize(input.Key));

            if (!MailTemplates.Effective(data, info).Body.Contains("{{regkey}}", StringComparison.Ordinal))
            {
                note = note.Length == 0 ? keyText : note + "\n\n" + keyText;
            }
        }

        // Every recipient gets the same values; without a name the greeting uses "du".
        var values = new Dictionary<string, string>
        {
            ["user"] = name.Length > 0 ? name : "du",
            ["link"] = invitationLink,
            ["domain"] = domain,
            ["note"] = note,
            ["regkey"] = keyText
        };
        var failed = new List<string>();
        // Sent one after another; a failure is recorded and the loop moves on to the next address.
        foreach (var to in list)
        {
            var error = await MailCenter.SendTemplateAsync(_paths, "invitation", to, values, _logger, true, token).ConfigureAwait(false);
            if (error is not null)
            {
                failed.Add(to + " (" + error + ")");
            }
        }

        // A single failure turns the reply into ok=false naming only the failed addresses; mails
        // already sent and a newly created key remain.
        return failed.Count == 0
            ? new { ok = true, sent = list.Count }
            : Fail("Nicht versendet: " + string.Join(", ", failed));
    }

    // Link-Adressen, die in den Mails verwendet werden.
    [HttpPost("Links")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SaveLinks([FromBody] MailLinksInput input)
    {
        var url = (input.Url ?? string.Empty).Trim().TrimEnd('/');
        var approved = (input.Approved ?? string.Empty).Trim();
        var admin = (input.Admin ?? string.Empty).Trim();

        // All three values go through ValidLink, empty ones included.
        if (!MailImages.ValidLink(url) || !MailImages.ValidLink(approved) || !MailImages.ValidLink(admin))
        {
            return Fail("Bitte vollständige Adressen mit http:// oder https:// eintragen.");
        }

        MailStore.Update(_paths, s =>
        {
            s.LinkUrl = url;
            s.LinkApproved = approved;
            s.LinkAdmin = admin;
            // Update needs a value from the lambda; this one is not used.
            return true;
        });
        return new { ok = true };
    }

    // Ersetzt die eigenen Platzhalter; leere Werte fallen weg.
    [HttpPost("Placeholders")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SavePlaceholders([FromBody] MailPlaceholdersInput input)
    {
        // Empty values are dropped first, so clearing a field in the form deletes that
        // placeholder.
        var values = (input.Values ?? new())
            .Where(pair => !string.IsNullOrEmpty(pair.Value))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        // The limit of 50 applies after empty values are dropped.
        if (values.Count > 50)
        {
            return Fail("Es sind höchstens 50 Platzhalter möglich.");
        }

        // Each pair is checked by CheckPlaceholder, and the first error aborts the save before
        // anything is written.
        foreach (var (key, value) in values)
        {
            var error = MailTemplates.CheckPlaceholder(key, value);
            if (error is not null)
            {
                return Fail(error);
            }
        }

        // The whole dictionary is replaced, so placeholders missing from the request are removed.
        MailStore.Update(_paths, s => s.Placeholders = values);
        return new { ok = true };
    }

    // Hochgeladene Bilder und die Einstellungen zur Gestaltung der Mails.
    [HttpGet("Images")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> GetImages()
    {
        // Runs first, so the address of this request is stored before the settings below are read.
        RememberAddress();
        var data = MailStore.Read(_paths);
        // List yields name and size pairs, which are renamed here for the page.
        var list = MailImages.List(_paths)
            .Select(i => new { name = i.Item1, size = i.Item2 }).ToList();

        return new
        {
            baseUrl = MailImages.PublicBase(_paths),
            logo = data.LogoImage,
            logoHtml = MailImages.LogoHtml(MailImages.LogoAddress(_paths, data), data.ServerName),
            accent = MailImages.Accent(),
            background = MailImages.BackgroundAddress(_paths),
            placeholders = data.Placeholders,
            linkUrl = data.LinkUrl,
            linkApproved = data.LinkApproved,
            linkAdmin = data.LinkAdmin,
            linkBase = MailImages.LinkBase(_paths),
            images = list
        };
    }

    // Merkt sich die Adresse, unter der Jellyfin aufgerufen wird.
    private void RememberAddress()
    {
        // Hinter einem Proxy zaehlt der weitergereichte Host.
        var forwarded = Request.Headers["X-Forwarded-Host"].ToString().Split(',')[0].Trim();
        // The first X-Forwarded-Host entry takes precedence over the request host, port included.
        var host = forwarded.Length > 0 ? forwarded : Request.Host.Value ?? string.Empty;
        var hostname = host.Split(':')[0];
        // Empty names, localhost and IP literals are ignored, so only a host name is remembered.
        if (hostname.Length == 0 || hostname.Equals("localhost", StringComparison.OrdinalIgnoreCase) || IPAddress.TryParse(hostname, out _))
        {
            return;
        }

        // Ebenso das weitergereichte Protokoll.
        var protocolForwarded = Request.Headers["X-Forwarded-Proto"].ToString().Split(',')[0].Trim();
        // A forwarded protocol is used only when it is exactly "http" or "https"; otherwise the
        // scheme the server saw applies.
        var protocol = protocolForwarded is "http" or "https" ? protocolForwarded : Request.Scheme;
        // PathBase keeps a sub-path such as "/jellyfin" in the remembered URL.
        var url = protocol + "://" + host + Request.PathBase.Value;

        // Writes only on a change, so repeated page loads do not rewrite the store.
        if (MailStore.Read(_paths).DetectedUrl != url)
        {
            MailStore.Update(_paths, s => s.DetectedUrl = url);
        }
    }

    // Bilder kommen als Base64-Zeichenkette, daher ist die Anfrage groesser
    // als das Bild selbst.
    [HttpPost("Images")]
    [Authorize(Policy = "RequiresElevation")]
    [RequestSizeLimit(8_000_000)]
    public ActionResult<object> UploadImage([FromBody] MailImageInput input)
    {
        var data = input.Data ?? string.Empty;
        byte[] bytes;
        try
        {
            // Everything up to the first comma is skipped, so both a data URL like
            // "data:image/png;base64,..." and bare base64 work; without a comma IndexOf gives -1
            // and the slice starts at 0.
            bytes = Convert.FromBase64String(data[(data.IndexOf(',', StringComparison.Ordinal) + 1)..]);
        }
        catch (FormatException)
        {
            return Fail("Die Datei konnte nicht gelesen werden.");
        }

        // The limit applies to the decoded bytes, not to the request; an empty result is rejected
        // too.
        if (bytes.Length == 0 || bytes.Length > MailImages.MaxBytes)
        {
            return Fail("Bilder dürfen höchstens 5 MB groß sein.");
        }

        // The type is taken from the file content, not from a name or data-URL prefix; null means
        // none of the allowed formats was recognized.
        var extension = MailImages.Detect(bytes);
        if (extension is null)
        {
            return Fail("Erlaubt sind PNG, JPEG, GIF und WebP.");
        }

        // Checked before saving, so at the limit nothing is written.
        if (MailImages.List(_paths).Count >= MailImages.MaxCount)
        {
            return Fail("Es sind schon " + 200 + " Bilder gespeichert. Bitte lösche zuerst alte.");
        }

        // Save chooses the stored name, which is returned so the page can refer to the image.
        var name = MailImages.Save(_paths, bytes, extension);
        _logger.LogInformation("Better-Jellyfin: E-Mail-Bild {Name} wurde hochgeladen", name);
        return new { ok = true, name };
    }

    // Welches der bereits hochgeladenen Bilder im Kopf der Mails steht;
    // ein leerer Name entfernt das Logo.
    [HttpPost("Logo")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SetLogo([FromBody] MailLogoInput input)
    {
        var name = input.Name ?? string.Empty;
        // A non-empty name must still resolve to a stored file; an empty name clears the logo.
        if (name.Length > 0 && MailImages.PathOf(_paths, name) is null)
        {
            return Fail("Dieses Bild gibt es nicht mehr.");
        }

        MailStore.Update(_paths, s => s.LogoImage = name);
        return new { ok = true };
    }

    [HttpDelete("Images/{name}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> DeleteImage([FromRoute] string name)
    {
        // When PathOf does not resolve the name, nothing is deleted and ok is returned all the
        // same.
        var path = MailImages.PathOf(_paths, name);
        if (path is not null)
        {
            System.IO.File.Delete(path);
        }

        return new { ok = true };
    }

    // Anonym erreichbar, weil Mail-Programme die Bilder ohne Anmeldung laden.
    // Die Namen sind Zufallswerte.
    [HttpGet("Images/{name}")]
    [AllowAnonymous]
    public ActionResult Image([FromRoute] string name)
    {
        // Uses the same PathOf lookup as deletion, so only resolvable names are served and
        // anything else gets 404.
        var path = MailImages.PathOf(_paths, name);
        if (path is null)
        {
            return NotFound();
        }

        // Long immutable caching lets mail clients reuse the file; nosniff keeps browsers to the
        // content type that ContentType derives from the name.
        Response.Headers.CacheControl = "public, max-age=31536000, immutable";
        Response.Headers.XContentTypeOptions = "nosniff";
        return PhysicalFile(path, MailImages.ContentType(name));
    }

    // Protokoll der zuletzt verschickten Mails.
    [HttpGet("Log")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> GetLog()
        => MailStore.Read(_paths).Log.Select(e => new { e.At, e.Key, e.To, e.Ok, e.Error }).ToList();

    // Alle Konten mit ihrer hinterlegten Adresse.
    [HttpGet("Users")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> GetUsers()
    {
        // Addresses are keyed by the account id in "N" format (32 hex digits, no hyphens), the
        // same key Store writes.
        var data = MailStore.Read(_paths);
        return _users.GetUsers()
            .OrderBy(u => u.Username)
            .Select(u => new
            {
                Id = u.Id.ToString("N"),
                Name = u.Username,
                Address = data.UserAddresses.GetValueOrDefault(u.Id.ToString("N"), string.Empty)
            })
            .ToList();
    }

    // Adresse eines Kontos setzen.
    [HttpPost("Users/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SetUser([FromRoute] Guid id, [FromBody] MailAddressInput input)
    {
        // An unknown id gets an ok=false body, not a 404.
        var user = _users.GetUserById(id);
        return user is null ? Fail("Benutzer nicht gefunden.") : Store(id, user.Username, input.Email);
    }

    // Eigenes Postfach des angemeldeten Kontos.
    [HttpGet("MyAddress")]
    public ActionResult<object> GetMine()
    {
        // The id comes from the Jellyfin-UserId claim; a missing or malformed claim gives 401.
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id))
        {
            return Unauthorized();
        }

        // An account without a stored address gets an empty string.
        return new { address = MailStore.Read(_paths).UserAddresses.GetValueOrDefault(id.ToString("N"), string.Empty) };
    }

    [HttpPost("MyAddress")]
    public ActionResult<object> SetMine([FromBody] MailAddressInput input)
    {
        // The account must still exist as well, because Store needs its username for the log entry
        // and the notice.
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id) || _users.GetUserById(id) is not { } user)
        {
            return Unauthorized();
        }

        return Store(id, user.Username, input.Email);
    }

    // Benachrichtigungen des angemeldeten Kontos.
    [HttpGet("MyNotices")]
    public ActionResult<object> GetMyNotices()
    {
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id) || _users.GetUserById(id) is not { } user)
        {
            return Unauthorized();
        }

        // Administrators see every notice; other accounts only those not marked AdminOnly.
        var admin = user.HasPermission(PermissionKind.IsAdministrator);
        return NoticeList(id.ToString("N"), n => admin || !n.AdminOnly);
    }

    [HttpPost("MyNotices")]
    public ActionResult<object> SetMyNotices([FromBody] MailNoticesInput input)
    {
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id) || _users.GetUserById(id) is not { } user)
        {
            return Unauthorized();
        }

        var admin = user.HasPermission(PermissionKind.IsAdministrator);
        MailStore.Update(_paths, s =>
        {
            // The same filter used for listing is passed to Store together with the submitted
            // values; a missing map is passed as empty.
            MailNotices.Store(s, id.ToString("N"), input.Values ?? new Dictionary<string, bool>(), n => admin || !n.AdminOnly);
            return 0;
        });
        return new { ok = true };
    }

    // Benachrichtigungen für die Admin-Mail-Adresse. Nur Administratoren.
    [HttpGet("AddressNotices")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> GetAddressNotices()
        => NoticeList("adminAddress", n => n.AdminOnly);

    [HttpPost("AddressNotices")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SetAddressNotices([FromBody] MailNoticesInput input)
    {
        MailStore.Update(_paths, s =>
        {
            // "adminAddress" is the owner key for the admin mailbox, and only AdminOnly notices
            // are passed for it.
            MailNotices.Store(s, "adminAddress", input.Values ?? new Dictionary<string, bool>(), n => n.AdminOnly);
            return 0;
        });
        return new { ok = true };
    }

    /// <summary>
    /// Shared by both notice lists: owner is an account id in "N" format or "adminAddress", and
    /// Wants reports for each notice whether that owner has it enabled.
    /// </summary>
    private ActionResult<object> NoticeList(string owner, Func<MailNotice, bool> allowed)
    {
        var data = MailStore.Read(_paths);
        var list = MailNotices.All
            .Where(allowed)
            .Select(n => new { n.Key, n.Title, n.Hint, n.AdminOnly, Enabled = MailNotices.Wants(data, owner, n.Key) });
        return new { all = list };
    }

    // Leere Eingabe entfernt das Postfach. Wird eine vorhandene Adresse
    // geändert, bekommt die alte Adresse einen Hinweis.
    private ActionResult<object> Store(Guid id, string name, string? email)
    {
        var value = (email ?? string.Empty).Trim();
        // An empty value skips validation because it means "remove the address".
        if (value.Length > 0 && !SmtpSender.ValidAddress(value))
        {
            return Fail("Die E-Mail-Adresse ist ungültig.");
        }

        var key = id.ToString("N");
        // Update returns the lambda's result, here the address held before the change, so reading
        // the old value and writing the new one happen in one call.
        var previous = MailStore.Update(_paths, s =>
        {
            var old = s.UserAddresses.GetValueOrDefault(key, string.Empty);
            // Empty input deletes the entry rather than storing an empty string.
            if (value.Length == 0)
            {
                s.UserAddresses.Remove(key);
            }
            else
            {
                s.UserAddresses[key] = value;
            }

            return old;
        });

        // The old address is notified only if one existed and it differs ignoring case; changing
        // only letter case or setting a first address sends nothing, while removing an address
        // does notify the old one.
        if (previous.Length > 0 && !string.Equals(previous, value, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Better-Jellyfin: E-Mail-Adresse von {User} wurde geändert", name);
            MailCenter.NotifyAddress(_paths, previous, name, "securityChange",
                new Dictionary<string, string> { ["change"] = "Die E-Mail-Adresse deines Kontos wurde geändert." }, _logger);
        }

        return new { ok = true };
    }
}
