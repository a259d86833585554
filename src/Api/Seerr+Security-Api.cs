using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Roundtrip settings between the dashboard and Seerr (connection details and rules).
/// </summary>
public class SeerrSettingsBody
{
    /// <summary>
    /// Seerr address.
    /// </summary>
    public string? Url { get; set; }

    /// <summary>
    /// API key for the connection.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Remove the stored API key.
    /// </summary>
    public bool ClearKey { get; set; }

    /// <summary>
    /// Whether requests may be sent on their own.
    /// </summary>
    public bool AutoSend { get; set; }

    /// <summary>
    /// The request rules.
    /// </summary>
    public List<SeerrRule>? Profiles { get; set; }

    /// <summary>
    /// Whether 4K is used.
    /// </summary>
    public bool Use4k { get; set; } = true;

    /// <summary>
    /// Whether importing is switched on.
    /// </summary>
    public bool Import { get; set; } = true;

    /// <summary>
    /// Whether the watchlists are kept in step.
    /// </summary>
    public bool SyncWatchlist { get; set; } = true;

    /// <summary>
    /// Whether Seerr permissions are used.
    /// </summary>
    public bool UsePermissions { get; set; } = true;
}

/// <summary>
/// Password rules and password reset. Public routes are open so that a forgotten password can be
/// asked for on the login screen; everything else needs a valid session, and the rules themselves
/// need the administrator rights.
/// </summary>
[ApiController]
[Route("BetterJellyfin/Security")]
public class SecurityController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ISessionManager _sessions;
    private readonly INetworkManager _network;
    private readonly ILogger<SecurityController> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SecurityController"/> class.
    /// </summary>
    /// <param name="paths">The application paths.</param>
    /// <param name="users">The user manager.</param>
    /// <param name="sessions">The session manager.</param>
    /// <param name="network">The network manager.</param>
    /// <param name="logger">The logger.</param>
    public SecurityController(
        IApplicationPaths paths,
        IUserManager users,
        ISessionManager sessions,
        INetworkManager network,
        ILogger<SecurityController> logger)
    {
        _network = network;
        _paths = paths;
        _users = users;
        _sessions = sessions;
        _logger = logger;
    }

    private string Ip => ClientIpResolver.Text(HttpContext);

    /// <summary>
    /// Serializing by hand with SecurityStore.Json keeps the field naming the same as the stored
    /// data, whatever the MVC formatter would choose.
    /// </summary>
    private static Microsoft.AspNetCore.Mvc.ActionResult Camel(object value)
    {
        return new ContentResult
        {
            Content = JsonSerializer.Serialize(value, SecurityStore.Json),
            ContentType = "application/json; charset=utf-8",
        };
    }

    /// <summary>
    /// Errors travel inside a normal result as ok=false with a message, so callers read the ok flag
    /// rather than the status code.
    /// </summary>
    private static Microsoft.AspNetCore.Mvc.ActionResult Fail(string error) => Camel(new { ok = false, error });

    // The reset functions only appear when this installation can still reach the user a link is
    // sent to; a mail setup that is not ready hides the whole feature instead of offering a dead end.
    private bool ResetOn(SecurityData s) =>
        s.ResetEnabled && MailStore.Read(_paths).Ready && MailImages.ResetBase(_paths).Length > 0;

    /// <summary>
    /// Public part: whether the login screen should offer resetting and which password rules apply.
    /// </summary>
    /// <returns>Settings.</returns>
    [HttpGet("Public")]
    [AllowAnonymous]
    public ActionResult GetPublic()
    {
        var s = SecurityStore.Read(_paths);
        var signup = SignupStore.Read(_paths);

        // The answer depends on live settings, so a cached copy could offer a reset that has since
        // been switched off.
        Response.Headers.CacheControl = "no-store";
        // The built-in check has no site key, so none is sent for it; any other provider gets the
        // configured key for its widget.
        var captcha = signup.CaptchaEnabled && signup.CaptchaPasswordReset
            ? new { provider = signup.CaptchaProvider, key = signup.CaptchaProvider == "builtin" ? string.Empty : signup.CaptchaSiteKey }
            : null;
        return Camel(new { resetAvailable = ResetOn(s), rules = PasswordRules.Describe(s), captcha });
    }

    /// <summary>
    /// Sends a reset link to a user's mail address. A login name is accepted as well, so that a
    /// user who never had an address that matches can start the reset in the first place; an
    /// address can only reach the account it was assigned to.
    /// </summary>
    /// <param name="input">The request.</param>
    /// <param name="token">Cancellation token.</param>
    /// <returns>Always an ok; the outcome stays private.</returns>
    [HttpPost("Reset/Request")]
    [AllowAnonymous]
    public async Task<ActionResult> RequestReset([FromBody] SecurityResetInput input, CancellationToken token)
    {
        var now = DateTime.UtcNow;
        var s = SecurityStore.Read(_paths);
        var signup = SignupStore.Read(_paths);

        if (!ResetOn(s))
        {
            return Fail("Das Zurücksetzen ist gerade nicht möglich.");
        }

        // Every request costs an attempt whether or not the check passes.
        if (!SignupLimiter.Allow("reset", Ip, 6, TimeSpan.FromMinutes(15), now))
        {
            return Fail("Zu viele Versuche. Bitte warte ein paar Minuten.");
        }

        var captchaOn = signup.CaptchaEnabled && signup.CaptchaPasswordReset;
        // The check runs only after the attempt has been counted, so wrong answers also use up the
        // six attempts per fifteen minutes.
        if (captchaOn && !await SignupCaptcha.CheckAsync(_paths, signup, input.CaptchaToken, input.CaptchaAnswer, now, _logger, token).ConfigureAwait(false))
        {
            return Fail("Die Sicherheitsabfrage war nicht richtig. Bitte versuche es erneut.");
        }

        var mail = MailStore.Read(_paths);
        // An unknown name or address yields an empty list and ends in the same ok answer as a hit,
        // so the reply never shows whether an account exists.
        foreach (var (match, address) in FindAccounts((input.Email ?? string.Empty).Trim(), mail))
        {
            // Keys of the address mapping are user ids in the "N" form; one that does not parse is
            // skipped without a trace.
            if (!Guid.TryParse(match, out var gid))
            {
                continue;
            }

            var account = _users.GetUserById(gid);

            // Disabled accounts get no mail but the caller still sees ok, in line with
            // AccountUsable treating them as absent.
            if (account == null || _users.GetUserDto(account).Policy.IsDisabled)
            {
                continue;
            }

            // A name cannot be checked for existence before an answer goes out, so a persistent
            // requestor would keep the mail inbox busy just by guessing them in sequence.
            if (!SignupLimiter.Allow("reset-user", match, 3, TimeSpan.FromHours(1), now))
            {
                continue;
            }

            // The token is created inside the store's update so it is saved together with the rest
            // of the security data; the last argument marks it as a reset rather than an
            // invitation.
            var link = SecurityStore.Update(_paths, data => ResetTokens.Create(data, match, data.ResetMinutes, now, false));
            // The code field is sent empty because this route only offers the link.
            MailCenter.NotifyAddress(_paths, address, account.Username, "passwordReset",
                new Dictionary<string, string> { ["link"] = MailImages.ResetLink(MailImages.ResetBase(_paths), link), ["code"] = string.Empty }, _logger);

            _logger.LogInformation("Better-Jellyfin: Passwort-Link für {User} angefordert", account.Username);
        }

        // Reached on every path past the captcha, including when no mail went out or a per-account
        // limit was hit.
        return Camel(new { ok = true });
    }

    // One address can belong to more than one account; the whole remembered mapping has to
    // be considered and not just the first match, or a clash would be resolved in some
    // arbitrary order.
    private List<(string user, string address)> FindAccounts(string entered, MailSettings mail)
    {
        var found = new List<(string user, string address)>();

        if (SmtpSender.ValidAddress(entered))
        {
            // An address only matches by a case-insensitive compare against stored values, so
            // mixed-case input still finds its accounts.
            found.AddRange(mail.UserAddresses.Where(a => string.Equals(a.Value, entered, StringComparison.OrdinalIgnoreCase)).Select(a => (a.Key, a.Value)));
        }

        // The text is also tried as a login name even when it looks like an address, since a name
        // may contain an at sign.
        if (entered.Length > 0)
        {
            var account = _users.GetUserByName(entered);
            if (account != null)
            {
                var id = account.Id.ToString("N");
                // An account already found by address is not added twice, so one request never
                // sends two links to one account.
                if (mail.UserAddresses.TryGetValue(id, out var own) && !string.IsNullOrWhiteSpace(own) && found.All(f => f.user != id))
                {
                    found.Add((id, own));
                }
            }
        }

        return found;
    }

    // Shared by the PIN route.

    private async Task<bool> CaptchaOk(SecurityResetInput input, DateTime now, CancellationToken token)
    {
        var signup = SignupStore.Read(_paths);
        // With the captcha switched off entirely or just for resets, the check passes without
        // contacting any provider.
        if (!signup.CaptchaEnabled || !signup.CaptchaPasswordReset)
        {
            return true;
        }

        return await SignupCaptcha.CheckAsync(_paths, signup, input.CaptchaToken, input.CaptchaAnswer, now, _logger, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts Jellyfin's own PIN reset. Accepts a login name as well as an address; whether the
    /// request comes from the local network is passed on to Jellyfin.
    /// </summary>
    /// <param name="input">The request.</param>
    /// <param name="token">Token.</param>
    /// <returns>Jellyfin's result.</returns>
    [HttpPost("Reset/Pin")]
    [AllowAnonymous]
    public async Task<ActionResult> RequestPin([FromBody] SecurityResetInput input, CancellationToken token)
    {
        var now = DateTime.UtcNow;
        if (!SignupLimiter.Allow("reset-pin", Ip, 6, TimeSpan.FromMinutes(15), now))
        {
            return Fail("Zu viele Versuche. Bitte warte ein paar Minuten.");
        }

        if (!await CaptchaOk(input, now, token).ConfigureAwait(false))
        {
            return Fail("Die Sicherheitsabfrage war nicht richtig. Bitte versuche es erneut.");
        }

        var entered = (input.Email ?? string.Empty).Trim();

        // Jellyfin looks the PIN up by the account name, so an address has to be translated.
        var mail = MailStore.Read(_paths);
        var lookup = entered;
        if (SmtpSender.ValidAddress(entered))
        {
            // With an address shared by several accounts only the first match is used, as Jellyfin
            // starts one PIN process per name.
            var (user, _) = FindAccounts(entered, mail).FirstOrDefault();
            if (user != null && Guid.TryParse(user, out var gid) && _users.GetUserById(gid) is { } account)
            {
                lookup = account.Username;
            }
        }

        // The request counts as local for loopback or local-network clients; Jellyfin decides from
        // this how the PIN is handed out.
        var outcome = await _users.StartForgotPasswordProcess(lookup, ClientIpResolver.Current(HttpContext).Ip is { } ip && (IPAddress.IsLoopback(ip) || _network.IsInLocalNetwork(ip))).ConfigureAwait(false);
        return Camel(new
        {
            ok = true,
            outcome = outcome.Action.ToString(),
            file = Path.GetFileName(outcome.PinFile ?? string.Empty),
        });
    }

    /// <summary>
    /// Redeems a PIN from Jellyfin's own reset.
    /// </summary>
    /// <param name="input">The request.</param>
    /// <returns>Result.</returns>
    [HttpPost("Reset/Pin/Confirm")]
    [AllowAnonymous]
    public async Task<ActionResult> ConfirmPin([FromBody] SecurityResetInput input)
    {
        if (!SignupLimiter.Allow("reset-pin-confirm", Ip, 10, TimeSpan.FromMinutes(15), DateTime.UtcNow))
        {
            return Fail("Zu viele Versuche. Bitte warte ein paar Minuten.");
        }

        // An empty or missing PIN is passed on as an empty string and fails like a wrong one.
        var outcome = await _users.RedeemPasswordResetPin((input.Pin ?? string.Empty).Trim()).ConfigureAwait(false);
        return outcome.Success ? Camel(new { ok = true }) : Fail("Diese PIN stimmt nicht oder ist abgelaufen.");
    }

    /// <summary>
    /// Checks whether a link still works and whose account it opens, so the form can say so before asking
    /// for a new password.
    /// </summary>
    /// <param name="input">The request.</param>
    /// <returns>Account; the reset is not completed from here, so a check costs no attempt.</returns>
    [HttpPost("Reset/Check")]
    [AllowAnonymous]
    public ActionResult CheckReset([FromBody] SecurityConfirmInput input)
    {
        var now = DateTime.UtcNow;
        if (!SignupLimiter.Allow("reset-check", Ip, 20, TimeSpan.FromMinutes(15), now))
        {
            return Fail("Zu viele Versuche. Bitte warte ein paar Minuten.");
        }

        // One wording for every reason, so a checked token cannot be told apart from an unknown or
        // expired one here either.
        var entry = ResetTokens.Usable(SecurityStore.Read(_paths), input.Token, now);
        // AccountUsable already parses and looks up the id; the second lookup is there to get the
        // account for the reply.
        if (entry is not { } found || !AccountUsable(found.UserId) || !Guid.TryParse(found.UserId, out var gid) || _users.GetUserById(gid) is not { } account)
        {
            return Fail("Dieser Link ist ungültig oder abgelaufen.");
        }

        // The name is only returned for an invitation, so a reset link does not reveal whose
        // account it opens.
        return Camel(new { ok = true, invite = found.Invite, user = found.Invite ? account.Username : null, expires = found.Expires });
    }

    private bool AccountUsable(string id)
    {
        // A disabled account counts as not existing here, in step with the mails that were never sent.
        if (Guid.TryParse(id, out var gid) && _users.GetUserById(gid) is { } account)
        {
            return !_users.GetUserDto(account).Policy.IsDisabled;
        }

        return false;
    }

    /// <summary>
    /// Sets a new password with a link from a reset mail or an invitation.
    /// </summary>
    /// <param name="input">The request.</param>
    /// <returns>Confirmation.</returns>
    [HttpPost("Reset/Confirm")]
    [AllowAnonymous]
    public async Task<ActionResult> Confirm([FromBody] SecurityConfirmInput input)
    {
        var now = DateTime.UtcNow;
        if (!SignupLimiter.Allow("reset-confirm", Ip, 10, TimeSpan.FromMinutes(15), now))
        {
            return Fail("Zu viele Versuche. Bitte warte ein paar Minuten.");
        }

        var password = input.Password ?? string.Empty;

        var data = SecurityStore.Read(_paths);
        var found = ResetTokens.Usable(data, input.Token, now);
        // Accounts disabled after the link went out cannot be reopened through it.
        if (found is not { } entry || !AccountUsable(entry.UserId))
        {
            return Fail("Dieser Link ist ungültig oder abgelaufen.");
        }

        var id = entry.UserId;

        // The 256 limit applies even with the rules off, so a huge password cannot reach the rule
        // and history checks; for example 300 characters are refused here.
        var problem = password.Length == 0 || password.Length > 256
            ? "Bitte gib ein neues Passwort ein."
            : PasswordRules.Check(data, password)
                ?? (PasswordRules.Reused(data, id, password) ? "Dieses Passwort wurde schon einmal verwendet." : null);
        if (problem != null)
        {
            return Fail(problem);
        }

        // The link is spent only now that the new password has passed every check.
        if (SecurityStore.Update(_paths, s => ResetTokens.Redeem(s, input.Token, now)) != id
            || !Guid.TryParse(id, out var gid) || _users.GetUserById(gid) is not { } account)
        {
            return Fail("Dieser Link ist ungültig oder abgelaufen.");
        }

        await _users.ChangePassword(gid, password).ConfigureAwait(false);
        // The new password is recorded for the history and expiry rules only after Jellyfin has
        // accepted it.
        PasswordRules.NoteChange(_paths, id, null, password, now);

        // Any sessions already open were signed in with the old password.
        await _sessions.RevokeUserTokens(gid, null).ConfigureAwait(false);

        if (entry.Invite)
        {
            _logger.LogInformation("Better-Jellyfin: {User} hat die Einladung angenommen und ein Passwort festgelegt", account.Username);
        }
        else
        {
            _logger.LogInformation("Better-Jellyfin: Passwort von {User} wurde per Link zurückgesetzt", account.Username);
        }

        return Camel(new { ok = true });
    }

    /// <summary>
    /// The signed-in user's own state, for example whether a password has to be changed.
    /// </summary>
    /// <returns>State.</returns>
    [HttpGet("Status")]
    [Authorize]
    public ActionResult GetStatus()
    {
        Response.Headers.CacheControl = "no-store";

        // Temporary profiles are left out of the forced change.
        var uid = User.FindFirst("Jellyfin-UserId")?.Value is { } raw && Guid.TryParse(raw, out var parsed)
            ? parsed.ToString("N")
            : string.Empty;
        var s = SecurityStore.Read(_paths);
        var change = uid.Length > 0
            && !TempStore.Read(_paths).Profiles.ContainsKey(uid)
            && PasswordRules.MustChange(s, uid, DateTime.UtcNow);
        return Camel(new { change, rules = PasswordRules.Describe(s) });
    }

    /// <summary>
    /// Settings for the dashboard, including the accounts so that the forced password changes
    /// can be set there as well.
    /// </summary>
    /// <returns>Settings.</returns>
    [HttpGet("Admin")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult GetAdmin()
    {
        var s = SecurityStore.Read(_paths);
        var signup = SignupStore.Read(_paths);
        var mail = MailStore.Read(_paths);

        Response.Headers.CacheControl = "no-store";
        return Camel(new
        {
            s.RulesEnabled,
            s.MinLength,
            s.MaxLength,
            s.RequireUpper,
            s.RequireLower,
            s.RequireDigit,
            s.RequireSpecial,
            s.ExpiryDays,
            s.HistoryCount,
            s.ResetEnabled,
            s.ResetMinutes,
            captchaReset = signup.CaptchaPasswordReset,
            s.MissingMailNotice,
            force = s.ForceChange,
            can = mail.Ready,
            link = MailImages.LinkBase(_paths),
            users = _users.GetUsers().OrderBy(u => u.Username).Select(u => new { id = u.Id.ToString("N"), user = u.Username, mail = mail.UserAddresses.GetValueOrDefault(u.Id.ToString("N"), string.Empty) }),
        });
    }

    /// <summary>
    /// Saves the settings.
    /// </summary>
    /// <param name="input">The new settings.</param>
    /// <returns>Confirmation.</returns>
    [HttpPost("Admin")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult SaveAdmin([FromBody] SecuritySettingsInput input)
    {
        // Ranges: minimum 4 to 128, maximum from the minimum up to 256; for example 8 and 64 pass,
        // while 8 and 6 are refused.
        if (input.MinLength is < 4 or > 128
            || input.MaxLength < input.MinLength || input.MaxLength > 256)
        {
            return Fail("Die Mindestlänge muss zwischen 4 und 128 liegen, die Höchstlänge darüber und bis 256.");
        }

        // A reset link points at the public address of this server and goes out by mail, so both
        // must be configured before the feature switches on.
        if (input.ResetEnabled)
        {
            // The same conditions as ResetOn, so a reset that is switched on here is also offered
            // on the login screen.
            if (!MailStore.Read(_paths).Ready || MailImages.ResetBase(_paths).Length == 0)
            {
                return Fail("Zum Zurücksetzen braucht es den E-Mail-Versand und die öffentliche Adresse unter „Registrierung“.");
            }
        }

        // Only accounts that still exist count, so removed ones cannot be banked into the setting.
        var known = _users.GetUsers().Select(u => u.Id.ToString("N")).ToHashSet();
        var now = DateTime.UtcNow;
        SecurityStore.Update(_paths, s =>
        {
            // The cycle starts when the expiry is switched on, so an old date cannot log everyone
            // out at once.
            var days = Math.Clamp(input.ExpiryDays, 0, 3650);
            // A start date is set only when expiry goes from off to on or has none yet, so
            // changing from 90 to 30 days keeps the running cycle.
            if (days > 0 && (s.ExpiryDays == 0 || s.ExpiryStart == null))
            {
                s.ExpiryStart = now;
            }

            s.RulesEnabled = input.RulesEnabled;
            s.MinLength = input.MinLength;
            s.MaxLength = input.MaxLength;
            s.RequireUpper = input.RequireUpper;
            s.RequireLower = input.RequireLower;
            s.RequireDigit = input.RequireDigit;
            s.RequireSpecial = input.RequireSpecial;
            s.ExpiryDays = days;
            // At most 24 earlier passwords are kept for the reuse check; negative values become 0.
            s.HistoryCount = Math.Clamp(input.HistoryCount, 0, 24);

            s.ResetEnabled = input.ResetEnabled;
            // Link lifetime is held between five minutes and one day, so a setting of 2 is stored
            // as 5.
            s.ResetMinutes = Math.Clamp(input.ResetMinutes, 5, 1440);

            s.MissingMailNotice = input.MissingMailNotice;
            // A null list clears every forced change; duplicates and unknown ids are removed.
            s.ForceChange = (input.ForceChange ?? new()).Where(known.Contains).Distinct().ToList();
            // The returned value is not used; Update expects a result from the callback.
            return 0;
        });

        _logger.LogInformation("Better-Jellyfin: Passwortregeln wurden geändert");
        return Camel(new { ok = true });
    }
}
