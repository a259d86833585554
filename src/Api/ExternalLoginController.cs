using Jellyfin.Plugin.BetterJellyfin.Services;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>A code or device login request.</summary>
public class ExternalRedeemInput
{
    public string? Code { get; set; }

    public string? TwoFactorCode { get; set; }

    public string? DeviceId { get; set; }

    public string? DeviceName { get; set; }

    public string? App { get; set; }

    public string? AppVersion { get; set; }
}

/// <summary>Login with LDAP name and password.</summary>
public class ExternalLdapInput
{
    public string? Username { get; set; }

    public string? Password { get; set; }
}

/// <summary>New settings for the external logins.</summary>
public class ExternalSettingsInput
{
    /// <summary>
    /// These flags clear a stored secret explicitly, since an empty secret in Settings alone does
    /// not say whether to clear it or keep it.
    /// </summary>
    public bool ClearOidcSecret { get; set; }

    public bool ClearOAuth2Secret { get; set; }

    public bool ClearLdapPassword { get; set; }

    /// <summary>
    /// Never null; defaults to empty settings when the body omits it.
    /// </summary>
    public ExternalAuthData Settings { get; set; } = new ExternalAuthData();
}

/// <summary>Link an external name to a user.</summary>
public class ExternalLinkInput
{
    public string? Provider { get; set; }

    public string? ExternalName { get; set; }

    /// <summary>
    /// Given as text; the caller parses it as a Guid.
    /// </summary>
    public string? UserId { get; set; }
}
