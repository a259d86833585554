using System.Net;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Die Anmeldung über einen vorgeschalteten Proxy.</summary>
/// <remarks>
/// Die Angaben aus den Kopfzeilen zählen nur, wenn die Anfrage direkt von einem als vertrauenswürdig
/// eingetragenen Proxy kommt.
/// </remarks>
public static class ProxyAuth
{
    /// <summary>Eine gemeldete Person — oder ein Grund, sie abzuweisen.</summary>
    public static (ExternalIdentity? Identity, string Reason) Check(IPAddress? direct, Func<string, string> header, ProxyAuthSettings s)
    {
        if (!s.Enabled)
        {
            return (null, "Die Proxy-Anmeldung ist ausgeschaltet.");
        }

        List<MultiIpNet> nets = [.. s.TrustedProxies.Select(MultiIpNet.Parse).OfType<MultiIpNet>()];
        // Only the direct peer address counts; Plain normalizes it before the network check. An
        // empty or unparseable proxy list refuses everyone.
        if (direct is null || nets.Count == 0 || !nets.Any(t => t.Contains(MultiIpNet.Plain(direct))))
        {
            return (null, "Diese Anfrage kommt nicht über einen vertrauenswürdigen Proxy.");
        }

        string name = header(s.UsernameClaim).Trim();
        // The 256-character cap and the control-character check apply to the raw header before
        // anything else uses it.
        if (name.Length == 0 || name.Length > 256 || name.Any(char.IsControl))
        {
            return (null, "Der Proxy hat keinen Benutzer gemeldet.");
        }

        string email = s.EmailClaim.Length > 0 ? header(s.EmailClaim).Trim() : string.Empty;

        // Gruppen, durch Komma, Semikolon oder senkrechten Strich getrennt — höchstens 200, denn die
        // Liste ist Außeneingabe.
        List<string> groups = s.GroupsClaim.Length > 0 ? [.. header(s.GroupsClaim).Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(200)] : [];
        // The lowercased name becomes the subject, so case variants of a name map to one link.
        // Proxy e-mail counts as verified, and an address with control characters is dropped
        // rather than refused.
        return (new ExternalIdentity("proxy", name.ToLowerInvariant(), name, email.Any(char.IsControl) ? string.Empty : email, groups, true), string.Empty);
    }
}
