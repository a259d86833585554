/*
 * Runs the self-service account signup over HTTP. Anonymous endpoints serve the public signup
 * settings, a captcha task, published legal and cookie texts, and take a registration. Signed-in
 * users read and accept outstanding consents. Elevated admins edit settings, documents and signup
 * keys, and approve or reject pending accounts. Signup state is read with SignupStore.Read and
 * changed only inside SignupStore.Update callbacks; mail, wishlist and security settings live in
 * their own stores. Register runs cheap checks before it consumes a key and creates the Jellyfin
 * user, and rolls both back if a later step throws. JSON bodies are built by Camel, and errors
 * take the ok=false shape from Fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Every route sits under BetterJellyfin/Signup. The controller keeps no state between requests;
/// each action rereads the stores it needs.
/// </summary>
[ApiController]
[Route("BetterJellyfin/Signup")]
public class SignupController : ControllerBase
{
    /// <summary>
    /// Upper bound in bytes for the whole Register request body, enforced through RequestSizeLimit.
    /// It has to leave room for the base64 avatar plus all other fields.
    /// </summary>
    private const int MaxBody = 5_000_000;
    /// <summary>
    /// Limit on the decoded avatar bytes checked in DecodeImage. The 2 MB in the avatar error
    /// message refers to this value.
    /// </summary>
    private const int MaxAvatar = 2_000_000;

    /// <summary>
    /// _paths locates the configuration that every store reads and writes. SaveAvatarAsync also
    /// casts it to IServerApplicationPaths to find the user directory.
    /// </summary>
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly IProviderManager _providers;
    private readonly IServerApplicationHost _appHost;
    private readonly ILogger<SignupController> _logger;

    public SignupController(
        IApplicationPaths paths,
        IUserManager users,
        IProviderManager providers,
        IServerApplicationHost appHost,
        ILogger<SignupController> logger)
    {
        _paths = paths;
        _users = users;
        _providers = providers;
        _appHost = appHost;
        _logger = logger;
    }

    /// <summary>
    /// Client address as text, resolved per request. It is the key for the per-IP limits in
    /// GetCaptcha and Register.
    /// </summary>
    private string Ip => ClientIpResolver.Text(HttpContext);

    // Öffentliche Einstellungen für die Anmeldeseite.
    [HttpGet("Public")]
    [AllowAnonymous]
    public ActionResult GetPublic()
    {
        // Read fresh on every call, so toggling registration takes effect on the next request.
        var data = SignupStore.Read(_paths);
        // no-store keeps browsers from showing a stale enabled/disabled state.
        Response.Headers.CacheControl = "no-store";

        // While registration is off, only the flag is returned; no fields, captcha or rule details
        // are exposed.
        if (!data.Enabled)
        {
            return Camel(new { enabled = false });
        }

        // Fields are cut down to Id, Label and Required. For the builtin captcha the site key is
        // sent as empty, and captcha is null when CaptchaOn is false.
        return Camel(new
        {
            enabled = true,
            emailMode = data.EmailMode,
            avatarMode = data.AvatarMode,
            fields = data.Fields.Select(f => new { f.Id, f.Label, f.Required }),
            minPassword = data.MinPassword,
            keyMode = data.KeyMode,
            passwordRules = PasswordRules.Describe(SecurityStore.Read(_paths)),
            passwordClient = PasswordRules.ForClient(SecurityStore.Read(_paths)),
            privacyVersion = data.Privacy.Version,
            termsVersion = data.Terms.Version,
            captcha = CaptchaOn(data)
                ? new
                {
                    provider = data.CaptchaProvider,
                    siteKey = data.CaptchaProvider == "builtin" ? string.Empty : data.CaptchaSiteKey,
                }
                : null,
        });
    }

    // Neue Aufgabe für die eigene Anmeldeseite.
    [HttpGet("Captcha")]
    [AllowAnonymous]
    public ActionResult GetCaptcha()
    {
        // Every task must be new, so no caching.
        Response.Headers.CacheControl = "no-store";

        // Ohne diese Bremse wäre die Aufgabenausgabe selbst ein Angriffspunkt.
        if (!SignupLimiter.Allow("captcha", Ip, 60, TimeSpan.FromMinutes(10), DateTime.UtcNow))
        {
            return StatusCode(429);
        }

        // Issue signs the token with the key from SigningKey. The client later returns this token
        // with its answer to Register, where CheckAsync verifies them.
        var (task, token) = SignupCaptcha.Issue(SigningKey(), DateTime.UtcNow);
        return Camel(new { token, task });
    }

    // Veröffentlichte rechtliche Texte. Nicht veröffentlicht ⇒ 404.
    [HttpGet("Legal/{doc}")]
    [AllowAnonymous]
    public ActionResult GetLegal([FromRoute] string doc)
    {
        // DocOf yields null for unknown names. An unpublished document gets the same 404 as an
        // unknown one.
        var data = SignupStore.Read(_paths);
        var legal = data.DocOf(doc);
        if (legal is null || !legal.Published)
        {
            return NotFound();
        }

        // Texte ändern sich – kein zwischengespeicherter Zustand hinter der Zustimmung.
        Response.Headers.CacheControl = "no-cache";
        // The title comes from TitleOf, so any name other than privacy or terms gets the cookie
        // title. Render fills in the placeholders, version and date.
        return Camel(new
        {
            title = TitleOf(doc),
            html = Render(data, legal),
            version = legal.Version,
            updated = legal.Updated,
        });
    }

    // Cookie-Erklärung: Banner-Schalter, Dienste, Text.
    [HttpGet("Cookies")]
    [AllowAnonymous]
    public ActionResult GetCookies()
    {
        // The banner flag and the service list are returned even while the cookie text itself is
        // unpublished; only html is empty then.
        var data = SignupStore.Read(_paths);
        Response.Headers.CacheControl = "no-cache";
        // In each service, all is Item2, which is true for auto-detected entries and false for
        // admin-entered ones. server is Item3, which marks processing on the server.
        return Camel(new
        {
            banner = data.CookieBanner,
            version = data.Cookies.ConsentVersion,
            html = data.Cookies.Published ? Render(data, data.Cookies) : string.Empty,
            services = AllServices(data).Select(s => new
            {
                s.Item1.Id,
                name = s.Item1.Name,
                provider = s.Item1.Provider,
                purpose = s.Item1.Purpose,
                category = s.Item1.Category,
                url = s.Item1.Url,
                script = s.Item1.Script,
                all = s.Item2,
                server = s.Item3,
            }),
        });
    }

    // Noch offene Zustimmungen des angemeldeten Nutzers.
    [HttpGet("Consent/Pending")]
    [Authorize]
    public ActionResult GetPending()
    {
        // The user id comes from the Jellyfin-UserId claim; if it is missing or malformed the
        // caller gets 401.
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var me))
        {
            return Unauthorized();
        }

        // "N" formatting gives 32 hex digits without hyphens. Consents, requests and mail
        // addresses are all keyed in this format.
        var id = me.ToString("N");
        var data = SignupStore.Read(_paths);
        // A document is pending when it is published, has a ConsentVersion above 0 (0 means no
        // edit was ever marked material), and this user has no consent at or above that version.
        // Example: ConsentVersion 3 and the latest consent is for version 2, so it is pending; a
        // consent for version 4 satisfies it.
        var pending = new[] { "privacy", "terms" }
            .Where(n =>
            {
                var doc = data.DocOf(n);
                return doc.Published
                    && doc.ConsentVersion > 0
                    && !data.Consents.Any(c => c.UserId == id && c.Doc == n && c.Version >= doc.ConsentVersion);
            })
            .ToList();
        Response.Headers.CacheControl = "no-store";
        // Each entry returns the current Version, not ConsentVersion, so the client posts back
        // exactly the version that Accept requires.
        return Camel(pending.Select(n => new { doc = n, title = TitleOf(n), version = data.DocOf(n).Version, html = Render(data, data.DocOf(n)) }).ToList());
    }

    [HttpPost("Consent/Accept")]
    [Authorize]
    public ActionResult Accept([FromBody] SignupAcceptInput input)
    {
        // Same claim parsing as GetPending.
        if (!Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var me))
        {
            return Unauthorized();
        }

        // A token whose account has since been deleted cannot record consent.
        var user = _users.GetUserById(me);
        if (user is null)
        {
            return Unauthorized();
        }

        // The callback returns whether a consent was added.
        var updated = SignupStore.Update(_paths, d =>
        {
            // A null Doc becomes an empty name, which DocOf resolves like any other name.
            var doc = d.DocOf(input.Doc ?? string.Empty);

            // Veralteter Text: der Nutzer muss die neue Fassung sehen.
            if (doc is null || input.Version != doc.Version)
            {
                return false;
            }

            // Entries are only appended. Older consents stay as a history, and GetPending's >=
            // comparison lets the newest one count.
            d.Consents.Add(new ConsentEntry
            {
                UserId = me.ToString("N"),
                UserName = user.Username,
                At = DateTime.UtcNow,
                Doc = input.Doc,
                Version = doc.Version,
            });
            return true;
        });

        if (!updated)
        {
            return Fail("Der Text wurde gerade geändert. Bitte lade die Seite neu.");
        }

        return Camel(new { ok = true });
    }

    // Registrierung eines Besuchers: mit Schlüssel, wo verlangt; ohne Freigabe bleibt das Konto gesperrt.
    [HttpPost("Register")]
    [AllowAnonymous]
    [RequestSizeLimit(MaxBody)]
    public async Task<ActionResult> Register([FromBody] SignupRegisterInput input, CancellationToken token)
    {
        // One timestamp for the limiter, captcha, key expiry and all records written in this
        // request.
        var now = DateTime.UtcNow;
        var data = SignupStore.Read(_paths);
        if (!data.Enabled)
        {
            return Fail("Die Registrierung ist geschlossen.");
        }

        // Allows 5 registrations per IP per 15 minutes, checked before any input validation.
        if (!SignupLimiter.Allow("signup", Ip, 5, TimeSpan.FromMinutes(15), now))
        {
            return Fail("Zu viele Versuche. Bitte warte ein paar Minuten.");
        }

        // Das unsichtbare Feld füllen nur Programme aus.
        if (!string.IsNullOrEmpty(input.Website))
        {
            return Fail("Die Registrierung wurde abgelehnt.");
        }

        // The captcha is required only when both CaptchaEnabled and CaptchaRegistration are set.
        if (CaptchaOn(data) && !await SignupCaptcha.CheckAsync(_paths, data, input.CaptchaToken, input.CaptchaAnswer, now, _logger, token).ConfigureAwait(false))
        {
            return Fail("Die Sicherheitsabfrage war nicht richtig. Bitte versuche es erneut.", "captcha");
        }

        var name = (input.Name ?? string.Empty).Trim();
        var password = input.Password ?? string.Empty;
        // With email off, a submitted address is ignored and stays empty for the rest of the flow.
        var email = data.EmailMode == "off" ? string.Empty : (input.Email ?? string.Empty).Trim();
        if (!SignupRules.ValidName(name))
        {
            return Fail("Der Name ist ungültig.", "name");
        }

        // Early uniqueness check for a clear message. CreateUserAsync can still throw
        // ArgumentException, which is handled below.
        if (_users.GetUserByName(name) is not null)
        {
            return Fail("Dieser Name ist schon vergeben.", "name");
        }

        // Length bounds come first; only a password of fitting length reaches PasswordRules.Check,
        // which returns null or an error text. Example: with MinPassword 8, a 3-character password
        // fails here, and a 12-character one goes on to Check.
        var problem = password.Length < data.MinPassword || password.Length > 256
            ? $"Das Passwort muss mindestens {data.MinPassword} Zeichen haben."
            : PasswordRules.Check(SecurityStore.Read(_paths), password);
        if (problem is not null)
        {
            return Fail(problem, "password");
        }

        // Optional mode lets an empty address through, but any non-empty address must be valid in
        // every mode.
        if ((data.EmailMode == "required" || email.Length > 0) && !SmtpSender.ValidAddress(email))
        {
            return Fail("Bitte gib eine gültige E-Mail-Adresse an.", "email");
        }

        // Finds the first configured required field whose value is missing or blank. Submitted
        // values for unknown ids are kept and stored with the request.
        var fields = input.Fields ?? new Dictionary<string, string>();
        if (data.Fields.FirstOrDefault(f => f.Required && string.IsNullOrWhiteSpace(fields.GetValueOrDefault(f.Id))) is { } missing)
        {
            return Fail("Bitte fülle „" + missing.Label + "“ aus.", "fields");
        }

        byte[]? avatar = null;
        // Decoding happens only when avatars are allowed and one was sent, and a null result means
        // the image was rejected. With avatar mode off, a sent image is ignored.
        if (data.AvatarMode != "off" && !string.IsNullOrEmpty(input.Avatar) && (avatar = DecodeImage(input.Avatar)) is null)
        {
            return Fail("Das Bild muss ein PNG, JPEG oder WebP bis 2 MB sein.", "avatar");
        }

        if (data.AvatarMode == "required" && avatar is null)
        {
            return Fail("Bitte wähle ein Profilbild.", "avatar");
        }

        // Only published documents are checked, and the client must send their exact current
        // versions.
        if ((data.Privacy.Published && input.PrivacyVersion != data.Privacy.Version) || (data.Terms.Published && input.TermsVersion != data.Terms.Version))
        {
            return Fail("Bitte stimme der aktuellen Fassung der Texte zu.", "consent");
        }

        SignupKey? used = null;
        // A key is used when KeyMode is required, or optional and a key was typed; mode none skips
        // keys entirely. Consume runs inside Update so the used count is saved, and null means the
        // key was refused.
        if (data.KeyMode != "none" && (data.KeyMode == "required" || !string.IsNullOrWhiteSpace(input.Key)))
        {
            used = SignupStore.Update(_paths, d => SignupKeys.Consume(d, input.Key ?? string.Empty, now));
            if (used is null)
            {
                return Fail("Der Schlüssel ist ungültig oder aufgebraucht.", "key");
            }
        }

        // A key's rights replace the default rights.
        var rights = used?.Rights ?? data.DefaultRights;
        // An auto-approving key skips review; otherwise ManualApproval decides whether the account
        // starts pending.
        var pending = used is { AutoApprove: true } ? false : data.ManualApproval;
        User user;
        try
        {
            // If creation throws ArgumentException, no user exists, so only the key use is given
            // back.
            user = await _users.CreateUserAsync(name).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            Release(used);
            return Fail(ex.Message, "name");
        }

        // From here the user exists. Any failure other than cancellation deletes it again and
        // releases the key.
        try
        {
            await _users.ChangePassword(user.Id, password).ConfigureAwait(false);
            // A pending account is created disabled and hidden; Approve later reapplies rights
            // with disabled false.
            await ApplyRightsAsync(user, rights, pending).ConfigureAwait(false);
            var id = user.Id.ToString("N");
            // Records the initial password with no previous one.
            PasswordRules.NoteChange(_paths, id, null, password, now);
            if (email.Length > 0)
            {
                // The address is stored under the "N" user id, the key that Reject removes.
                MailStore.Update(_paths, m => m.UserAddresses[id] = email);
            }

            if (avatar is not null)
            {
                // Reads the user again so the image is saved on the current stored entity, falling
                // back to the created object.
                await SaveAvatarAsync(_users.GetUserById(user.Id) ?? user, avatar).ConfigureAwait(false);
            }

            // Consents are recorded for each published document at its current Version. A pending
            // account also gets a request carrying the rights it would receive.
            SignupStore.Update(_paths, d =>
            {
                foreach (var (n, doc) in new[] { ("privacy", d.Privacy), ("terms", d.Terms) }.Where(x => x.Item2.Published))
                {
                    d.Consents.Add(new ConsentEntry { UserId = id, UserName = name, At = now, Doc = n, Version = doc.Version });
                }

                if (pending)
                {
                    d.Requests.Add(new SignupRequest { UserId = id, Name = name, Email = email, Fields = fields, Rights = rights, Created = now, KeyLabel = used?.Label });
                }

                return 0;
            });
            // Active accounts get their wish settings now; pending ones get them in Approve.
            if (!pending)
            {
                ApplyWish(id, rights);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logs the failure, rolls back, and answers with a generic message.
            _logger.LogWarning(ex, "Better-Jellyfin: Registrierung von {Name} fehlgeschlagen", name);
            await UndoAsync(user.Id, used).ConfigureAwait(false);
            return Fail("Das Konto ließ sich nicht anlegen.");
        }

        // Admins are mailed on every successful signup. The link is included only when approval is
        // needed.
        NotifyAdmin(name, email, pending);
        _logger.LogInformation("Better-Jellyfin: {Name} hat sich registriert", name);
        return Camel(new { ok = true, pending });
    }

    // ----------------------------------------------------- Verwaltung --------

    [HttpGet("Admin")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult GetAdmin()
    {
        // Anträge von gelöschten Konten räumen wir hier bei jedem Aufruf auf.
        var data = SignupStore.Update(_paths, state =>
        {
            // Drops requests whose UserId is not a Guid or whose user no longer exists. The
            // cleaned state is also what this response shows.
            state.Requests.RemoveAll(r => !Guid.TryParse(r.UserId, out var id) || _users.GetUserById(id) is null);
            return state;
        });

        var wishes = WishlistStore.Read(_paths);
        Response.Headers.CacheControl = "no-store";

        return Camel(new
        {
            enabled = data.Enabled,
            emailMode = data.EmailMode,
            avatarMode = data.AvatarMode,
            fields = data.Fields,
            minPassword = data.MinPassword,
            manualApproval = data.ManualApproval,
            keyMode = data.KeyMode,
            defaultRights = data.DefaultRights,
            publicUrl = data.PublicUrl,
            privacy = data.Privacy,
            terms = data.Terms,
            cookies = data.Cookies,
            replacers = data.Replacers,
            tokens = BuiltinValues(data).Keys.Append("services"),
            builtinsEmpty = BuiltinValues(data).Where(kv => string.IsNullOrWhiteSpace(kv.Value)).Select(kv => kv.Key),
            cookieBanner = data.CookieBanner,
            services = data.Services,
            autoServices = AutoServices(data).Select(s => new
            {
                s.Item1.Id, s.Item1.Name, s.Item1.Provider, s.Item1.Purpose, s.Item1.Category, server = s.Item3 })
                .ToList(),
            captchaEnabled = data.CaptchaEnabled,
            captchaProvider = data.CaptchaProvider,
            captchaSiteKey = data.CaptchaSiteKey,
            captchaSecretSet = data.CaptchaSecret.Length > 0,
            captchaRegistration = data.CaptchaRegistration,
            captchaPasswordReset = data.CaptchaPasswordReset,

            keys = data.Keys.Select(k => new
            {
                k.Id, k.Label,
                k.Hint, k.Rights,
                k.Expires, k.MaxUses, k.Uses, k.Active, k.AutoApprove, k.Created,
                usable = SignupKeys.Usable(k, DateTime.UtcNow),
            }),
            requests = data.Requests,
            consents = data.Consents.OrderByDescending(c => c.At).Take(200),
            consentCount = data.Consents.Count,
            mailReady = MailStore.Read(_paths).Ready,
            profiles = wishes.Profiles.Select(p => new { p.Id, p.Name }),
        });
    }

    /// <summary>
    /// Validates the input outside the store first, then applies all settings in a single Update.
    /// </summary>
    [HttpPost("Admin/Settings")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult SaveSettings([FromBody] SignupSettingsInput input)
    {
        // Trailing slashes are trimmed. An empty value is allowed; anything else must be an
        // absolute http or https URI.
        var url = (input.PublicUrl ?? string.Empty).Trim().TrimEnd('/');
        if (url.Length > 0 && (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || (parsed.Scheme != "https" && parsed.Scheme != "http")))
        {
            return Fail("Die öffentliche Adresse muss mit http:// oder https:// beginnen.");
        }

        // Any unrecognized provider name falls back to builtin.
        var provider = input.CaptchaProvider is "turnstile" or "hcaptcha" or "recaptcha"
            ? input.CaptchaProvider
            : "builtin";
        var site = (input.CaptchaSiteKey ?? string.Empty).Trim();

        // Selbst eingetragene Dienste: nur Scripts, die über https geladen werden.
        var services = new List<CookieService>();
        // Admin-entered services are rebuilt from scratch. The first invalid entry aborts the
        // whole save before anything is written.
        foreach (var s in input.Services ?? new())
        {
            var script = (s.Script ?? string.Empty).Trim();
            if (script.Length > 0 && !script.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return Fail("Das Script von „" + s.Name + "“ muss über https:// geladen werden.");
            }

            if (string.IsNullOrWhiteSpace(s.Name))
            {
                return Fail("Jeder Dienst braucht einen Namen.");
            }

            // Ids that start with own- are kept, so existing entries keep their identity. Any
            // other id, including an auto-service id, is replaced by a fresh own- id.
            var copyKnown = !string.IsNullOrEmpty(s.Id) && s.Id.StartsWith("own-", StringComparison.Ordinal);
            services.Add(new CookieService
            {
                Id = copyKnown ? s.Id : "own-" + Guid.NewGuid().ToString("N"),
                Name = s.Name.Trim(),
                Provider = (s.Provider ?? string.Empty).Trim(),
                Purpose = (s.Purpose ?? string.Empty).Trim(),
                Category = s.Category is "necessary" or "media" or "statistics" ? s.Category : "functional",
                Url = (s.Url ?? string.Empty).Trim(),
                Script = script,
            });
        }

        // Fields with blank labels are dropped. Existing ids are kept so values stored with
        // earlier requests still match; new fields get a random id.
        var fields = (input.Fields ?? new())
            .Where(f => !string.IsNullOrWhiteSpace(f.Label))
            .Select(f => new SignupField
            {
                Id = string.IsNullOrEmpty(f.Id) ? Guid.NewGuid().ToString("N") : f.Id,
                Label = f.Label.Trim(),
                Required = f.Required,
            })
            .ToList();

        // Keys must be 1 to 40 word characters. "services" is refused because it names the service
        // list placeholder.
        var replacers = (input.Replacers ?? new())
            .Where(r => System.Text.RegularExpressions.Regex.IsMatch(r.Key, @"^\w{1,40}$") && r.Key != "services")
            .ToDictionary(r => r.Key, r => r.Value ?? string.Empty);

        // The callback returns an error text or null. Both checks run before any assignment, so a
        // refused save changes nothing.
        var error = SignupStore.Update(_paths, d =>
        {
            // Registration can only be switched on while privacy and terms are both published.
            if (input.Enabled && (!d.Privacy.Published || !d.Terms.Published))
            {
                return "Veröffentliche zuerst Datenschutzerklärung und Nutzungsbedingungen. Ohne sie ist keine Zustimmung möglich.";
            }

            // An empty secret in the input keeps the stored one.
            var secret = string.IsNullOrEmpty(input.CaptchaSecret) ? d.CaptchaSecret : input.CaptchaSecret.Trim();
            // External providers need both a site key and a secret; builtin needs neither.
            if (input.CaptchaEnabled && provider != "builtin" && (site.Length == 0 || secret.Length == 0))
            {
                return "Für diesen CAPTCHA-Anbieter braucht es Website-Schlüssel und geheimen Schlüssel.";
            }

            d.Enabled = input.Enabled;
            // Unknown values fall back: EmailMode to required, AvatarMode to optional, and KeyMode
            // to required.
            d.EmailMode = input.EmailMode is "off" or "optional" ? input.EmailMode : "required";
            d.AvatarMode = input.AvatarMode is "off" or "required" ? input.AvatarMode : "optional";
            d.Fields = fields;
            // Keeps the minimum between 4 and 128; for example, 2 becomes 4 and 500 becomes 128.
            d.MinPassword = Math.Clamp(input.MinPassword, 4, 128);
            d.ManualApproval = input.ManualApproval;
            d.KeyMode = input.KeyMode is "none" or "optional" ? input.KeyMode : "required";
            d.DefaultRights = input.DefaultRights ?? new SignupRights();
            d.PublicUrl = url;
            d.Replacers = replacers;
            d.CookieBanner = input.CookieBanner;
            d.Services = services;
            d.CaptchaEnabled = input.CaptchaEnabled;
            d.CaptchaProvider = provider;
            d.CaptchaSiteKey = site;

            // Leeres Geheimnis ⇒ vorhandenes behalten; so wird es nie im Klartext über die API geschickt.
            d.CaptchaSecret = secret;
            d.CaptchaRegistration = input.CaptchaRegistration;
            d.CaptchaPasswordReset = input.CaptchaPasswordReset;
            return null;
        });

        if (error is not null)
        {
            return Fail(error);
        }
        _logger.LogInformation("Better-Jellyfin: Registrierungs-Einstellungen wurden geändert");
        return Camel(new { ok = true });
    }

    // Neue Fassung speichern. Geändertes Material setzt die Zustimmung zurück.
    [HttpPost("Admin/Docs/{doc}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult SaveDoc([FromRoute] string doc, [FromBody] SignupDocInput input)
    {
        // Drafts may be empty; only publishing needs text.
        var source = input.Source ?? string.Empty;
        if (input.Published && source.Trim().Length == 0)
        {
            return Fail("Ein leerer Text kann nicht veröffentlicht werden.");
        }

        var error = SignupStore.Update(_paths, d =>
        {
            var legal = d.DocOf(doc);
            if (legal is null)
            {
                return "Unbekanntes Dokument.";
            }
            // Privacy and terms must stay published while registration is on; cookies may be
            // unpublished.
            if (!input.Published && d.Enabled && doc != "cookies")
            {
                return "Solange die Registrierung an ist, muss dieser Text veröffentlicht bleiben.";
            }

            // Version rises when the source or format changes, or when it is still 0, so the first
            // save yields version 1. Example: saving version 3 with identical text keeps 3, and
            // changed text makes it 4.
            if (legal.Source != source || legal.Format != (input.Format == "html" ? "html" : "markdown") || legal.Version == 0)
            {
                legal.Version++;
                legal.Updated = DateTime.UtcNow;
            }

            legal.Source = source;
            legal.Format = input.Format == "html" ? "html" : "markdown";
            legal.Published = input.Published;
            // Material copies Version into ConsentVersion, so GetPending asks every user whose
            // latest consent is lower. Without Material, only Version rises, which Accept and
            // Register require but which does not prompt existing users.
            if (input.Material)
            {
                legal.ConsentVersion = legal.Version;
            }
            return null;
        });

        if (error is not null)
        {
            return Fail(error);
        }

        _logger.LogInformation("Better-Jellyfin: Dokument {Doc} wurde geändert (neue Zustimmung: {Material})", doc, input.Material);
        return Camel(new { ok = true });
    }

    // Vorschau des aktuell eingegebenen (noch nicht gespeicherten) Textes.
    [HttpPost("Admin/Preview")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult Preview([FromBody] SignupDocInput input)
    {
        // Uses the same placeholders and service list as Render, but without the version and
        // updated values of a saved document.
        var data = SignupStore.Read(_paths);
        return Camel(new
        {
            html = LegalRender.ToHtml(
                input.Source ?? string.Empty,
                input.Format == "html" ? "html" : "markdown",
                BuiltinValues(data),
                ServicesHtml(data)),
        });
    }

    [HttpPost("Admin/CaptchaTest")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult> TestCaptcha([FromBody] CaptchaTestInput input, System.Threading.CancellationToken token)
    {
        // The stored secret is used only when the input has no secret and Official is off.
        var active = SignupStore.Read(_paths);
        var provider = input.Provider is "turnstile" or "hcaptcha" or "recaptcha" ? input.Provider : "builtin";
        // Official swaps in a fixed secret per provider instead of the configured one.
        var secret = input.Official
            ? provider switch { "turnstile" => "1x0000000000000000000000000000000AA", "recaptcha" => "6LeIxAcTAAAAAGG-vFI1TnRWxMZNFuojJ4WifJWe", _ => "0x0000000000000000000000000000000000000000" }
            : string.IsNullOrEmpty(input.Secret) ? active.CaptchaSecret : input.Secret;
        if (provider != "builtin" && secret.Length == 0)
        {
            return Fail("Es ist kein geheimer Schlüssel eingetragen.");
        }

        // A throwaway SignupData with only provider and secret set, so the saved settings stay
        // untouched.
        var (ok, error) = await SignupCaptcha.VerifyAsync(_paths, new SignupData { CaptchaProvider = provider, CaptchaSecret = secret },
            input.Token, input.Answer, DateTime.UtcNow, _logger, token).ConfigureAwait(false);
        // Falls back to a generic message when VerifyAsync gives no error text.
        return ok ? Camel(new { ok = true }) : Fail(error ?? "Die Prüfung ist fehlgeschlagen.");
    }

    [HttpPost("Admin/Keys")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult CreateKey([FromBody] SignupKeyInput input)
    {
        // The label is required and trimmed.
        var label = (input.Label ?? string.Empty).Trim();
        if (label.Length == 0)
        {
            return Fail("Bitte gib dem Schlüssel einen Namen.");
        }

        // The plain key appears only in this response. The store keeps its hash, plus its first 5
        // characters as a hint.
        var plain = SignupKeys.Create();
        var now = DateTime.UtcNow;

        // ValidDays of 0 or less means no expiry. A negative MaxUses is stored as 0.
        SignupStore.Update(_paths, d =>
        {
            d.Keys.Add(new SignupKey
            {
                Label = label,
                Hash = SignupKeys.Hash(plain),
                Hint = plain[..5],
                Rights = input.Rights ?? new SignupRights(),
                Expires = input.ValidDays > 0 ? now.AddDays(input.ValidDays) : null,
                MaxUses = Math.Max(0, input.MaxUses),
                AutoApprove = input.AutoApprove,
                Created = now,
            });
            return 0;
        });

        _logger.LogInformation("Better-Jellyfin: Registrierungsschlüssel „{Label}“ wurde erstellt", label);
        return Camel(new { ok = true, key = plain });
    }

    [HttpPost("Admin/Keys/{id}/Active")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult SetKeyActive([FromRoute] string id, [FromBody] SignupActiveInput input)
    {
        // Update returns whether a key with this id was found.
        var found = SignupStore.Update(_paths, d =>
        {
            var key = d.Keys.FirstOrDefault(k => k.Id == id);
            if (key is null)
            {
                return false;
            }
            key.Active = input.Active;
            return true;
        });
        return found ? Camel(new { ok = true }) : Fail("Schlüssel nicht gefunden.");
    }

    [HttpDelete("Admin/Keys/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult DeleteKey([FromRoute] string id)
    {
        // Deleting an unknown id still reports ok.
        SignupStore.Update(_paths, d => d.Keys.RemoveAll(k => k.Id == id));
        _logger.LogInformation("Better-Jellyfin: Registrierungsschlüssel {Id} wurde gelöscht", id);
        return Camel(new { ok = true });
    }

    [HttpPost("Admin/Requests/{id}/Approve")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult> Approve([FromRoute] string id, [FromBody] SignupRights rights)
    {
        // The request must exist and its id must parse as a Guid; both failures give the same
        // message.
        var data = SignupStore.Read(_paths);
        var request = data.Requests.FirstOrDefault(r => r.UserId == id);
        if (request is null || !Guid.TryParse(id, out var userId))
        {
            return Fail("Diese Registrierung gibt es nicht mehr.");
        }

        // The account may have been deleted since the request was made.
        var user = _users.GetUserById(userId);
        if (user is null)
        {
            return Fail("Diese Registrierung gibt es nicht mehr.");
        }

        // The rights from the admin body replace those stored with the request. disabled false
        // re-enables the account and unhides it unless rights.Hidden is set.
        await ApplyRightsAsync(user, rights, false).ConfigureAwait(false);

        // Rereads the account and resets any failed login count, so the enabled account starts at
        // zero.
        var stored = _users.GetUserById(userId);
        if (stored is not null && stored.InvalidLoginAttemptCount > 0)
        {
            stored.InvalidLoginAttemptCount = 0;
            await _users.UpdateUserAsync(stored).ConfigureAwait(false);
        }

        // Wishes use the rights the admin approved.
        ApplyWish(id, rights);
        // The request is removed only after the rights are applied.
        SignupStore.Update(_paths, d => d.Requests.RemoveAll(r => r.UserId == id));
        _logger.LogInformation("Better-Jellyfin: Registrierung von {Name} wurde freigegeben", request.Name);

        // The mail goes to the address given at signup, with the approval link from the mail
        // settings.
        if (request.Email.Length > 0)
        {
            MailCenter.NotifyAddress(_paths, request.Email, request.Name, "registrationApproved",
                new Dictionary<string, string> { ["link"] = MailImages.LinkFor(_paths, MailStore.Read(_paths).LinkApproved) }, _logger);
        }

        return Camel(new { ok = true });
    }

    [HttpPost("Admin/Requests/{id}/Reject")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult> Reject([FromRoute] string id, [FromBody] SignupRejectInput input)
    {
        var data = SignupStore.Read(_paths);
        var request = data.Requests.FirstOrDefault(r => r.UserId == id);
        if (request is null || !Guid.TryParse(id, out var userId))
        {
            return Fail("Diese Registrierung gibt es nicht mehr.");
        }

        // The account is deleted if it still exists. The request and stored address are removed
        // either way.
        if (_users.GetUserById(userId) is not null)
        {
            await _users.DeleteUserAsync(userId).ConfigureAwait(false);
        }
        SignupStore.Update(_paths, d => d.Requests.RemoveAll(r => r.UserId == id));
        MailStore.Update(_paths, m => m.UserAddresses.Remove(id));
        _logger.LogInformation("Better-Jellyfin: Registrierung von {Name} wurde abgelehnt", request.Name);

        // Die Info gehört an die Adresse, die angegeben wurde – nicht an die der Konto-Einstellung.
        if (request.Email.Length > 0)
        {
            MailCenter.NotifyAddress(_paths, request.Email, request.Name, "registrationRejected",
                new Dictionary<string, string> { ["reason"] = (input.Reason ?? string.Empty).Trim() }, _logger);
        }

        return Camel(new { ok = true });
    }

    // ------------------------------------------------------------- intern ------

    private static ActionResult Camel(object value) => new ContentResult
    {
        Content = JsonSerializer.Serialize(value, SignupStore.Json),
        ContentType = "application/json; charset=utf-8",
    };

    /// <summary>
    /// Wraps an error with ok false and an optional code naming the field the client should mark.
    /// </summary>
    private static ActionResult Fail(string error, string? code = null) => Camel(new { ok = false, error, code });

    /// <summary>
    /// The password reset flag is separate and does not count here.
    /// </summary>
    private static bool CaptchaOn(SignupData d) => d.CaptchaEnabled && d.CaptchaRegistration;

    /// <summary>
    /// Any name other than privacy or terms gets the cookie title.
    /// </summary>
    private static string TitleOf(string doc) => doc switch
    {
        "privacy" => "Datenschutzerklärung",
        "terms" => "Nutzungsbedingungen",
        _ => "Cookie-Hinweise",
    };

    /// <summary>
    /// The key that Issue signs captcha tokens with.
    /// </summary>
    private string SigningKey() => SignupCaptcha.SigningKey(_paths);

    // Data-URL → Bilddaten; nur bekannte Bildformate bis zur Größengrenze.
    private static byte[]? DecodeImage(string dataUrl)
    {
        // Input without a comma is refused. The length cap is checked before any decoding; the
        // text before the comma is not inspected.
        var comma = dataUrl.IndexOf(',', StringComparison.Ordinal);
        if (comma < 0 || dataUrl.Length - comma > 2_666_674)
        {
            return null;
        }

        try
        {
            // Only the part after the comma is decoded. ImageType judges the real bytes, and
            // anything over MaxAvatar is refused.
            var bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
            return bytes.Length > MaxAvatar || SignupRules.ImageType(bytes) is null ? null : bytes;
        }
        catch (FormatException)
        {
            // Invalid base64 counts as a rejected image.
            return null;
        }
    }

    private async Task SaveAvatarAsync(User user, byte[] image)
    {
        // Never null here, because DecodeImage only accepts bytes for which ImageType returned a
        // value.
        var (mime, extension) = SignupRules.ImageType(image)!.Value;
        // The file goes into the user's configuration folder, named profile with the extension of
        // the detected type.
        var path = Path.Combine(((IServerApplicationPaths)_paths).UserConfigurationDirectoryPath, user.Username, "profile" + extension);
        using var stream = new MemoryStream(image);
        // The image reference is set before the file is written; UpdateUserAsync then saves the
        // user.
        user.ProfileImage = new ImageInfo(path);
        await _providers.SaveImage(stream, mime, path).ConfigureAwait(false);
        await _users.UpdateUserAsync(user).ConfigureAwait(false);
    }

    private async Task ApplyRightsAsync(User user, SignupRights rights, bool disabled)
    {
        // Starts from the current policy and overwrites only the fields below, so other settings
        // stay as they were.
        var policy = _users.GetUserDto(user, null).Policy;
        // Signup accounts are never administrators.
        policy.IsAdministrator = false;
        policy.IsDisabled = disabled;
        // A disabled account is always hidden as well.
        policy.IsHidden = disabled || rights.Hidden;
        policy.EnableAllFolders = rights.AllLibraries;
        // Library ids that do not parse are dropped; with all libraries on, the list is emptied.
        policy.EnabledFolders = rights.AllLibraries
            ? Array.Empty<Guid>()
            : rights.Libraries
                .Select(l => Guid.TryParse(l, out var library) ? library : Guid.Empty)
                .Where(g => g != Guid.Empty)
                .ToArray();
        policy.EnableContentDownloading = rights.Download;
        // One Transcoding flag drives video transcoding, audio transcoding and remuxing together.
        policy.EnableVideoPlaybackTranscoding = rights.Transcoding;
        policy.EnableAudioPlaybackTranscoding = rights.Transcoding;
        policy.EnablePlaybackRemuxing = rights.Transcoding;
        policy.EnableLiveTvAccess = rights.LiveTv;
        policy.EnableRemoteAccess = rights.RemoteAccess;
        await _users.UpdatePolicyAsync(user.Id, policy).ConfigureAwait(false);
    }

    // Wunschprofil und Wunschregel des Kontos übernehmen.
    private void ApplyWish(string id, SignupRights rights)
    {
        // The default profile is set only if the profile exists. A rule is written only for the
        // modes default and some, allowing the known profile or nothing; other modes leave any
        // existing rule alone.
        WishlistStore.Update(_paths, d =>
        {
            var known = d.Profiles.Any(p => p.Id == rights.WishProfile);
            if (known)
            {
                d.UserDefaultProfile[id] = rights.WishProfile;
            }

            if (rights.WishMode is "default" or "some")
            {
                d.ProfileRules[id] = new ProfileRule
                {
                    Mode = rights.WishMode,
                    Allowed = known ? new List<string> { rights.WishProfile } : new List<string>(),
                };
            }
            return 0;
        });
    }

    // Gibt eine verbrauchte Schlüsselnutzung wieder frei.
    private void Release(SignupKey? used)
    {
        // Nothing to return when no key was used.
        if (used is null)
        {
            return;
        }

        SignupStore.Update(_paths, d =>
        {
            var key = d.Keys.FirstOrDefault(k => k.Id == used.Id);
            // A key deleted in the meantime is skipped, and the count never drops below zero.
            if (key is not null && key.Uses > 0)
            {
                key.Uses--;
            }
            return 0;
        });
    }

    private async Task UndoAsync(Guid created, SignupKey? used)
    {
        Release(used);
        // Deletes the user only if it was created and still exists.
        if (created != Guid.Empty && _users.GetUserById(created) is not null)
        {
            await _users.DeleteUserAsync(created).ConfigureAwait(false);
        }
    }

    private void NotifyAdmin(string name, string email, bool pending)
    {
        // The admin link is built from LinkAdmin in the mail settings.
        var link = MailImages.LinkFor(_paths, MailStore.Read(_paths).LinkAdmin);
        MailCenter.NotifyAdmins(_paths, _users, name, "newRegistration",
            new Dictionary<string, string> { ["email"] = email, ["link"] = pending ? link : string.Empty }, _logger);
    }

    // Eingebaute Platzhalter; eigene Textbausteine überschreiben sie.
    private Dictionary<string, string> BuiltinValues(SignupData d)
    {
        // domain is the host of PublicUrl, or empty when it is unset or invalid.
        var mail = MailStore.Read(_paths);
        var domain = Uri.TryCreate(d.PublicUrl, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;
        var values = new Dictionary<string, string>
        {
            ["server"] = _appHost.FriendlyName,
            ["domain"] = domain,
            ["url"] = d.PublicUrl,
            ["admin_email"] = mail.AdminAddress,
            ["date"] = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
        };
        // Admin replacers override builtins with the same name.
        foreach (var replacer in d.Replacers)
        {
            values[replacer.Key] = replacer.Value;
        }
        return values;
    }

    private string Render(SignupData d, LegalDoc doc)
    {
        // version and updated are set last, so they override any replacer with those names.
        var values = BuiltinValues(d);
        values["version"] = doc.Version.ToString(CultureInfo.InvariantCulture);
        // A document without an Updated date gets an empty string.
        values["updated"] = doc.Updated?.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
        return LegalRender.ToHtml(doc.Source, doc.Format, values, ServicesHtml(d));
    }

    /// <summary>
    /// The services placeholder lists auto-detected and admin-entered services alike.
    /// </summary>
    private string ServicesHtml(SignupData d) => LegalRender.ServicesHtml(AllServices(d).Select(s => s.Item1));

    // Automatisch erkannte und selbst eingetragene Dienste.
    private IEnumerable<(CookieService, bool, bool)> AllServices(SignupData d) =>
        AutoServices(d).Concat(d.Services.Select(s => (s, false, false)));

    /// <summary>
    /// The four base entries are always present. Further entries appear only for the features that
    /// are configured, and each marks whether processing happens on the server.
    /// </summary>
    private List<(CookieService, bool, bool)> AutoServices(SignupData d)
    {
        var list = new List<(CookieService, bool, bool)>
        {
            ServiceEntry("jellyfin-session", "Jellyfin-Anmeldung", _appHost.FriendlyName, "Hält dich angemeldet (Browser-Speicher).", "necessary", false),
            ServiceEntry("bj-settings", "Better-Jellyfin-Einstellungen", _appHost.FriendlyName, "Speichert Anzeige- und Wiedergabe-Einstellungen im Browser.", "necessary", false),
            ServiceEntry("jsdelivr", "jsDelivr", "jsDelivr", "Liefert Design-Dateien aus; dabei wird deine IP-Adresse übertragen.", "necessary", false),
        };
        list.Add(ServiceEntry("youtube", "YouTube-Trailer", "Google Ireland Limited", "Spielt Trailer über youtube-nocookie.com ab.", "media", false));

        // A captcha entry is added only for an external provider that is enabled for registration
        // or password reset.
        if (d.CaptchaEnabled && (d.CaptchaRegistration || d.CaptchaPasswordReset) && d.CaptchaProvider != "builtin")
        {
            var captchaName = d.CaptchaProvider switch
            {
                "turnstile" => "Cloudflare Turnstile",
                "recaptcha" => "Google reCAPTCHA",
                _ => "hCaptcha",
            };
            var captchaProvider = d.CaptchaProvider switch
            {
                "turnstile" => "Cloudflare, Inc.",
                "recaptcha" => "Google Ireland Limited",
                _ => "Intuition Machines, Inc.",
            };
            list.Add(ServiceEntry("captcha", captchaName, captchaProvider, "Schützt Registrierung und Passwort-Zurücksetzen vor Bots.", "functional", false));
        }

        // Each store's Ready flag decides whether its entry is listed.
        if (SeerrStore.Read(_paths).Ready)
        {
            list.Add(ServiceEntry("seerr", "Seerr", _appHost.FriendlyName, "Verarbeitet Wünsche auf dem Server.", "necessary", true));
        }

        var arr = ArrStore.Read(_paths);
        if (arr.Radarr.Concat(arr.Sonarr).Concat(arr.Lidarr).Any(s => s.Ready))
        {
            list.Add(ServiceEntry("arr", "Radarr, Sonarr, Lidarr", _appHost.FriendlyName, "Beschafft gewünschte Titel auf dem Server.", "necessary", true));
        }

        if (SabStore.Read(_paths).Ready)
        {
            list.Add(ServiceEntry("sabnzbd", "SABnzbd", _appHost.FriendlyName, "Lädt Dateien auf dem Server.", "necessary", true));
        }

        if (MailStore.Read(_paths).Ready)
        {
            list.Add(ServiceEntry("smtp", "E-Mail-Versand", _appHost.FriendlyName, "Verschickt Benachrichtigungen an deine Adresse.", "necessary", true));
        }

        return list;
    }

    /// <summary>
    /// Item2 is always true here, marking an auto-detected entry; Url and Script stay unset.
    /// </summary>
    internal static (CookieService, bool, bool) ServiceEntry(string id, string name, string provider, string purpose, string category, bool server) =>
        (new CookieService { Id = id, Name = name, Provider = provider, Purpose = purpose, Category = category }, true, server);
}
