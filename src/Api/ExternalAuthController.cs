/*
 * Runs sign-in through external identity services and gives admins a place to edit those settings
 * and account links. Start sets a short-lived binder cookie, stores pending state through
 * ExternalAuthRuntime.Begin and redirects to the service. A callback or the SAML ACS takes that
 * state back with the same cookie and builds an ExternalIdentity. CompleteAsync maps it to a
 * Jellyfin account and issues a one-time code, which goes out in the /web/#bjsso= fragment, or as
 * JSON for LDAP. Redeem trades the code, in the same browser and optionally after a second factor,
 * for a session.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Anmeldung per OIDC, OAuth2, SAML, LDAP und Proxy-Header.
/// </summary>
[ApiController]
[Route("BetterJellyfin/ExternalAuth")]
public class ExternalAuthController : ControllerBase
{
    /// <summary>
    /// One client shared by all requests and instances, so connections are pooled. ConnectTimeout
    /// limits only connection setup, while Timeout limits the whole exchange and surfaces as
    /// TaskCanceledException, which the endpoints catch. With redirects off, a 3xx answer stays a
    /// non-success status, and GetJsonAsync and SamlIdpAsync turn that into ExternalAuthException.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(10),
        // Keine Weiterleitungen folgen. Der Link zur Anmeldung darf nicht per
        // Location-Header irgendwo anders hin gebogen werden.
        AllowAutoRedirect = false,
    })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Injected services; _paths is passed to every store call, so all settings, links, secrets and
    /// mail addresses used here are read and written through it.
    /// </summary>
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ISessionManager _sessions;
    private readonly ILogger<ExternalAuthController> _logger;

    // Schon geladene Dokumente kurz merken.
    private static readonly ConcurrentDictionary<string, (DateTime at, JsonElement doc)> Cache = new(StringComparer.Ordinal);

    public ExternalAuthController(
        IApplicationPaths paths, IUserManager users, ISessionManager sessions,
        ILogger<ExternalAuthController> logger)
    {
        _paths = paths;
        _users = users;
        _sessions = sessions;
        _logger = logger;
    }

    // ------------------------------------------------------------------
    // Öffentlich: Schaltflächen auf der Anmeldeseite
    // ------------------------------------------------------------------

    private string BaseUrl(ExternalAuthData d)
    {
        // Picks the public base in this order: the configured PublicUrl, then the mail link base,
        // then the current request's scheme, host and path base. The first non-empty one wins.
        var raw = d.PublicUrl.Trim();
        if (raw.Length == 0)
        {
            raw = MailImages.LinkBase(_paths);
        }
        if (raw.Length == 0)
        {
            raw = Request.Scheme + "://" + Request.Host + Request.PathBase;
        }
        raw = raw.TrimEnd('/');
        return raw.EndsWith("/web", StringComparison.OrdinalIgnoreCase) ? raw[..^4] : raw;
    }

    /// <summary>
    /// Redirect URI sent to the service in Start and again in the token request. SAML gets the Acs
    /// route and the others get Callback, e.g. oidc gives
    /// &lt;base&gt;/BetterJellyfin/ExternalAuth/oidc/Callback, matching the routes declared on the
    /// endpoints below.
    /// </summary>
    private string Callback(ExternalAuthData d, string kind)
        => BaseUrl(d) + "/BetterJellyfin/ExternalAuth/" + kind + (kind == "saml" ? "/Acs" : "/Callback");

    /// <summary>
    /// The configured SP entity ID, or else the metadata route's URL. The same value goes into the
    /// SAML request, the metadata document and the response check, so changing PublicUrl changes it
    /// when none is configured.
    /// </summary>
    private string SpEntityId(ExternalAuthData d)
        => string.IsNullOrWhiteSpace(d.Saml.SpEntityId) ? BaseUrl(d) + "/BetterJellyfin/ExternalAuth/saml/Metadata" : d.Saml.SpEntityId.Trim();

    /// <summary>
    /// Every browser-facing result lands on the web client with its data in the URL fragment, which
    /// browsers do not send to the server.
    /// </summary>
    private RedirectResult ToWeb(ExternalAuthData d, string fragment)
        => Redirect(BaseUrl(d) + "/web/#" + fragment);

    /// <summary>
    /// Errors reach the web client as bjssoerror=&lt;escaped text&gt;, so messages with spaces or
    /// &amp; stay one fragment value.
    /// </summary>
    private RedirectResult WebError(ExternalAuthData d, string message)
        => ToWeb(d, "bjssoerror=" + Uri.EscapeDataString(message));

    /// <summary>
    /// Legt die Bindung dieses einen Browsers an, der die Anmeldung beginnt.
    /// </summary>
    private string NewBinder(ExternalAuthData d, bool crossSite)
    {
        // A fresh random value for each started sign-in. It is set as an HttpOnly cookie scoped to
        // this controller's route path for 15 minutes and returned so Begin or Issue can store it.
        // The later steps pass the cookie back to Take, Issue and Peek, which ties each step to
        // this browser.
        var value = ExternalCrypto.Random(32);
        Response.Cookies.Append("bj_extauth", value, new CookieOptions
        {
            HttpOnly = true,
            Secure = crossSite || Request.IsHttps || BaseUrl(d).StartsWith("https://", StringComparison.OrdinalIgnoreCase),
            // Rücksprung von einem fremden IdP.
            SameSite = crossSite ? SameSiteMode.None : SameSiteMode.Lax,
            Path = Request.PathBase + "/BetterJellyfin/ExternalAuth",
            MaxAge = TimeSpan.FromMinutes(15),
            IsEssential = true,
        });
        return value;
    }

    /// <summary>
    /// Null when the cookie is absent, e.g. after the 15 minutes or in another browser; callers
    /// pass that null on.
    /// </summary>
    private string? Binder() => Request.Cookies["bj_extauth"];

    /// <summary>
    /// The Path must match the one used in NewBinder, or the browser keeps the cookie.
    /// </summary>
    private void DropBinder()
        => Response.Cookies.Delete("bj_extauth", new CookieOptions { Path = Request.PathBase + "/BetterJellyfin/ExternalAuth" });

    /// <summary>
    /// Listet die verfügbaren Dienste mit Anzeigenamen.
    /// </summary>
    [HttpGet("Providers")]
    [AllowAnonymous]
    public ActionResult<object> Providers()
    {
        // no-store so a cached list cannot outlive a settings change.
        Response.Headers.CacheControl = "no-store";
        var d = ExternalAuthStore.Read(_paths);
        var availability = new List<object>();
        // A kind is listed only if its mapping is enabled and its settings, isolated by Only, show
        // no validation errors. A broken OIDC setup therefore does not hide a valid LDAP one.
        foreach (var kind in ExternalKinds.All)
        {
            var m = d.Mapping(kind);
            // Nur Dienste, deren Angaben stimmen.
            if (m.Enabled && ExternalAuthValidation.Errors(Only(d, kind)).Count == 0)
            {
                // Each entry carries its kind, display name and a mode: form for ldap, which posts
                // to ldap/Login, and redirect for the rest, which navigate to {kind}/Start.
                availability.Add(new
                {
                    kind,
                    m.DisplayName,
                    mode = kind == "ldap" ? "form" : "redirect",
                });
            }
        }

        // proxyAutoLogin is true only when proxy sign-in is enabled with AutoLogin and this very
        // request already passes ProxyAuth.Check from its direct peer address and headers.
        var proxyAuto = d.Proxy is { Enabled: true, AutoLogin: true } && ProxyAuth.Check(ClientIpResolver.Current(HttpContext)!.Direct, h => Request.Headers[h].ToString(), d.Proxy).Identity is not null;
        return new { available = availability, proxyAutoLogin = proxyAuto };
    }

    /// <summary>
    /// Copy that keeps only the given kind's section plus PublicUrl and gives every other section
    /// fresh defaults, so ExternalAuthValidation.Errors reports only that kind's problems.
    /// </summary>
    private static ExternalAuthData Only(ExternalAuthData d, string kind)
        => new()
        {
            PublicUrl = d.PublicUrl,
            Oidc = kind == "oidc" ? d.Oidc : new OidcSettings(),
            OAuth2 = kind == "oauth2" ? d.OAuth2 : new OAuth2Settings(),
            Saml = kind == "saml" ? d.Saml : new SamlSettings(),
            Ldap = kind == "ldap" ? d.Ldap : new LdapSettings(),
            Proxy = kind == "proxy" ? d.Proxy : new ProxyAuthSettings(),
        };

    /// <summary>
    /// Same test as in Providers plus a null check on the mapping. Start, the code callbacks, SAML
    /// ACS and LDAP sign-in call it, so switching a kind off also stops sign-ins already under way.
    /// </summary>
    private static bool Usable(ExternalAuthData d, string kind)
    {
        var m = d.Mapping(kind);
        return m is not null && m.Enabled && ExternalAuthValidation.Errors(Only(d, kind)).Count == 0;
    }

    /// <summary>
    /// Beginnt die Anmeldung: legt die Bindung an und schickt zu den IdP.
    /// </summary>
    [HttpGet("{kind}/Start")]
    [AllowAnonymous]
    public async Task<ActionResult> Start([FromRoute] string kind, CancellationToken token)
    {
        Response.Headers.CacheControl = "no-store";
        var d = ExternalAuthStore.Read(_paths);
        // LDAP has no redirect flow and is refused here; it signs in through ldap/Login.
        if (!Usable(d, kind) || kind == "ldap")
        {
            return WebError(d, "Diese Anmeldung ist nicht eingeschaltet.");
        }
        // One timestamp for the pending state and, for SAML, for the request itself.
        var now = DateTime.UtcNow;
        try
        {
            switch (kind)
            {
                case "oidc":
                    {
                        // Discovery holen und zur Anmeldung des Dienstes schicken.
                        var doc = await DiscoveryAsync(d.Oidc, false, token).ConfigureAwait(false);
                        var binder = NewBinder(d, false);
                        // PKCE: the verifier is stored with the pending state and only its S256
                        // challenge goes out; TokenAsync later sends the verifier. The nonce is
                        // stored as well and handed to ExternalJwt.Validate with the ID token.
                        var verifier = ExternalCrypto.Random(48);
                        var nonce = ExternalCrypto.Random(32);
                        var redirect = Callback(d, kind);
                        // Begin's return value becomes the state parameter; the callback passes it
                        // back to Take together with kind and binder cookie. The sixth argument
                        // holds the SAML request ID and is empty here.
                        var state = ExternalAuthRuntime.Begin(kind, binder, nonce, verifier, redirect, string.Empty, now);
                        // Query appends to the authorization endpoint whether or not it already
                        // carries a query string.
                        var url = Query(Str(doc, "authorization_endpoint"),
                            ("response_type", "code"),
                            ("client_id", d.Oidc.ClientId.Trim()),
                            ("redirect_uri", redirect),
                            ("scope", d.Oidc.Scopes.Trim()),
                            ("state", state),
                            ("nonce", nonce),
                            ("code_challenge", ExternalCrypto.Challenge(verifier)),
                            ("code_challenge_method", "S256"));
                        return Redirect(url);
                    }
                case "oauth2":
                    {
                        // Dienste ohne Discovery: Adressen stehen fest eingetragen.
                        var binder = NewBinder(d, false);
                        var verifier = ExternalCrypto.Random(48);
                        var redirect = Callback(d, kind);
                        var state = ExternalAuthRuntime.Begin(kind, binder, string.Empty, verifier, redirect, string.Empty, now);
                        var pairs = new List<(string, string)>
                        {
                            ("response_type", "code"),
                            ("client_id", d.OAuth2.ClientId.Trim()),
                            ("redirect_uri", redirect),
                            ("state", state),
                            ("code_challenge", ExternalCrypto.Challenge(verifier)),
                            ("code_challenge_method", "S256"),
                        };
                        // Here scope is sent only when one is configured; the OIDC branch always
                        // sends it.
                        if (d.OAuth2.Scopes.Trim().Length > 0)
                        {
                            pairs.Add(("scope", d.OAuth2.Scopes.Trim()));
                        }
                        return Redirect(Query(d.OAuth2.AuthorizeUrl.Trim(), pairs.ToArray()));
                    }
                case "saml":
                    {
                        // IdP metadata is resolved before the cookie is set, as with OIDC.
                        var idp = await SamlIdpAsync(d, false, token).ConfigureAwait(false);
                        // crossSite is true because the IdP returns through a cross-site form
                        // POST; that needs SameSite=None, and browsers accept None only together
                        // with Secure.
                        var binder = NewBinder(d, true);
                        // The request ID is stored with the pending state and later handed to
                        // Saml.Validate in SamlExpectation. The state travels to the IdP and back
                        // as RelayState.
                        var requestId = Saml.NewRequestId();
                        var redirect = Callback(d, kind);
                        // Hier kommt der Rücksprung per POST von fremder Seite.
                        var state = ExternalAuthRuntime.Begin(kind, binder, string.Empty, string.Empty, redirect, requestId, now);
                        return Redirect(Saml.RedirectUrl(idp.SsoUrl, SpEntityId(d), redirect, requestId, state, now));
                    }
                case "proxy":
                    {
                        // No round trip: ProxyAuth.Check judges the direct peer address and the
                        // request headers, and on success the flow ends at once in FinishAsync.
                        var peer = ClientIpResolver.Current(HttpContext)!.Direct;
                        var (identity, reason) = ProxyAuth.Check(peer, h => Request.Headers[h].ToString(), d.Proxy);
                        if (identity is null)
                        {
                            // Refusals are audited with the peer address, or ? when there is none.
                            MultiAudit.Add("extauth.refused", peer?.ToString() ?? "?", "ExternalAuth/proxy", "blockiert", reason);
                            return WebError(d, reason);
                        }
                        // A binder is still set so the one-time code can be redeemed only with
                        // this browser's cookie.
                        var binder = NewBinder(d, false);
                        return await FinishAsync(d, identity, binder, token).ConfigureAwait(false);
                    }
            }
            // Reached for a kind that passed Usable but has no case here.
            return WebError(d, "Unbekannte Anmeldung.");
        }
        catch (ExternalAuthException ex)
        {
            // ExternalAuthException messages are shown to the user as they are.
            return WebError(d, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network, timeout, cancellation and JSON parse failures are logged in full, but the
            // user sees only a generic message.
            _logger.LogWarning(ex, "Better-Jellyfin: Anmeldedienst {Kind} nicht erreichbar", kind);
            return WebError(d, "Der Anmeldedienst ist gerade nicht erreichbar.");
        }
    }

    /// <summary>
    /// Rücksprung von OIDC und OAuth2: Schlüssel gegen Zugriffstoken tauschen und anmelden.
    /// </summary>
    [HttpGet("oidc/Callback")]
    [AllowAnonymous]
    public Task<ActionResult> OidcCallback([FromQuery] string? code, [FromQuery] string? state, [FromQuery] string? error, CancellationToken token)
        => CodeCallback("oidc", code, state, error, token);

    /// <summary>
    /// Same handler as OIDC; the route alone decides which identity path CodeCallback runs.
    /// </summary>
    [HttpGet("oauth2/Callback")]
    [AllowAnonymous]
    public Task<ActionResult> OAuth2Callback([FromQuery] string? code, [FromQuery] string? state, [FromQuery] string? error, CancellationToken token)
        => CodeCallback("oauth2", code, state, error, token);

    /// <summary>
    /// Take gets the state, the kind and the binder cookie. A null result is reported as expired or
    /// started in another browser.
    /// </summary>
    private async Task<ActionResult> CodeCallback(string kind, string? code, string? state, string? error, CancellationToken token)
    {
        Response.Headers.CacheControl = "no-store";
        var d = ExternalAuthStore.Read(_paths);
        var binder = Binder();
        var pending = ExternalAuthRuntime.Take(state, kind, binder, DateTime.UtcNow);
        if (!Usable(d, kind))
        {
            return WebError(d, "Diese Anmeldung ist nicht eingeschaltet.");
        }
        if (pending is null)
        {
            return WebError(d, "Die Anmeldung ist abgelaufen oder wurde in einem anderen Browser begonnen. Bitte versuche es noch einmal.");
        }
        // An error parameter wins even when a code is present.
        if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code))
        {
            return WebError(d, "Der Anmeldedienst hat die Anmeldung abgebrochen.");
        }
        try
        {
            // Both paths go through TokenAsync with the redirect URI and verifier stored at start.
            // OIDC then validates an ID token, while OAuth2 reads a user-info document.
            var identity = kind == "oidc"
                ? await OidcIdentityAsync(d.Oidc, pending, code, token).ConfigureAwait(false)
                : await OAuth2IdentityAsync(d.OAuth2, pending, code, token).ConfigureAwait(false);
            // The same binder cookie is passed on, so the issued code is tied to this browser.
            return await FinishAsync(d, identity, binder, token).ConfigureAwait(false);
        }
        catch (ExternalAuthException ex)
        {
            // No user is known yet, so the kind stands in as the audit subject.
            MultiAudit.Add("extauth.refused", kind, "ExternalAuth/" + kind, "fehler", ex.Message);
            return WebError(d, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "Better-Jellyfin: Rücksprung von {Kind} fehlgeschlagen", kind);
            return WebError(d, "Der Anmeldedienst ist gerade nicht erreichbar.");
        }
    }

    /// <summary>
    /// SAML-Rücksprung. Nur eine vom IdP unterschriebene Antwort zählt.
    /// </summary>
    [HttpPost("saml/Acs")]
    [AllowAnonymous]
    [Consumes("application/x-www-form-urlencoded")]
    public async Task<ActionResult> SamlAcs(CancellationToken token)
    {
        Response.Headers.CacheControl = "no-store";
        var d = ExternalAuthStore.Read(_paths);
        // Usable is checked before the form is read.
        if (!Usable(d, "saml"))
        {
            return WebError(d, "Diese Anmeldung ist nicht eingeschaltet.");
        }
        // The IdP posts SAMLResponse and RelayState; RelayState carries the state returned by
        // Begin in Start.
        var form = await Request.ReadFormAsync(token).ConfigureAwait(false);
        var binder = Binder();
        var pending = ExternalAuthRuntime.Take(form["RelayState"].ToString(), "saml", binder, DateTime.UtcNow);
        if (pending is null)
        {
            return WebError(d, "Die Anmeldung ist abgelaufen oder wurde nicht hier begonnen. Bitte starte sie über die Anmeldeseite.");
        }
        try
        {
            // Metadata may come from the 24-hour snapshot kept in settings.
            var idp = await SamlIdpAsync(d, false, token).ConfigureAwait(false);
            var now = DateTime.UtcNow;
            // Validate gets the expected SP entity ID, the ACS URL stored at start, the request ID
            // and the IdP entity ID, plus the IdP certificates and the current time.
            var result = Saml.Validate(form["SAMLResponse"].ToString(), new SamlExpectation(SpEntityId(d), pending.RedirectUri, pending.RequestId, idp.EntityId),
                idp.Certificates, now);
            if (!result.Ok)
            {
                MultiAudit.Add("extauth.refused", "saml", "ExternalAuth/saml", "fehler", result.Error);
                return WebError(d, result.Error);
            }
            // Dieselbe Antwort nicht zweimal.
            if (!ExternalAuthRuntime.FirstUse(result.AssertionId, result.ValidUntil.AddMinutes(5)))
            {
                return WebError(d, "Diese SAML-Antwort wurde schon benutzt.");
            }
            // Alle Attribute, einschließlich der mehrwertigen (Gruppen) und des NameID.
            var claims = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, values) in result.Attributes)
            {
                claims[key] = values;
            }
            claims["nameid"] = result.NameId;
            // Turned into a JsonElement so ExternalClaims.Identity reads SAML claims the same way
            // as OIDC and OAuth2 JSON.
            var element = JsonSerializer.SerializeToElement(claims);
            // With no UsernameClaim configured, a copy that names nameid as the username claim is
            // used.
            return await FinishAsync(d, ExternalClaims.Identity("saml", result.NameId, element, d.Saml.UsernameClaim.Length == 0 ? CopyWithName(d.Saml, "nameid") : d.Saml),
                binder, token).ConfigureAwait(false);
        }
        catch (ExternalAuthException ex)
        {
            return WebError(d, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning(ex, "Better-Jellyfin: SAML-Metadaten nicht erreichbar");
            return WebError(d, "Der Identity Provider ist gerade nicht erreichbar.");
        }
    }

    /// <summary>
    /// The copy takes only the email and group claim names; all other fields keep their defaults.
    /// </summary>
    private static SamlSettings CopyWithName(SamlSettings s, string claim)
        => new() { UsernameClaim = claim, EmailClaim = s.EmailClaim, GroupsClaim = s.GroupsClaim };

    /// <summary>
    /// SP-Metadaten, die im IdP eingetragen werden. Ohne Anmeldung.
    /// </summary>
    [HttpGet("saml/Metadata")]
    [AllowAnonymous]
    public ActionResult SamlMetadata()
    {
        // Checks only Saml.Enabled, not Usable, so metadata is served even while other SAML
        // settings fail validation.
        var d = ExternalAuthStore.Read(_paths);
        if (!d.Saml.Enabled)
        {
            return NotFound();
        }
        // The metadata carries the SP entity ID and the ACS URL, the same values Start sends and
        // Acs checks.
        return Content(Saml.SpMetadata(SpEntityId(d), Callback(d, "saml")), "application/samlmetadata+xml; charset=utf-8");
    }

    /// <summary>
    /// Löst den Einmalcode aus #bjsso= gegen eine Sitzung ein, nur im Browser, der die Anmeldung
    /// begonnen hat. Mit KeepTwoFactor fragt es vorher den zweiten Faktor ab.
    /// </summary>
    [HttpPost("Redeem")]
    [AllowAnonymous]
    public async Task<ActionResult<object>> Redeem([FromBody] ExternalRedeemInput input, CancellationToken token)
    {
        Response.Headers.CacheControl = "no-store";
        var d = ExternalAuthStore.Read(_paths);
        var now = DateTime.UtcNow;
        // Failures are counted per client address key; requests without a resolvable address all
        // share the ? key.
        var peer = ClientIpResolver.Text(HttpContext) ?? "?";
        var key = "redeem:" + peer;
        if (ExternalAuthRuntime.Blocked(key, now))
        {
            return Fail("Zu viele Versuche. Bitte warte " + ExternalAuthRuntime.BlockMinutes + " Minuten.");
        }
        var code = input.Code?.Trim() ?? string.Empty;
        // Peek gives the issued entry, with user and provider, for this code and binder cookie. A
        // null result counts as a failed attempt.
        var issued = ExternalAuthRuntime.Peek(code, Binder(), now);
        // A user deleted since the code was issued also fails.
        var user = issued is null ? null : _users.GetUserById(issued.User);
        if (issued is null || user is null)
        {
            ExternalAuthRuntime.Fail(key, now);
            return Fail("Die Anmeldung ist abgelaufen. Bitte melde dich noch einmal an.");
        }
        // Der zweite Faktor gilt auch bei der fremden Anmeldung, wenn so eingestellt.
        if (d.KeepTwoFactor && TwoFactorStore.Active(_paths, user.Id) is { } second)
        {
            if (string.IsNullOrWhiteSpace(input.TwoFactorCode))
            {
                var note = second.Method == "mail" ? await SendMailCodeAsync(user.Id, user.Username, token).ConfigureAwait(false) : "Bitte gib den Code aus deiner App ein.";
                return new ObjectResult(new { ok = false, twoFactor = second.Method, error = note });
            }
            // A wrong second-factor code counts toward the same block key as bad redemption codes.
            if (!TwoFactorCheck.Accept(_paths, user.Id, input.TwoFactorCode.Trim(), now))
            {
                ExternalAuthRuntime.Fail(key, now);
                return new ObjectResult(new { ok = false, twoFactor = second.Method, error = "Der Code stimmt nicht." });
            }
        }
        // Peek ließ den Code liegen; nur wer ihn jetzt entfernt, meldet an.
        if (!ExternalAuthRuntime.Consume(code))
        {
            return Fail("Die Anmeldung ist abgelaufen. Bitte melde dich noch einmal an.");
        }
        // Success resets the failure counter and removes the binder cookie.
        ExternalAuthRuntime.Clear(key);
        DropBinder();
        // AuthenticateDirect opens the Jellyfin session without a password. Client device fields
        // are cleaned by Device, with fallbacks of Jellyfin Web, 0, a random device ID and the
        // provider name.
        var result = await _sessions.AuthenticateDirect(new AuthenticationRequest
        {
            UserId = user.Id,
            Username = user.Username,
            App = Device(input.App, "Jellyfin Web", 64),
            AppVersion = Device(input.AppVersion, "0", 32),
            DeviceId = Device(input.DeviceId, ExternalCrypto.Random(16), 64),
            DeviceName = Device(input.DeviceName, issued.Provider, 64),
            RemoteEndPoint = peer,
        }).ConfigureAwait(false);
        return new { ok = true, result };
    }

    /// <summary>
    /// LDAP-Anmeldung aus dem Formular; endet wie die anderen mit einem Einmalcode für Redeem.
    /// </summary>
    [HttpPost("ldap/Login")]
    [AllowAnonymous]
    public async Task<ActionResult<object>> LdapSignIn([FromBody] ExternalLdapInput input, CancellationToken token)
    {
        // no-store so the returned one-time code is not cached.
        Response.Headers.CacheControl = "no-store";
        var d = ExternalAuthStore.Read(_paths);
        if (!Usable(d, "ldap"))
        {
            return Fail("Diese Anmeldung ist nicht eingeschaltet.");
        }
        var now = DateTime.UtcNow;
        // Uses its own key prefix, so LDAP password failures and redemption failures are counted
        // apart.
        var key = "ldap:" + (ClientIpResolver.Text(HttpContext) ?? "?");
        if (ExternalAuthRuntime.Blocked(key, now))
        {
            return Fail("Zu viele Versuche. Bitte warte " + ExternalAuthRuntime.BlockMinutes + " Minuten.");
        }
        try
        {
            // The stored bind password passes through ExternalAuthStore.Secret; a null result
            // becomes an empty password.
            var (identity, error) = await LdapLogin.CheckAsync(d.Ldap, ExternalAuthStore.Secret(_paths, d.Ldap.BindPassword) ?? string.Empty,
                input.Username ?? string.Empty, input.Password ?? string.Empty, token).ConfigureAwait(false);
            if (identity is null)
            {
                // Bad credentials count toward blocking and are audited with the error LdapLogin
                // returned.
                ExternalAuthRuntime.Fail(key, now);
                MultiAudit.Add("extauth.refused", "ldap", "ExternalAuth/ldap", "fehler", error);
                return Fail(error);
            }
            ExternalAuthRuntime.Clear(key);
            // Same account mapping as the redirect flows, but the code goes back as JSON. The
            // binder cookie set here is what Redeem later reads.
            var (code, message) = await CompleteAsync(d, identity, NewBinder(d, false)).ConfigureAwait(false);
            return code is null ? Fail(message) : new { ok = true, code };
        }
        catch (Exception ex) when (ex is LdapException or System.Net.Sockets.SocketException or IOException or FormatException or OperationCanceledException or System.Security.Authentication.AuthenticationException)
        {
            _logger.LogWarning(ex, "Better-Jellyfin: LDAP-Anmeldung fehlgeschlagen");
            return Fail("Der LDAP-Server ist gerade nicht erreichbar.");
        }
    }

    /// <summary>
    /// Prüft die gespeicherten LDAP-Angaben; Username sucht, wenn angegeben, einen Benutzer.
    /// </summary>
    [HttpPost("Admin/LdapTest")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> LdapTest([FromBody] ExternalLdapInput input, CancellationToken token)
    {
        // Tests the saved settings, not the form; only Username is read from the input. Exception
        // messages go back to the admin as they are.
        var d = ExternalAuthStore.Read(_paths);
        try
        {
            var message = await LdapLogin.TestAsync(d.Ldap, ExternalAuthStore.Secret(_paths, d.Ldap.BindPassword) ?? string.Empty, input.Username ?? string.Empty, token).ConfigureAwait(false);
            return new { ok = true, message };
        }
        catch (Exception ex) when (ex is LdapException or System.Net.Sockets.SocketException or IOException or FormatException or OperationCanceledException or System.Security.Authentication.AuthenticationException)
        {
            return Fail("Keine Verbindung: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns text for the user, never the code itself. The steps run in order: no stored address
    /// gives a hint, IssueMail returning null is reported as a code already sent, and otherwise the
    /// mail goes out. A null result from SendPlainAsync counts as sent.
    /// </summary>
    private async Task<string> SendMailCodeAsync(Guid id, string name, CancellationToken token)
    {
        // Addresses are keyed by the user ID in N format, 32 hex digits without dashes.
        var address = MailStore.Read(_paths).UserAddresses.GetValueOrDefault(id.ToString("N"), string.Empty);
        if (address.Length == 0)
        {
            return "Für dieses Konto ist keine E-Mail-Adresse hinterlegt. Nutze einen Wiederherstellungscode.";
        }
        var code = TwoFactorRuntime.IssueMail(id.ToString("N"), DateTime.UtcNow);
        if (code is null)
        {
            return "Wir haben dir gerade einen Code geschickt. Schau in dein Postfach.";
        }
        var msg = new OutgoingMail(address, "Dein Anmeldecode",
            $"Hallo {name},\n\ndein Anmeldecode lautet: {code}\n\nEr gilt 10 Minuten. Wenn du dich gerade nicht anmeldest, ändere bitte dein Passwort.",
            null);
        var sent = await MailCenter.SendPlainAsync(_paths, "twofactor", msg, _logger, token).ConfigureAwait(false);
        return sent is null ? "Wir haben dir einen Code per E-Mail geschickt." : "Die E-Mail mit dem Code ließ sich nicht senden. Nutze einen Wiederherstellungscode.";
    }

    /// <summary>
    /// Every JSON failure has the shape {ok:false,error}; ObjectResult sets no status, so it goes
    /// out as 200.
    /// </summary>
    private static ActionResult<object> Fail(string error)
        => new ObjectResult(new { ok = false, error });

    // ------------------------------------------------------------------
    // Gemeinsamer Abschluss: Verknüpfung finden, Konto anlegen, anmelden
    // ------------------------------------------------------------------

    private List<LocalAccount> Accounts()
    {
        // Local accounts offered to ExternalMapper: every Jellyfin user except those with a
        // TempStore profile, each with its stored mail address and admin and disabled flags.
        var temp = TempStore.Read(_paths).Profiles;
        var mail = MailStore.Read(_paths).UserAddresses;
        return _users.GetUsers()
            .Where(u => !temp.ContainsKey(TempOps.Key(u.Id)))
            .Select(u =>
            {
                var p = _users.GetUserDto(u).Policy;
                return new LocalAccount(u.Id, u.Username, mail.GetValueOrDefault(u.Id.ToString("N"), string.Empty), p.IsAdministrator, p.IsDisabled);
            })
            .ToList();
    }

    /// <summary>
    /// Redirect wrapper around CompleteAsync: success puts the code in #bjsso=, which the web
    /// client sends to Redeem, and failure becomes bjssoerror.
    /// </summary>
    private async Task<ActionResult> FinishAsync(ExternalAuthData d, ExternalIdentity identity, string? binder, CancellationToken token)
    {
        var (signInCode, message) = await CompleteAsync(d, identity, binder).ConfigureAwait(false);
        if (signInCode is null)
        {
            return WebError(d, message);
        }
        return ToWeb(d, "bjsso=" + signInCode);
    }

    /// <summary>
    /// Verknüpfung auswerten, (ggf.) ein Konto anlegen, anmelden, ein Einmalschlüssel.
    /// </summary>
    private async Task<(string? token, string message)> CompleteAsync(ExternalAuthData d, ExternalIdentity identity, string? binder)
    {
        // Decide gets the identity, the kind's mapping, all links and the local accounts. It
        // returns an error, a create with a name, or an existing user ID, plus MakeAdmin as true,
        // false or null, where null leaves admin rights unchanged.
        var mapping = d.Mapping(identity.Provider);
        var accounts = Accounts();
        var decision = ExternalMapper.Decide(identity, mapping, d.Links, accounts);
        if (!decision.Ok)
        {
            MultiAudit.Add("extauth.refused", identity.Username, "ExternalAuth/" + identity.Provider, "blockiert", decision.Error);
            return (null, decision.Error);
        }

        var created = decision.Action == "create";
        User? user;
        if (created)
        {
            // Keinen Ersatznamen erfinden: ist der Name vergeben, bricht die Anmeldung ab.
            if (_users.GetUserByName(decision.Name!) is not null)
            {
                return (null, "Der Benutzername „" + decision.Name + "“ ist auf diesem Server schon vergeben.");
            }
            user = await _users.CreateUserAsync(decision.Name!).ConfigureAwait(false);
            // Standardrechte wie bei der Registrierung.
            var allowed = SignupStore.Read(_paths).DefaultRights;
            var policy = _users.GetUserDto(user).Policy;
            policy.IsAdministrator = decision.MakeAdmin == true;
            policy.IsDisabled = false;
            policy.IsHidden = allowed.Hidden;
            // Wie bei der eigenen Anmeldung: ohne Freigabe keine Medien.
            policy.EnableAllFolders = allowed.AllLibraries || policy.IsAdministrator;
            // Library entries that are not GUIDs are dropped; with all folders enabled, the list
            // stays empty.
            policy.EnabledFolders = policy.EnableAllFolders
                ? Array.Empty<Guid>()
                : allowed.Libraries.Select(l => Guid.TryParse(l, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty).ToArray();
            policy.EnableContentDownloading = allowed.Download;
            policy.EnableVideoPlaybackTranscoding = allowed.Transcoding;
            policy.EnableAudioPlaybackTranscoding = allowed.Transcoding;
            policy.EnablePlaybackRemuxing = allowed.Transcoding;
            policy.EnableLiveTvAccess = allowed.LiveTv;
            policy.EnableRemoteAccess = allowed.RemoteAccess;
            await _users.UpdatePolicyAsync(user.Id, policy).ConfigureAwait(false);
            // Random password from 32 bytes as hex, never returned, so nobody knows a password for
            // the new account.
            await _users.ChangePassword(user.Id, Convert.ToHexString(RandomNumberGenerator.GetBytes(32))).ConfigureAwait(false);
            // Mail-Adresse aus dem IdP für Benutzernamen-Wiederherstellung & 2FA nutzen
            if (identity.Email.Length > 0 && identity.EmailVerified && identity.Email.Length <= 254 && identity.Email.Contains('@', StringComparison.Ordinal))
            {
                var key = user.Id.ToString("N");
                MailStore.Update(_paths, m => m.UserAddresses[key] = identity.Email);
            }
            MultiAudit.Add("extauth.created", user.Username, "ExternalAuth/" + identity.Provider, "ok", decision.MakeAdmin == true ? "admin" : string.Empty);
        }
        else
        {
            // The account comes from a link or a match and may have been deleted since.
            user = _users.GetUserById(decision.UserId);
            if (user is null)
            {
                return (null, "Das verknüpfte Konto gibt es nicht mehr.");
            }
            // Adminrecht an die Gruppen beim Dienst angleichen.
            if (decision.MakeAdmin is not null)
            {
                var policy = _users.GetUserDto(user).Policy;
                if ((decision.MakeAdmin == true && !policy.IsAdministrator)
                    || (decision.MakeAdmin == false && policy.IsAdministrator && ExternalMapper.MayDemote(accounts, user.Id)))
                {
                    policy.IsAdministrator = decision.MakeAdmin == true;
                    await _users.UpdatePolicyAsync(user.Id, policy).ConfigureAwait(false);
                    MultiAudit.Add("extauth.admin", user.Username, "ExternalAuth/" + identity.Provider, "ok", policy.IsAdministrator ? "befördert" : "herabgestuft");
                }
            }
        }

        // Die Verknüpfung merken (auch bei neuem Namen des Dienstes).
        ExternalAuthStore.Update(_paths, s =>
        {
            // Runs inside the store update. Any other link with the same provider and subject but
            // a different user is removed first.
            var userKey = user.Id.ToString("N");
            // Eine Kennung beim Dienst gehört zu genau einem Konto.
            s.Links.RemoveAll(l => l.Provider == identity.Provider && l.Subject == identity.Subject && l.UserId != userKey);
            // Prefers the link Decide matched by Id, then one with the same provider and subject;
            // only when neither exists is a new link added. Links made by AddLink carry no
            // subject, which gets filled in here.
            var link = s.Links.Find(l => decision.Link is not null && l.Id == decision.Link.Id)
                       ?? s.Links.Find(l => l.Provider == identity.Provider && l.Subject == identity.Subject);
            if (link is null)
            {
                link = new ExternalLink { Provider = identity.Provider, Created = created, UserId = userKey };
                s.Links.Add(link);
            }
            link.Subject = identity.Subject;
            // An empty name from the service keeps the old external name.
            link.ExternalName = identity.Username.Length > 0 ? identity.Username : link.ExternalName;
            link.UserId = userKey;
            link.LastLogin = DateTime.UtcNow;
            return 0;
        });
        MultiAudit.Add("extauth.login", user.Username, "ExternalAuth/" + identity.Provider, "ok", string.Empty);
        // The code is issued for user, provider and binder; Redeem later finds it with Peek and
        // removes it with Consume.
        return (ExternalAuthRuntime.Issue(user.Id, identity.Provider, binder, DateTime.UtcNow), string.Empty);
    }

    // ------------------------------------------------------------------
    // IdP: OIDC
    // ------------------------------------------------------------------

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    private static string Query(string url, params (string key, string value)[] pairs)
        => url + (url.Contains('?', StringComparison.Ordinal) ? "&" : "?")
               + string.Join("&", pairs.Select(p => p.key + "=" + Uri.EscapeDataString(p.value)));

    /// <summary>
    /// Only requests without a bearer token touch the cache, keyed by exact URL and reused for one
    /// hour. With fresh=true the lookup is skipped but the entry is still rewritten. User-info
    /// requests carry a bearer and are never cached.
    /// </summary>
    private static async Task<JsonElement> GetJsonAsync(string url, string? bearer, bool fresh, CancellationToken token)
    {
        if (bearer is null && !fresh && Cache.TryGetValue(url, out var cached) && cached.at > DateTime.UtcNow.AddHours(-1))
        {
            return cached.doc;
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.ParseAdd("Better-Jellyfin");
        if (bearer is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }
        using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
        // Any status outside 2xx, including redirects the client does not follow, becomes
        // ExternalAuthException with the status number.
        if (!response.IsSuccessStatusCode)
        {
            throw new ExternalAuthException("Der Anmeldedienst hat mit " + (int)response.StatusCode + " geantwortet.");
        }
        var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        // Malformed JSON throws JsonException, which Start and CodeCallback catch; valid JSON that
        // is not an object is refused here.
        var doc = JsonSerializer.Deserialize<JsonElement>(body);
        if (doc.ValueKind != JsonValueKind.Object)
        {
            throw new ExternalAuthException("Der Anmeldedienst hat keine gültige Antwort geliefert.");
        }
        if (bearer is null)
        {
            Cache[url] = (DateTime.UtcNow, doc);
        }
        return doc;
    }

    private static string DiscoveryUrl(OidcSettings s)
    {
        var issuer = s.Issuer.Trim();
        return issuer.Contains("/.well-known/", StringComparison.Ordinal)
            ? issuer
            : issuer.TrimEnd('/') + "/.well-known/openid-configuration";
    }

    private static async Task<JsonElement> DiscoveryAsync(OidcSettings s, bool fresh, CancellationToken token)
    {
        var doc = await GetJsonAsync(DiscoveryUrl(s), null, fresh, token).ConfigureAwait(false);
        // Der im Dokument genannte Aussteller muss passen. Sonst Aussteller kapern.
        var issuer = Str(doc, "issuer");
        // With a plain issuer configured, the document's issuer must equal it apart from trailing
        // slashes. With a full well-known URL configured, any non-empty issuer passes, and that
        // value is later handed to ExternalJwt.Validate.
        if (issuer.Length == 0 || (!s.Issuer.Contains("/.well-known/", StringComparison.Ordinal) && issuer.TrimEnd('/') != s.Issuer.Trim().TrimEnd('/')))
        {
            throw new ExternalAuthException("Die Discovery-Antwort nennt einen anderen Issuer (" + issuer + ").");
        }
        // All three endpoints must pass SafeUrl; the userinfo endpoint is checked separately, and
        // only when it is used.
        foreach (var key in new[] { "authorization_endpoint", "token_endpoint", "jwks_uri" })
        {
            var raw = Str(doc, key);
            if (!ExternalAuthValidation.SafeUrl(raw))
            {
                throw new ExternalAuthException("Die Discovery-Antwort enthält keine sichere Adresse für " + key + ".");
            }
        }
        return doc;
    }

    /// <summary>
    /// Authorization-code exchange with the redirect URI and PKCE verifier from the pending state.
    /// With a secret and TokenAuth set to basic, the URL-escaped ID and secret go base64-encoded
    /// into a Basic header; otherwise client_id and any secret go into the form.
    /// </summary>
    private async Task<JsonElement> TokenAsync(string url, string clientId, string storedSecret, string auth, string code, PendingLogin pending, CancellationToken token)
    {
        // A null or empty result sends no secret at all.
        var secret = ExternalAuthStore.Secret(_paths, storedSecret);
        var fields = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "authorization_code"),
            new("code", code),
            new("redirect_uri", pending.RedirectUri),
            new("code_verifier", pending.Verifier),
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        if (!string.IsNullOrEmpty(secret) && auth == "basic")
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.EscapeDataString(clientId) + ":" + Uri.EscapeDataString(secret))));
        }
        else
        {
            fields.Add(new KeyValuePair<string, string>("client_id", clientId));
            if (!string.IsNullOrEmpty(secret))
            {
                fields.Add(new KeyValuePair<string, string>("client_secret", secret));
            }
        }
        request.Content = new FormUrlEncodedContent(fields);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.ParseAdd("Better-Jellyfin");
        using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
        // The body is read before the status check but is not logged.
        var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Better-Jellyfin: Token-Endpunkt antwortet {Status}", (int)response.StatusCode);
            throw new ExternalAuthException("Der Anmeldedienst hat den Code nicht angenommen. Stimmen Client-ID, Secret und Rücksprungadresse?");
        }
        var doc = JsonSerializer.Deserialize<JsonElement>(body);
        if (doc.ValueKind != JsonValueKind.Object)
        {
            throw new ExternalAuthException("Der Anmeldedienst hat keine gültige Antwort geliefert.");
        }
        return doc;
    }

    private async Task<ExternalIdentity> OidcIdentityAsync(OidcSettings s, PendingLogin pending, string code, CancellationToken token)
    {
        // Discovery is read again, usually from cache, instead of being carried over from Start.
        var disc = await DiscoveryAsync(s, false, token).ConfigureAwait(false);
        var tokens = await TokenAsync(Str(disc, "token_endpoint"), s.ClientId.Trim(), s.ClientSecret, s.TokenAuth, code, pending, token).ConfigureAwait(false);
        var idToken = Str(tokens, "id_token");
        if (idToken.Length == 0)
        {
            throw new ExternalAuthException("Der Anmeldedienst hat kein ID-Token geliefert.");
        }
        var jwksUrl = Str(disc, "jwks_uri");
        var jwks = await GetJsonAsync(jwksUrl, null, false, token).ConfigureAwait(false);
        // Validate gets the ID token, the JWKS, the discovery issuer, the client ID, the stored
        // nonce and the current time. It returns problem text or null, and the payload through
        // out.
        var problem = ExternalJwt.Validate(idToken, jwks, Str(disc, "issuer"), s.ClientId.Trim(), pending.Nonce, DateTime.UtcNow, out var payload);
        // A problem text containing Signatur triggers one JWKS reload past the cache and a second
        // validation; a second failure is final.
        if (problem is not null && problem.Contains("Signatur", StringComparison.Ordinal))
        {
            // Vielleicht hat der Dienst seine Schlüssel gewechselt: frisch laden und noch einmal prüfen.
            jwks = await GetJsonAsync(jwksUrl, null, true, token).ConfigureAwait(false);
            problem = ExternalJwt.Validate(idToken, jwks, Str(disc, "issuer"), s.ClientId.Trim(), pending.Nonce, DateTime.UtcNow, out payload);
        }
        if (problem is not null)
        {
            throw new ExternalAuthException(problem);
        }
        // sub from the validated token is the subject used for linking.
        var subject = Str(payload, "sub");
        var claims = payload;
        // Weitere Angaben vom Userinfo-Endpunkt.
        var userinfo = Str(disc, "userinfo_endpoint");
        // User info is fetched with the access token, past the cache, and merged only when its sub
        // equals the token's, so claims of another subject are never mixed in.
        if (s.UseUserInfo && ExternalAuthValidation.SafeUrl(userinfo))
        {
            var access = Str(tokens, "access_token");
            if (access is { Length: > 0 })
            {
                var info = await GetJsonAsync(userinfo, access, true, token).ConfigureAwait(false);
                if (Str(info, "sub") == subject)
                {
                    claims = ExternalClaims.Merge(payload, info);
                }
            }
        }
        return ExternalClaims.Identity("oidc", subject, claims, s);
    }

    private async Task<ExternalIdentity> OAuth2IdentityAsync(OAuth2Settings s, PendingLogin pending, string code, CancellationToken token)
    {
        // No ID token here: the identity rests on the user-info response fetched with the access
        // token, and the subject comes from the configured claim through ExternalClaims.First.
        var grant = await TokenAsync(s.TokenUrl.Trim(), s.ClientId.Trim(), s.ClientSecret, s.TokenAuth, code, pending, token).ConfigureAwait(false);
        var access = Str(grant, "access_token");
        if (access.Length == 0)
        {
            throw new ExternalAuthException("Der Anmeldedienst hat kein Zugriffstoken geliefert.");
        }
        var doc = await GetJsonAsync(s.UserInfoUrl.Trim(), access, true, token).ConfigureAwait(false);
        var subject = ExternalClaims.First(doc, s.SubjectClaim);
        if (subject.Length == 0)
        {
            throw new ExternalAuthException("Die Antwort des Dienstes enthält kein Feld „" + s.SubjectClaim + "“.");
        }
        return ExternalClaims.Identity("oauth2", subject, doc, s);
    }

    // ------------------------------------------------------------------
    // IdP: SAML
    // ------------------------------------------------------------------

    private async Task<SamlIdp> SamlIdpAsync(ExternalAuthData d, bool fresh, CancellationToken token)
    {
        // Resolves entity ID, SSO URL and certificates. Without a metadata URL, the manual
        // settings are used; with one, a snapshot saved in settings serves for 24 hours, and after
        // that metadata is downloaded and saved again. Certificates in IdpCertificate win whenever
        // there are any.
        var s = d.Saml;
        var local = SamlCertificates.Parse(s.IdpCertificate);
        if (s.MetadataUrl.Trim().Length == 0)
        {
            return new SamlIdp(s.IdpEntityId.Trim(), s.IdpSsoUrl.Trim(), local);
        }
        // The snapshot is used only when an SSO URL was saved. Every call here passes fresh=false,
        // so a reload depends on age alone.
        if (!fresh && s.MetadataLoaded is { } loaded && loaded >= DateTime.UtcNow.AddHours(-24) && s.IdpSsoUrl.Length > 0)
        {
            return new SamlIdp(s.IdpEntityId, s.IdpSsoUrl, local.Count > 0 ? local : SamlCertificates.Parse(s.MetadataCertificates));
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, s.MetadataUrl.Trim());
        request.Headers.UserAgent.ParseAdd("Better-Jellyfin");
        using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ExternalAuthException("Die SAML-Metadaten sind nicht abrufbar (" + (int)response.StatusCode + ").");
        }
        var xml = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        // Parsing returns null together with an error text, which becomes an
        // ExternalAuthException.
        var parsed = Saml.ParseMetadata(xml, out var error) ?? throw new ExternalAuthException(error!);
        // Saved so that Start and Acs skip the download for the next 24 hours.
        ExternalAuthStore.Update(_paths, x =>
        {
            x.Saml.IdpEntityId = parsed.EntityId;
            x.Saml.IdpSsoUrl = parsed.SsoUrl;
            x.Saml.MetadataCertificates = SamlCertificates.ToPem(parsed.Certificates);
            x.Saml.MetadataLoaded = DateTime.UtcNow;
            return 0;
        });
        // The with-expression swaps only the certificates and keeps the metadata's entity ID and
        // SSO URL.
        return local.Count > 0 ? parsed with { Certificates = local } : parsed;
    }

    // ------------------------------------------------------------------
    // Einstellungen (Admin)
    // ------------------------------------------------------------------

    [HttpGet("Admin/Settings")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> GetSettings()
    {
        Response.Headers.CacheControl = "no-store";
        var d = ExternalAuthStore.Read(_paths);
        // Klartext geht nicht heraus. Die Felder kommen leer, ein leeres Feld ohne
        // Löschen lässt den gespeicherten Wert stehen.
        var copy = JsonSerializer.Deserialize<ExternalAuthData>(JsonSerializer.Serialize(d))!;
        copy.Oidc.ClientSecret = string.Empty;
        copy.OAuth2.ClientSecret = string.Empty;
        copy.Ldap.BindPassword = string.Empty;
        // Maps each user ID in N format to its name; links to users who no longer exist show as
        // (gelöscht).
        var names = _users.GetUsers().ToDictionary(u => u.Id.ToString("N"), u => u.Username);
        var baseUrl = BaseUrl(d);
        return new
        {
            settings = copy,
            hasOidcSecret = d.Oidc.ClientSecret.Length > 0,
            hasOAuth2Secret = d.OAuth2.ClientSecret.Length > 0,
            hasLdapPassword = d.Ldap.BindPassword.Length > 0,
            baseUrl,
            callbackOidc = Callback(d, "oidc"),
            callbackOAuth2 = Callback(d, "oauth2"),
            callbackSaml = Callback(d, "saml"),
            spEntityId = SpEntityId(d),
            spMetadataUrl = baseUrl + "/BetterJellyfin/ExternalAuth/saml/Metadata",
            proxyHint = baseUrl + "/BetterJellyfin/ExternalAuth/proxy/Start",
            users = names.Select(n => new { id = n.Key, name = n.Value }).OrderBy(n => n.name, StringComparer.CurrentCultureIgnoreCase),
            links = d.Links.Select(l => new
            {
                id = l.Id,
                provider = l.Provider,
                externalName = l.ExternalName,
                noSubject = l.Subject.Length == 0,
                userId = l.UserId,
                user = names.GetValueOrDefault(l.UserId, "(gelöscht)"),
                created = l.Created,
                lastLogin = l.LastLogin,
            }),
        };
    }

    [HttpPost("Admin/Settings")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> SaveSettings([FromBody] ExternalSettingsInput input)
    {
        // A missing body becomes default settings before normalizing and validating.
        var next = input.Settings ?? new ExternalAuthData();
        Normalize(next);
        // Validated as a whole, unlike Providers, so an error in any kind blocks saving.
        var errors = ExternalAuthValidation.Errors(next);
        if (errors.Count > 0)
        {
            return new { ok = false, error = string.Join(" ", errors), errors };
        }

        ExternalAuthStore.Update(_paths, d =>
        {
            // Links are never taken from the input; the stored ones are kept.
            next.Links = d.Links;
            next.Oidc.ClientSecret = NextSecret(d.Oidc.ClientSecret, next.Oidc.ClientSecret, input.ClearOidcSecret);
            next.OAuth2.ClientSecret = NextSecret(d.OAuth2.ClientSecret, next.OAuth2.ClientSecret, input.ClearOAuth2Secret);
            next.Ldap.BindPassword = NextSecret(d.Ldap.BindPassword, next.Ldap.BindPassword, input.ClearLdapPassword);
            // Bei gleicher Metadaten-Adresse die geladenen Zertifikate behalten, sonst verwerfen.
            if (next.Saml.MetadataUrl.Length > 0 && next.Saml.MetadataUrl == d.Saml.MetadataUrl)
            {
                next.Saml.MetadataCertificates = d.Saml.MetadataCertificates;
                next.Saml.MetadataLoaded = d.Saml.MetadataLoaded;
                // An entity ID or SSO URL left blank in the form falls back to the stored value.
                next.Saml.IdpEntityId = next.Saml.IdpEntityId.Length > 0 ? next.Saml.IdpEntityId : d.Saml.IdpEntityId;
                next.Saml.IdpSsoUrl = next.Saml.IdpSsoUrl.Length > 0 ? next.Saml.IdpSsoUrl : d.Saml.IdpSsoUrl;
            }
            else
            {
                // Clearing MetadataLoaded forces a download on the next SAML start.
                next.Saml.MetadataCertificates = string.Empty;
                next.Saml.MetadataLoaded = null;
            }
            // Fills the stored object handed to Update instead of replacing it.
            CopyTo(next, d);
            return 0;
        });
        // Cached discovery and JWKS documents are dropped, so a changed issuer takes effect at
        // once.
        Cache.Clear();
        // The audit lists every kind enabled after saving.
        MultiAudit.Add("extauth.settings", "admin", "ExternalAuth/Admin/Settings", "ok", string.Join(" ", ExternalKinds.All.Where(k => next.Mapping(k).Enabled)));
        return new { ok = true };
    }

    /// <summary>
    /// Replaces each top-level section; Links arrives here already set to the stored list.
    /// </summary>
    private static void CopyTo(ExternalAuthData from, ExternalAuthData to)
    {
        to.Oidc = from.Oidc;
        to.OAuth2 = from.OAuth2;
        to.Saml = from.Saml;
        to.Ldap = from.Ldap;
        to.Proxy = from.Proxy;
        to.PublicUrl = from.PublicUrl;
        to.KeepTwoFactor = from.KeepTwoFactor;
        to.Links = from.Links;
    }

    /// <summary>
    /// clear wins; an empty field keeps the stored, already protected value; a new value is
    /// protected with MultiSecrets. This lets the blanked fields from GetSettings come back without
    /// loss.
    /// </summary>
    private string NextSecret(string stored, string given, bool clear)
        => clear ? string.Empty : (string.IsNullOrEmpty(given) ? stored : MultiSecrets.Protect(_paths, given));

    /// <summary>
    /// Trims text fields and turns nulls into defaults, so validation and later Trim calls always
    /// see strings. e.g. scopes '  openid   email ' become 'openid email'. Allowed groups are
    /// deduplicated ignoring case and capped at 100; trusted proxies are deduplicated exactly and
    /// capped at 50.
    /// </summary>
    private static void Normalize(ExternalAuthData d)
    {
        d.PublicUrl = (d.PublicUrl ?? string.Empty).Trim().TrimEnd('/');
        foreach (var kind in ExternalKinds.All)
        {
            var m = d.Mapping(kind);
            m.DisplayName = (m.DisplayName ?? string.Empty).Trim();
            m.UsernameClaim = (m.UsernameClaim ?? string.Empty).Trim();
            m.EmailClaim = (m.EmailClaim ?? string.Empty).Trim();
            m.GroupsClaim = (m.GroupsClaim ?? string.Empty).Trim();
            m.AdminGroup = (m.AdminGroup ?? string.Empty).Trim();
            m.AllowedGroups = (m.AllowedGroups ?? new List<string>()).Select(g => g.Trim()).Where(g => g.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
            // A missing LinkBy becomes none.
            m.LinkBy = (m.LinkBy ?? "none").Trim();
        }
        d.Oidc.Issuer = (d.Oidc.Issuer ?? string.Empty).Trim();
        d.Oidc.ClientId = (d.Oidc.ClientId ?? string.Empty).Trim();
        // Secrets are null-guarded but not trimmed.
        d.Oidc.ClientSecret ??= string.Empty;
        d.Oidc.Scopes = string.Join(' ', (d.Oidc.Scopes ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        d.OAuth2.AuthorizeUrl = (d.OAuth2.AuthorizeUrl ?? string.Empty).Trim();
        d.OAuth2.TokenUrl = (d.OAuth2.TokenUrl ?? string.Empty).Trim();
        d.OAuth2.UserInfoUrl = (d.OAuth2.UserInfoUrl ?? string.Empty).Trim();
        d.OAuth2.ClientId = (d.OAuth2.ClientId ?? string.Empty).Trim();
        d.OAuth2.ClientSecret ??= string.Empty;
        d.OAuth2.Scopes = string.Join(' ', (d.OAuth2.Scopes ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        d.OAuth2.SubjectClaim = (d.OAuth2.SubjectClaim ?? string.Empty).Trim();
        d.Saml.MetadataUrl = (d.Saml.MetadataUrl ?? string.Empty).Trim();
        d.Saml.IdpEntityId = (d.Saml.IdpEntityId ?? string.Empty).Trim();
        d.Saml.IdpSsoUrl = (d.Saml.IdpSsoUrl ?? string.Empty).Trim();
        d.Saml.IdpCertificate = (d.Saml.IdpCertificate ?? string.Empty).Trim();
        d.Saml.SpEntityId = (d.Saml.SpEntityId ?? string.Empty).Trim();
        d.Ldap.Host = (d.Ldap.Host ?? string.Empty).Trim();
        d.Ldap.BindDn = (d.Ldap.BindDn ?? string.Empty).Trim();
        d.Ldap.BindPassword ??= string.Empty;
        d.Ldap.SearchBase = (d.Ldap.SearchBase ?? string.Empty).Trim();
        d.Ldap.UserFilter = (d.Ldap.UserFilter ?? string.Empty).Trim();
        d.Proxy.TrustedProxies = (d.Proxy.TrustedProxies ?? new List<string>()).Select(p => p.Trim()).Where(p => p.Length > 0).Distinct().Take(50).ToList();
    }

    // ------------------------------------------------------------------
    // Verknüpfungen (Admin)
    // ------------------------------------------------------------------

    [HttpPost("Admin/Links")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> AddLink([FromBody] ExternalLinkInput input)
    {
        var provider = input.Provider ?? string.Empty;
        var name = (input.ExternalName ?? string.Empty).Trim();
        // Provider must be a known kind, the name 1 to 256 characters after trimming, and the user
        // an existing Jellyfin account.
        if (!ExternalKinds.All.Contains(provider) || name.Length is 0 or > 256 || !Guid.TryParse(input.UserId, out var userId) || _users.GetUserById(userId) is null)
        {
            return Fail("Bitte Dienst, Namen beim Dienst und Jellyfin-Konto angeben.");
        }
        var key = userId.ToString("N");
        var error = ExternalAuthStore.Update(_paths, d =>
        {
            // Duplicates are found by provider and external name, ignoring case, inside the store
            // update; the error text becomes Update's return value.
            if (d.Links.Any(l => l.Provider == provider && string.Equals(l.ExternalName, name, StringComparison.OrdinalIgnoreCase)))
            {
                return "Für diesen Namen gibt es schon eine Verknüpfung.";
            }
            // No subject is set; CompleteAsync fills it in on the first sign-in that matches this
            // link.
            d.Links.Add(new ExternalLink { Provider = provider, ExternalName = name, UserId = key });
            return null;
        });
        if (error is not null)
        {
            return Fail(error);
        }
        MultiAudit.Add("extauth.link", "admin", "ExternalAuth/Admin/Links", "ok", provider + " " + name);
        return new { ok = true };
    }

    [HttpDelete("Admin/Links/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public ActionResult<object> RemoveLink([FromRoute] string id)
    {
        // RemoveAll returns the count; zero means an unknown id and is audited as fehler.
        var removed = ExternalAuthStore.Update(_paths, d => d.Links.RemoveAll(l => l.Id == id));
        MultiAudit.Add("extauth.unlink", "admin", "ExternalAuth/Admin/Links", removed > 0 ? "ok" : "fehler", id);
        return removed > 0 ? new { ok = true } : Fail("Diese Verknüpfung gibt es nicht.");
    }

    // ------------------------------------------------------------------
    // Kleinkram
    // ------------------------------------------------------------------

    /// <summary>
    /// Entfernt Steuerzeichen und kürzt auf die Höchstlänge.
    /// </summary>
    internal static string Device(string? name, string fallback, int max)
    {
        // Drops control characters, trims, uses the fallback when empty, then cuts to max: e.g. ("
        // Fire\tTV ", x, 4) gives FireTV and then Fire.
        var kept = new string((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
        return kept.Length == 0 ? fallback : kept[..Math.Min(max, kept.Length)];
    }
}
