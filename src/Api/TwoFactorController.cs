using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Die Zwei-Faktor-Anmeldung: wer sie eingerichtet hat, und die Schalter dafür.
/// </summary>
[ApiController]
[Authorize]
[Route("BetterJellyfin/TwoFactor")]
public class TwoFactorController(IApplicationPaths paths, IUserManager users, ILogger<TwoFactorController> logger) : ControllerBase
{
    private readonly IApplicationPaths _paths = paths;
    private readonly IUserManager _users = users;
    private readonly ILogger<TwoFactorController> _logger = logger;

    /// <summary>Wie lange ein begonnener Einrichtungslauf gilt.</summary>
    private const int PendingMinutes = 15;

    /// <summary>Das eigene Konto.</summary>
    private Jellyfin.Database.Implementations.Entities.User? Me()
    {
        // Resolves the caller from the "Jellyfin-UserId" claim. A missing or unparsable claim
        // yields null, and every endpoint treats that as not signed in.
        return Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out Guid id) ? _users.GetUserById(id) : null;
    }

    /// <summary>Die Antwort mit dem Grund, wenn es nicht geklappt hat.</summary>
    private static ActionResult<object> Fail(string error)
    {
        return new { ok = false, error };
    }

    /// <summary>Ob das Konto ein vorübergehendes ist.</summary>
    private bool IsTemp(Guid id)
    {
        return TempStore.Read(_paths).Profiles.ContainsKey(TempOps.Key(id));
    }

    /// <summary>Die E-Mail-Adresse des Kontos, wie sie unter „Deine Angaben“ gepflegt wird.</summary>
    private string Address(Guid id)
    {
        return MailStore.Read(_paths).UserAddresses.GetValueOrDefault(id.ToString("N"), string.Empty);
    }

    private async Task<bool> PasswordOk(Jellyfin.Database.Implementations.Entities.User user, string? password)
    {
        // An account without a password counts as confirmed, so these steps need no password for
        // it. Only accounts that have a password are checked against it.
        if (_users.GetUserDto(user).HasPassword != true)
        {
            return true;
        }

        try
        {
            // The last argument is false, so this is a plain credential check rather than a full
            // sign-in. Any exception other than cancellation is read as a wrong password, and
            // cancellation still propagates.
            return await _users.AuthenticateUser(user.Username, password ?? string.Empty, ClientIpResolver.Text(HttpContext) ?? string.Empty, false).ConfigureAwait(false) is not null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Was über meine Zwei-Faktor-Anmeldung bekannt ist.</summary>
    [HttpGet("Me")]
    public ActionResult<object> State()
    {
        Jellyfin.Database.Implementations.Entities.User? me = Me();
        if (me is null)
        {
            return Unauthorized();
        }

        TwoFactorData data = TwoFactorStore.Read(_paths);
        data.Users.TryGetValue(me.Id.ToString("N"), out TwoFactorUser? cur);
        bool temp = IsTemp(me.Id);
        // Temporary accounts are never forced into two-step sign-in. For everyone else the
        // required level depends on whether the account is an administrator.
        bool forced = !temp && data.Settings.Required(_users.GetUserDto(me).Policy.IsAdministrator);

        return new
        {
            allowApp = data.Settings.AllowApp,
            allowMail = data.Settings.AllowMail,
            required = forced,
            method = cur?.Method ?? string.Empty,
            since = cur?.Since,
            left = cur?.Recovery.Count ?? 0,
            hasPassword = _users.GetUserDto(me).HasPassword == true,
            hasAddress = Address(me.Id).Length > 0,
            mailReady = MailStore.Read(_paths).Ready,
            temp = IsTemp(me.Id),
        };
    }

    /// <summary>Beginnt die Einrichtung mit einer Authenticator-App.</summary>
    [HttpPost("Me/Totp")]
    public async Task<ActionResult<object>> StartTotp([FromBody] TwoFactorInput input)
    {
        Jellyfin.Database.Implementations.Entities.User? me = Me();
        if (me is null || IsTemp(me.Id))
        {
            return Fail("Für dieses Konto gibt es keine Zwei-Faktor-Anmeldung.");
        }

        TwoFactorSettings settings = TwoFactorStore.Read(_paths).Settings;
        if (!settings.AllowApp)
        {
            return Fail("Die Anmeldung mit Authenticator-App hat der Administrator ausgeschaltet.");
        }

        if (!await PasswordOk(me, input.Password).ConfigureAwait(false))
        {
            return Fail("Das Passwort stimmt nicht.");
        }

        // The new secret is held only as pending here. The active secret and method stay untouched
        // until a code from the app confirms it, so a login that already uses the app keeps
        // working during a restart of setup.
        string secret = Totp.NewSecret();
        TwoFactorStore.Update(_paths, d =>
        {
            if (!d.Users.TryGetValue(me.Id.ToString("N"), out TwoFactorUser? u))
            {
                // The entry is created only on first setup. Starting again later overwrites
                // PendingSecret and PendingAt, which also restarts the 15-minute window.
                u = d.Users[me.Id.ToString("N")] = new TwoFactorUser();
            }

            u.PendingSecret = secret;
            u.PendingAt = DateTime.UtcNow;
            return 0;
        });

        string issuer = settings.Issuer;
        if (issuer.Length == 0)
        {
            string? name = MailStore.Read(_paths).ServerName;
            // The issuer shown in the authenticator app falls back first to the mail server name
            // and then to "Jellyfin". For example, an empty Issuer and an empty ServerName give
            // "Jellyfin".
            issuer = name is { Length: > 0 } ? name : "Jellyfin";
        }

        return new { ok = true, secret, uri = Totp.Uri(issuer, me.Username, secret) };
    }

    /// <summary>Der erste Code aus der App. Erst dann gilt die Zwei-Faktor-Anmeldung; die Wiederherstellungscodes gibt es hier.</summary>
    [HttpPost("Me/Totp/Confirm")]
    public ActionResult<object> ConfirmTotp([FromBody] TwoFactorInput input)
    {
        Jellyfin.Database.Implementations.Entities.User? me = Me();
        if (me is null)
        {
            return Unauthorized();
        }

        // Die Zeit ist die des Servers, nicht die des Geräts.
        DateTime now = DateTime.UtcNow;
        // Recovery codes are generated before the update so the plain codes can be returned to the
        // caller once. Only their hashes are stored.
        List<string> codes = RecoveryCodes.Create(10);
        string? failed = TwoFactorStore.Update(_paths, d =>
        {
            // Setup fails if nothing is pending, or if more than PendingMinutes have passed since
            // it began. With a start at 12:00, a code sent at 12:16 is rejected. A pending entry
            // with no start time never expires here.
            if (!d.Users.TryGetValue(me.Id.ToString("N"), out TwoFactorUser? u) || u.PendingSecret.Length == 0 || (u.PendingAt is { } begun && begun.AddMinutes(PendingMinutes) < now))
            {
                return "Die Einrichtung ist abgelaufen. Bitte beginne neu.";
            }

            // The matched time step is returned and stored as LastStep below, so the same code
            // cannot be used again later.
            long? step = Totp.Match(u.PendingSecret, input.Code?.Trim(), now, 0);
            if (step is null)
            {
                return "Der Code stimmt nicht. Prüfe, ob die Uhr deines Handys richtig geht.";
            }

            u.Method = "totp";
            u.Secret = u.PendingSecret;
            u.PendingSecret = string.Empty;
            u.PendingAt = null;
            // LastStep records the step that confirmed setup, which stops that first code from
            // being replayed.
            u.LastStep = step.Value;
            u.Since = now;
            u.Recovery = codes.Select(RecoveryCodes.Hash).ToList();
            return null;
        });

        if (failed is not null)
        {
            return Fail(failed);
        }

        MultiAudit.Add("twofactor.enabled", me.Username, "TwoFactor", "ok", "totp");
        return new { ok = true, codes };
    }

    /// <summary>Beginnt die Einrichtung mit Codes per E-Mail und schickt den ersten Code.</summary>
    [HttpPost("Me/Mail")]
    public async Task<ActionResult<object>> StartMail([FromBody] TwoFactorInput input, CancellationToken token)
    {
        Jellyfin.Database.Implementations.Entities.User? me = Me();
        if (me is null || IsTemp(me.Id))
        {
            return Fail("Für dieses Konto gibt es keine Zwei-Faktor-Anmeldung.");
        }

        if (!TwoFactorStore.Read(_paths).Settings.AllowMail)
        {
            return Fail("Codes per E-Mail hat der Administrator ausgeschaltet.");
        }

        if (!await PasswordOk(me, input.Password).ConfigureAwait(false))
        {
            return Fail("Das Passwort stimmt nicht.");
        }

        string address = Address(me.Id);
        if (address.Length == 0)
        {
            return Fail("Hinterlege zuerst oben unter „Deine Angaben“ eine E-Mail-Adresse.");
        }

        // A null result means a code was issued too recently. The user message speaks of waiting
        // about a minute.
        string? code = TwoFactorRuntime.IssueMail(me.Id.ToString("N"), DateTime.UtcNow);
        if (code is null)
        {
            return Fail("Es wurde gerade ein Code verschickt. Bitte warte eine Minute.");
        }

        string? failed = await MailCenter.SendPlainAsync(_paths, "twofactor", new OutgoingMail(address, "Code zur Einrichtung", $"Hallo {me.Username},\n\ndein Code lautet: {code}\n\nEr gilt 10 Minuten.", null), _logger, token).ConfigureAwait(false);
        return failed is null ? new { ok = true } : Fail(failed);
    }

    /// <summary>Der Code aus der Mail. Erst dann gilt die Zwei-Faktor-Anmeldung, und erst dann gibt es die Wiederherstellungscodes.</summary>
    [HttpPost("Me/Mail/Confirm")]
    public ActionResult<object> ConfirmMail([FromBody] TwoFactorInput input)
    {
        Jellyfin.Database.Implementations.Entities.User? me = Me();
        if (me is null)
        {
            return Unauthorized();
        }

        string key = me.Id.ToString("N");
        // The mail code is checked and consumed before anything is written. A wrong or expired
        // code changes no stored state.
        if (!TwoFactorRuntime.TakeMail(key, input.Code?.Trim(), DateTime.UtcNow))
        {
            return Fail("Der Code stimmt nicht oder ist abgelaufen.");
        }

        List<string> codes = RecoveryCodes.Create(10);
        TwoFactorStore.Update(_paths, d =>
        {
            if (!d.Users.TryGetValue(key, out TwoFactorUser? u))
            {
                u = d.Users[key] = new TwoFactorUser();
            }

            u.Method = "mail";
            // The app secret is cleared, so switching from the app to mail leaves no usable TOTP
            // secret behind.
            u.Secret = string.Empty;
            u.PendingSecret = string.Empty;
            u.Since = DateTime.UtcNow;
            u.Recovery = codes.Select(RecoveryCodes.Hash).ToList();
            return 0;
        });

        MultiAudit.Add("twofactor.enabled", me.Username, "TwoFactor", "ok", "mail");
        return new { ok = true, codes };
    }

    /// <summary>Frische Wiederherstellungscodes; die alten gelten ab sofort nicht mehr.</summary>
    [HttpPost("Me/Recovery")]
    public async Task<ActionResult<object>> NewRecovery([FromBody] TwoFactorInput input)
    {
        Jellyfin.Database.Implementations.Entities.User? me = Me();
        // Renewing codes requires two-step sign-in to be active already. That check is also what
        // guarantees the entry indexed below exists.
        if (me is null || TwoFactorStore.Active(_paths, me.Id) is null)
        {
            return Fail("Die Zwei-Faktor-Anmeldung ist nicht eingeschaltet.");
        }

        if (!await PasswordOk(me, input.Password).ConfigureAwait(false))
        {
            return Fail("Das Passwort stimmt nicht.");
        }

        List<string> codes = RecoveryCodes.Create(10);
        TwoFactorStore.Update(_paths, d =>
        {
            // The new list replaces the old one, which immediately invalidates every earlier
            // recovery code.
            d.Users[me.Id.ToString("N")].Recovery = codes.Select(RecoveryCodes.Hash).ToList();
            return 0;
        });
        return new { ok = true, codes };
    }

    /// <summary>Ausschalten, mit Passwort und einem gültigen Code.</summary>
    [HttpPost("Me/Disable")]
    public async Task<ActionResult<object>> Disable([FromBody] TwoFactorInput input)
    {
        Jellyfin.Database.Implementations.Entities.User? me = Me();
        if (me is null || TwoFactorStore.Active(_paths, me.Id) is null)
        {
            return Fail("Die Zwei-Faktor-Anmeldung ist nicht eingeschaltet.");
        }

        if (!await PasswordOk(me, input.Password).ConfigureAwait(false))
        {
            return Fail("Das Passwort stimmt nicht.");
        }

        string? code = input.Code?.Trim();
        // Disabling needs both the password and a currently valid second factor. A stolen password
        // alone cannot switch it off.
        if (!TwoFactorCheck.Accept(_paths, me.Id, code, DateTime.UtcNow))
        {
            return Fail("Der Code stimmt nicht.");
        }

        // Removing the whole entry also drops any pending setup and all recovery codes.
        TwoFactorStore.Update(_paths, d => d.Users.Remove(me.Id.ToString("N")));
        MultiAudit.Add("twofactor.disabled", me.Username, "TwoFactor", "ok", string.Empty);
        return new { ok = true };
    }

    /// <summary>Schickt den Code per E-Mail noch einmal.</summary>
    [HttpPost("Me/SendCode")]
    public async Task<ActionResult<object>> SendCode(CancellationToken token)
    {
        Jellyfin.Database.Implementations.Entities.User? me = Me();
        // A new code is sent only when mail is the active method. It is not used for accounts that
        // have the app active.
        if (me is null || TwoFactorStore.Active(_paths, me.Id) is not { Method: "mail" })
        {
            return Fail("Nur bei E-Mail als zweitem Faktor.");
        }

        if (TwoFactorRuntime.IssueMail(me.Id.ToString("N"), DateTime.UtcNow) is not { } code)
        {
            return Fail("Es wurde gerade ein Code verschickt. Bitte warte eine Minute.");
        }

        string? failed = await MailCenter.SendPlainAsync(_paths, "twofactor", new OutgoingMail(Address(me.Id), "Dein Code", $"Dein Code lautet: {code}", null), _logger, token).ConfigureAwait(false);
        return failed is null ? new { ok = true } : Fail(failed);
    }

    /// <summary>Die Einstellungen der Zwei-Faktor-Anmeldung.</summary>
    [HttpGet("Admin/Settings")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> GetSettings()
    {
        TwoFactorData d = TwoFactorStore.Read(_paths);
        Dictionary<string, TempProfile> temp = TempStore.Read(_paths).Profiles;

        // Vorübergehende Konten bleiben außen vor.
        var users = _users.GetUsers()
            .Where(u => !temp.ContainsKey(TempOps.Key(u.Id)))
            .Select(u =>
            {
                var dto = _users.GetUserDto(u);
                d.Users.TryGetValue(u.Id.ToString("N"), out TwoFactorUser? cur);
                return new
                {
                    id = u.Id.ToString("N"),
                    name = u.Username,
                    admin = dto.Policy.IsAdministrator,
                    off = dto.Policy.IsDisabled,
                    method = cur?.Method ?? string.Empty,
                    since = cur?.Since,
                    left = cur?.Recovery.Count ?? 0,
                    email = Address(u.Id).Length > 0,
                };
            })
            .OrderBy(u => u.name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The response lists users and their sign-in state, so it must not be cached.
        Response.Headers.CacheControl = "no-store";
        MailSettings mail = MailStore.Read(_paths);

        return new
        {
            allowApp = d.Settings.AllowApp,
            allowMail = d.Settings.AllowMail,
            require = d.Settings.Require,
            issuer = d.Settings.Issuer,
            serverName = mail.ServerName is { Length: > 0 } name ? name : "Jellyfin",
            mailReady = mail.Ready,
            users,
        };
    }

    /// <summary>Die Einstellungen speichern.</summary>
    [HttpPost("Admin/Settings")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SaveSettings([FromBody] TwoFactorSettingsInput input)
    {
        // An unknown requirement level falls back to "none" rather than being rejected.
        string require = TwoFactorSettings.Levels.Contains(input.Require) ? input.Require : "none";
        // Control characters and colons are removed from the issuer before it goes into the
        // authenticator URI. Trimming happens afterwards, so the 60-character limit applies to the
        // cleaned text.
        string issuer = new((input.Issuer ?? string.Empty).Where(c => !char.IsControl(c) && c != ':').ToArray());
        issuer = issuer.Trim();
        if (issuer.Length > 60)
        {
            return Fail("Der Name für die App darf höchstens 60 Zeichen haben.");
        }

        // A requirement with no allowed method would lock users out, so that combination is
        // refused.
        if (!input.AllowApp && !input.AllowMail && require != "none")
        {
            return Fail("Ist die Zwei-Faktor-Anmeldung Pflicht, muss mindestens ein Verfahren erlaubt sein.");
        }

        // If mail is the only allowed method for a required setup, mail delivery must already be
        // configured, or nobody could receive a code.
        if (!input.AllowApp && input.AllowMail && require != "none" && !MailStore.Read(_paths).Ready)
        {
            return Fail("Nur Codes per E-Mail gehen erst, wenn der E-Mail-Versand eingerichtet ist.");
        }

        TwoFactorStore.Update(_paths, d => d.Settings = new TwoFactorSettings { AllowApp = input.AllowApp, AllowMail = input.AllowMail, Require = require, Issuer = issuer });
        MultiAudit.Add("twofactor.settings", "admin", "TwoFactor/Admin/Settings", "ok", (input.AllowApp ? "app " : string.Empty) + (input.AllowMail ? "mail " : string.Empty) + require);
        return new { ok = true };
    }

    /// <summary>Wer die Zwei-Faktor-Anmeldung eingerichtet hat, und seit wann.</summary>
    [HttpGet("Admin/Users")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Users()
    {
        return TwoFactorStore.Read(_paths).Users
            .Where(u => u.Value.Method.Length > 0)
            .ToDictionary(u => u.Key, u => new { method = u.Value.Method, since = u.Value.Since, left = u.Value.Recovery.Count });
    }

    /// <summary>Zurücksetzen, wenn eine Person das Gerät verloren hat.</summary>
    [HttpPost("Admin/Reset/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> Reset([FromRoute] string id)
    {
        if (!Guid.TryParse(id, out Guid guid))
        {
            return Fail("Unbekanntes Konto.");
        }

        // The result is true only when an entry existed, and that decides both the audit outcome
        // and the reply.
        bool had = TwoFactorStore.Update(_paths, d => d.Users.Remove(guid.ToString("N")));
        // Pending mail codes are cleared as well, so a code sent before the reset cannot be used
        // afterwards.
        TwoFactorRuntime.Clear(guid.ToString("N"));
        MultiAudit.Add("twofactor.reset", "admin", "TwoFactor", had ? "ok" : "fehler", guid.ToString("N"));
        return had ? new { ok = true } : Fail("Dieses Konto nutzt keine Zwei-Faktor-Anmeldung.");
    }
}
