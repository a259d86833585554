using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

// Everything persists as JSON under the plugin configuration directory and is
// written by hand.

// How users from an external provider are matched to accounts and kept in
// groups. Shared by OIDC, OAuth 2.0, SAML, LDAP and the trusted-proxy provider.
public class ExternalMapping
{
    public bool Enabled { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public bool AutoCreate { get; set; }

    // Claim (or LDAP attribute / proxy header) holding the name to match.
    public string UsernameClaim { get; set; } = "preferred_username";

    // Claim holding the e-mail address.
    public string EmailClaim { get; set; } = "email";

    public string GroupsClaim { get; set; } = "groups";

    public List<string> AllowedGroups { get; set; } = new();

    public string AdminGroup { get; set; } = string.Empty;

    public bool AllowAdminLink { get; set; }

    // How a claim is matched to an existing local account; "none" by default.
    public string LinkBy { get; set; } = "none";
}

/// <summary>
/// Unlike the other providers, this one takes the identity straight from request headers, so the
/// claim names default to header names.
/// </summary>
public class ProxyAuthSettings : ExternalMapping
{
    // Addresses that may speak for the proxy. An arbitrary client supplying this
    // header could otherwise sign in as anyone.
    public List<string> TrustedProxies { get; set; } = new();

    public ProxyAuthSettings()
    {
        DisplayName = "Single Sign-On";
        UsernameClaim = "Remote-User";
        EmailClaim = "Remote-Email";
        GroupsClaim = "Remote-Groups";
    }

    public bool AutoLogin { get; set; }
}

// One block per provider.
public class ExternalAuthData
{
    public OidcSettings Oidc { get; set; } = new();

    public OAuth2Settings OAuth2 { get; set; } = new();

    public SamlSettings Saml { get; set; } = new();

    public LdapSettings Ldap { get; set; } = new();

    public ProxyAuthSettings Proxy { get; set; } = new();

    public string PublicUrl { get; set; } = string.Empty;

    // External identities the account linking feature has recorded.
    public List<ExternalLink> Links { get; set; } = new();

    // True when any provider is on.
    [JsonIgnore]
    public bool AnyEnabled => Oidc.Enabled || OAuth2.Enabled || Saml.Enabled || Ldap.Enabled || Proxy.Enabled;

    public bool KeepTwoFactor { get; set; } = true;

    /// <summary>
    /// Returns null for any kind not listed in ExternalKinds; the match is exact and
    /// case-sensitive.
    /// </summary>
    public ExternalMapping? Mapping(string kind)
    {
        return kind switch
        {
            ExternalKinds.Oidc => Oidc,
            ExternalKinds.OAuth2 => OAuth2,
            ExternalKinds.Saml => Saml,
            ExternalKinds.Ldap => Ldap,
            ExternalKinds.Proxy => Proxy,
            _ => null,
        };
    }
}

public static class ExternalKinds
{
    public const string Oidc = "oidc";
    public const string OAuth2 = "oauth2";
    public const string Saml = "saml";
    public const string Ldap = "ldap";
    public const string Proxy = "proxy";

    /// <summary>
    /// Holds the same kinds that Mapping switches on; a new provider needs adding in both places.
    /// </summary>
    public static readonly string[] All = new[] { Oidc, OAuth2, Saml, Ldap, Proxy };
}

public static class ExternalAuthStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string FileOf(IApplicationPaths paths)
    {
        return Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "externalauth.json");
    }

    public static ExternalAuthData Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            try
            {
                // A missing, empty-null or corrupt file all give default settings, with every
                // provider disabled.
                return Load(FileOf(paths));
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                return new();
            }
        }
    }

    // A missing file or a "null" document gives defaults; a file that cannot be read or parsed
    // throws.
    private static ExternalAuthData Load(string file) =>
        File.Exists(file)
            ? JsonSerializer.Deserialize<ExternalAuthData>(File.ReadAllText(file)) ?? new()
            : new();

    public static T Update<T>(IApplicationPaths paths, Func<ExternalAuthData, T> change)
    {
        lock (Gate)
        {
            // The read, the change and the write all run under one lock, so two updates never
            // overwrite each other's edits. A file that cannot be read or parsed throws here
            // rather than being replaced with defaults.
            var file = FileOf(paths);
            var data = Load(file);
            var result = change(data);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(data, Json));
            // Access is narrowed on the temporary file before the move, so the final file is never
            // readable with wider access.
            MultiSecrets.Restrict(temp);
            File.Move(temp, file, true);
            return result;
        }
    }

    // Provider secrets are stored protected; this returns the plain value, or
    // null when none is set.
    public static string? Secret(IApplicationPaths paths, string stored)
    {
        // An empty stored value means no secret and is never passed to Unprotect.
        return stored.Length == 0 ? null : MultiSecrets.Unprotect(paths, stored);
    }
}
