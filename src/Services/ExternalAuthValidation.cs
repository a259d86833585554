/*
 * Checks the settings of the external sign-in providers before they are saved. Errors walks each
 * enabled provider section of an ExternalAuthData and adds one German message for each broken
 * rule, so an empty list means the data may be stored. For each section, the shared helper Common
 * first checks the mapping fields, and then the checks for that provider follow. SafeUrl and
 * ValidPublicUrl judge addresses, two generated regular expressions judge claim paths and header
 * names, and SplitList turns group text into a bounded list without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public static partial class ExternalAuthValidation
{
    /// <summary>Zuordnung zu vorhandenen Konten.</summary>
    public static readonly string[] LinkModes = ["none", "name", "email"];

    /// <summary>Name einer HTTP-Kopfzeile (Token-Zeichen, höchstens 64).</summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9!#$%&'*+.^_`|~-]{1,64}$")]
    private static partial Regex HeaderToken();

    /// <summary>Ein Feld im Dictionary des id_token oder des Nutzerinfos.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9._:/-]{1,128}$")]
    private static partial Regex ClaimPath();

    /// <summary>Kopfzeilen, die nicht als Quelle der Identität dienen dürfen.</summary>
    private static readonly string[] ForbiddenHeaders = [
        "authorization", "cookie", "host", "x-forwarded-for", "x-real-ip",
        "forwarded", "x-emby-authorization", "x-mediabrowser-token",
        "content-type", "content-length",
    ];

    /// <summary>
    /// Absolute https-Adresse ohne Benutzerinfo und Fragment; http nur für Loopback.
    /// </summary>
    public static bool SafeUrl(string text)
    {
        // Rejects anything Uri.TryCreate cannot read as an absolute address, and any address with
        // user info or a fragment; a query string is still allowed here, unlike in ValidPublicUrl.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0
            || uri.Fragment.Length > 0)
        {
            return false;
        }

        // Plain http passes only when the host is a loopback address or the name localhost,
        // compared case-insensitively; http to any other host fails, while https passes for any
        // host.
        return uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp
                && (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Leer oder eine http(s)-Adresse ohne Benutzerinfo, Query und Fragment.
    /// </summary>
    public static bool ValidPublicUrl(string text) => text.Length == 0
        || (Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0);

    /// <summary>Sammelt die Fehler, die das Speichern verhindern.</summary>
    public static List<string> Errors(ExternalAuthData d)
    {
        // Every check runs even after an earlier one fails, so the caller gets all problems at
        // once rather than only the first.
        List<string> errors = [];
        // ValidPublicUrl accepts a blank public address, so only a filled-in one has to be an
        // http(s) address without query or fragment.
        if (!ValidPublicUrl(d.PublicUrl))
        {
            errors.Add("Die öffentliche Adresse muss mit http:// oder https:// beginnen und darf weder ? noch # enthalten.");
        }

        // Disabled sections are skipped entirely, so leftover values in them never block saving.
        if (d.Oidc.Enabled)
        {
            Common(errors, "OpenID Connect", d.Oidc, true);
            if (!SafeUrl(d.Oidc.Issuer))
            {
                errors.Add("OpenID Connect: Der Issuer muss eine https-Adresse sein.");
            }

            if (d.Oidc.ClientId.Trim().Length == 0)
            {
                errors.Add("OpenID Connect: Die Client-ID fehlt.");
            }

            // Scopes are split on single spaces and matched exactly, so "openid profile" passes,
            // but "OpenID" fails because the match is case-sensitive.
            if (!d.Oidc.Scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("openid"))
            {
                errors.Add("OpenID Connect: Die Scopes müssen „openid“ enthalten.");
            }

            // Only the two exact lowercase values basic and post are accepted.
            if (d.Oidc.TokenAuth is not ("basic" or "post"))
            {
                errors.Add("OpenID Connect: Unbekannte Art der Client-Anmeldung.");
            }
        }

        if (d.OAuth2.Enabled)
        {
            Common(errors, "OAuth2", d.OAuth2, true);
            // Each of the three endpoint addresses is checked on its own and reports its own
            // message, named by the second tuple element.
            foreach (var (url, name) in new (string, string)[] {
                (d.OAuth2.AuthorizeUrl, "Autorisierungs-Adresse"),
                (d.OAuth2.TokenUrl, "Token-Adresse"),
                (d.OAuth2.UserInfoUrl, "Benutzer-Adresse"),
            })
            {
                if (!SafeUrl(url))
                {
                    errors.Add($"OAuth2: Die {name} muss eine https-Adresse sein.");
                }
            }

            if (d.OAuth2.ClientId.Trim().Length == 0)
            {
                errors.Add("OAuth2: Die Client-ID fehlt.");
            }

            // The claim holding the unique identifier must match ClaimPath: 1 to 128 letters,
            // digits or the characters . _ : / -.
            if (!ClaimPath().IsMatch(d.OAuth2.SubjectClaim))
            {
                errors.Add("OAuth2: Das Feld für die eindeutige Kennung fehlt oder enthält ungültige Zeichen.");
            }

            if (d.OAuth2.TokenAuth is not ("basic" or "post"))
            {
                errors.Add("OAuth2: Unbekannte Art der Client-Anmeldung.");
            }
        }

        if (d.Saml.Enabled)
        {
            // SAML passes false, so its username field may stay empty; when it is filled in, it
            // must still be a valid claim path.
            Common(errors, "SAML", d.Saml, false);
            // The trimmed metadata address decides which further fields are needed: with metadata,
            // the SSO address and certificate are optional; without it, both must be given.
            var meta = d.Saml.MetadataUrl.Trim();
            if (meta.Length > 0 && !SafeUrl(meta))
            {
                errors.Add("SAML: Die Metadaten-Adresse muss eine https-Adresse sein.");
            }

            if (meta.Length == 0)
            {
                if (!SafeUrl(d.Saml.IdpSsoUrl))
                {
                    errors.Add("SAML: Ohne Metadaten braucht es die SSO-Adresse des Identity Providers (https).");
                }

                // A certificate counts as present only when SamlCertificates.Parse returns at
                // least one entry, so unreadable text fails the same way as no text.
                if (SamlCertificates.Parse(d.Saml.IdpCertificate).Count == 0)
                {
                    errors.Add("SAML: Ohne Metadaten braucht es das Signaturzertifikat des Identity Providers.");
                }
            }
            else if (d.Saml.IdpCertificate.Trim().Length > 0
                && SamlCertificates.Parse(d.Saml.IdpCertificate).Count == 0)
            {
                // With metadata the certificate is optional, but any non-blank text that was
                // entered still has to parse.
                errors.Add("SAML: Das Zertifikat lässt sich nicht lesen.");
            }

            // The length is checked on the untrimmed value.
            if (d.Saml.SpEntityId.Length > 256)
            {
                errors.Add("SAML: Die Entity-ID ist zu lang.");
            }
        }

        if (d.Ldap.Enabled)
        {
            Common(errors, "LDAP", d.Ldap, true);
            var host = d.Ldap.Host.Trim();
            if (host.Length == 0 || host.Contains("://", StringComparison.Ordinal)
                || host.Any(char.IsWhiteSpace) || host.Contains('/'))
            {
                errors.Add("LDAP: Der Server ist ein Rechnername oder eine IP-Adresse ohne ldap:// davor.");
            }

            if (d.Ldap.Port is < 1 or > 65535)
            {
                errors.Add("LDAP: Der Port muss zwischen 1 und 65535 liegen.");
            }

            if (d.Ldap.Security is not ("ldaps" or "starttls" or "none"))
            {
                errors.Add("LDAP: Unbekannte Verschlüsselung.");
            }

            if (d.Ldap.SearchBase.Trim().Length == 0)
            {
                errors.Add("LDAP: Die Suchbasis fehlt.");
            }

            // The placeholder match is ordinal, so {Username} does not count.
            if (!d.Ldap.UserFilter.Contains("{username}", StringComparison.Ordinal))
            {
                errors.Add("LDAP: Der Filter muss {username} enthalten.");
            }
            else
            {
                // To test the syntax, the placeholder is replaced by the plain value x and the
                // result is handed to LdapFilter.TryEncode; a non-null return is taken as the
                // error text and shown inside the message.
                var test = LdapFilter.TryEncode(
                    d.Ldap.UserFilter.Replace("{username}", "x", StringComparison.Ordinal), out _);
                if (test is not null)
                {
                    errors.Add($"LDAP: Der Filter ist ungültig ({test}).");
                }
            }
        }

        if (d.Proxy.Enabled)
        {
            Common(errors, "Proxy-Anmeldung", d.Proxy, true);
            // The username header is required; the email and groups headers are checked only when
            // they are filled in.
            foreach (var (header, name, required) in new (string, string, bool)[] {
                (d.Proxy.UsernameClaim, "Kopfzeile für den Benutzernamen", true),
                (d.Proxy.EmailClaim, "Kopfzeile für die E-Mail", false),
                (d.Proxy.GroupsClaim, "Kopfzeile für die Gruppen", false),
            })
            {
                // A header fails if it breaks the token pattern (1 to 64 token characters) or
                // names a forbidden header; because it is lowercased first, Cookie or COOKIE is
                // rejected just like cookie.
                if ((header.Length > 0 || required)
                    && (!HeaderToken().IsMatch(header) || ForbiddenHeaders.Contains(header.ToLowerInvariant())))
                {
                    errors.Add($"Proxy-Anmeldung: Die {name} ist ungültig oder nicht erlaubt.");
                }
            }

            // An empty list yields one message; after that, each bad entry adds one more message
            // of its own.
            if (d.Proxy.TrustedProxies.Count == 0)
            {
                errors.Add("Proxy-Anmeldung: Trage mindestens eine vertrauenswürdige Proxy-Adresse ein.");
            }

            foreach (var entry in d.Proxy.TrustedProxies)
            {
                // A null result from MultiIpNet.Parse marks the entry as neither a valid address
                // nor a valid network.
                if (MultiIpNet.Parse(entry) is null)
                {
                    errors.Add($"Proxy-Anmeldung: „{entry}“ ist keine gültige IP-Adresse oder kein gültiges Netz.");
                }
            }
        }

        // The messages keep the order of the checks above.
        return errors;
    }

    /// <summary>
    /// Checks the mapping fields shared by all provider sections and puts the section name in front
    /// of each message; usernameRequired decides whether an empty username claim is an error.
    /// </summary>
    private static void Common(List<string> errors, string name, ExternalMapping m, bool usernameRequired)
    {
        // The label is trimmed first, so a label of only spaces has length 0 and fails, and 41
        // characters left after trimming fail as too long.
        if (m.DisplayName.Trim().Length is > 40 or 0)
        {
            errors.Add($"{name}: Die Beschriftung des Knopfs muss 1 bis 40 Zeichen haben.");
        }

        if ((usernameRequired || m.UsernameClaim.Length > 0)
            && !ClaimPath().IsMatch(m.UsernameClaim))
        {
            errors.Add($"{name}: Das Feld für den Benutzernamen fehlt oder enthält ungültige Zeichen.");
        }

        if (m.EmailClaim.Length > 0 && !ClaimPath().IsMatch(m.EmailClaim))
        {
            errors.Add($"{name}: Das Feld für die E-Mail enthält ungültige Zeichen.");
        }

        if (m.GroupsClaim.Length > 0 && !ClaimPath().IsMatch(m.GroupsClaim))
        {
            errors.Add($"{name}: Das Feld für die Gruppen enthält ungültige Zeichen.");
        }

        // Admin and allowed groups can only be judged from a groups claim, so setting either one
        // without a groups field is an error.
        if ((m.AdminGroup.Length > 0 || m.AllowedGroups.Count > 0) && m.GroupsClaim.Length == 0)
        {
            errors.Add($"{name}: Für Admin-Gruppe und erlaubte Gruppen braucht es das Feld mit den Gruppen.");
        }

        // LinkBy must be exactly none, name or email; the comparison is ordinal and
        // case-sensitive.
        if (!LinkModes.Contains(m.LinkBy))
        {
            errors.Add($"{name}: Unbekannte Zuordnung zu vorhandenen Konten.");
        }

        // Linking by email needs the email claim, because that field is what existing accounts are
        // matched against.
        if (m.LinkBy == "email" && m.EmailClaim.Length == 0)
        {
            errors.Add($"{name}: Die Zuordnung über die E-Mail braucht das Feld mit der E-Mail.");
        }
    }

    /// <summary>Zerlegt Gruppenlisten an Zeilenumbruch und Komma; höchstens 100 Einträge ohne Dubletten.</summary>
    public static List<string> SplitList(string? text)
        => (text ?? string.Empty)
            .Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToList();
}
