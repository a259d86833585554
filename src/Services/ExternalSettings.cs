namespace Jellyfin.Plugin.BetterJellyfin.Services;

// Die Angaben je Dienst, neben ProxyAuthSettings; gespeichert in ExternalAuthStore.

public class OidcSettings : ExternalMapping
{
    public OidcSettings() => DisplayName = "OpenID Connect";

    // Aussteller; die Discovery liegt unter {Issuer}/.well-known/openid-configuration.
    public string Issuer { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    // Geschützt gespeichert (MultiSecrets).
    public string ClientSecret { get; set; } = string.Empty;

    public string Scopes { get; set; } = "openid profile email";

    // "basic" oder "post".
    public string TokenAuth { get; set; } = "basic";

    public bool UseUserInfo { get; set; } = true;
}

public class OAuth2Settings : ExternalMapping
{
    public OAuth2Settings() => DisplayName = "OAuth2";

    public string AuthorizeUrl { get; set; } = string.Empty;

    public string TokenUrl { get; set; } = string.Empty;

    public string UserInfoUrl { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    public string ClientSecret { get; set; } = string.Empty;

    public string Scopes { get; set; } = string.Empty;

    // Feld der Benutzer-Auskunft mit der eindeutigen Kennung.
    public string SubjectClaim { get; set; } = "id";

    public string TokenAuth { get; set; } = "post";
}

public class SamlSettings : ExternalMapping
{
    // Ohne Feld für den Namen gilt die NameID.
    public SamlSettings()
    {
        DisplayName = "SAML";
        UsernameClaim = string.Empty;
    }

    public string MetadataUrl { get; set; } = string.Empty;

    public string IdpEntityId { get; set; } = string.Empty;

    public string IdpSsoUrl { get; set; } = string.Empty;

    // Von Hand eingetragen; geht den Zertifikaten aus den Metadaten vor.
    public string IdpCertificate { get; set; } = string.Empty;

    public string SpEntityId { get; set; } = string.Empty;

    // Aus den zuletzt geladenen Metadaten (PEM) und wann sie geladen wurden.
    public string MetadataCertificates { get; set; } = string.Empty;

    public DateTime? MetadataLoaded { get; set; }
}

public class LdapSettings : ExternalMapping
{
    public LdapSettings()
    {
        DisplayName = "LDAP";
        UsernameClaim = "uid";
        EmailClaim = "mail";
        GroupsClaim = "memberOf";
    }

    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 389;

    // "ldaps", "starttls" oder "none".
    public string Security { get; set; } = "starttls";

    public bool SkipCertificateCheck { get; set; }

    public string BindDn { get; set; } = string.Empty;

    public string BindPassword { get; set; } = string.Empty;

    public string SearchBase { get; set; } = string.Empty;

    public string UserFilter { get; set; } = "(uid={username})";
}

/// <summary>Eine Kennung bei einem Dienst, die zu einem Konto gehört. Ohne Subject (vom Admin
/// nur über den Namen angelegt) passt sie bei der ersten Anmeldung.</summary>
public class ExternalLink
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Provider { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public string ExternalName { get; set; } = string.Empty;

    // Konto-ID im Format "N".
    public string UserId { get; set; } = string.Empty;

    // Ob das Konto von dieser Anmeldung angelegt wurde.
    public bool Created { get; set; }

    public DateTime? LastLogin { get; set; }
}
