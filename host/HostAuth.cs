// The example host's authentication, as the server does it: the token from POST /Users/AuthenticateByName,
// sent as Authorization / X-Emby-Authorization (Token="…"), X-Emby-Token / X-MediaBrowser-Token or api_key.
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public partial class HostAuth : AuthenticationHandler<AuthenticationSchemeOptions>
{
    /// <summary>
    /// This is also the authentication type given to the identity built below.
    /// </summary>
    public const string Scheme = "CustomAuthentication";

    private readonly SessionManagerStandIn _sessions;
    private readonly UserManagerStandIn _users;

    public HostAuth(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, SessionManagerStandIn sessions, UserManagerStandIn users)
        : base(options, logger, encoder)
    {
        _sessions = sessions;
        _users = users;
    }

    /// <summary>A value of the MediaBrowser authorization header (Client, Device, DeviceId, Version, Token).</summary>
    public static string? Part(HttpRequest request, string name)
    {
        // Authorization is read before X-Emby-Authorization, and the first header with a match
        // wins.
        foreach (var header in new[] { "Authorization", "X-Emby-Authorization" })
        {
            // The pattern matches name="value" case-insensitively, so a value written without
            // quotes is not found.
            var m = Regex.Match(request.Headers[header].ToString(), name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                // Values may be percent-encoded: Device="My%20TV" yields "My TV".
                return Uri.UnescapeDataString(m.Groups[1].Value);
            }
        }

        return null;
    }

    /// <summary>
    /// The fallback order is the Token part of the authorization headers, then X-Emby-Token, then
    /// X-MediaBrowser-Token, then the api_key query value. The first non-empty value wins, and if
    /// all are empty the result is null.
    /// </summary>
    public static string? Token(HttpRequest request)
    {
        var token = Part(request, "Token");
        if (string.IsNullOrEmpty(token))
        {
            token = request.Headers["X-Emby-Token"].ToString();
        }

        if (string.IsNullOrEmpty(token))
        {
            token = request.Headers["X-MediaBrowser-Token"].ToString();
        }

        if (string.IsNullOrEmpty(token))
        {
            token = request.Query["api_key"].ToString();
        }

        return string.IsNullOrEmpty(token) ? null : token;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var token = Token(Request);
        if (token == null)
        {
            // This returns NoResult rather than Fail, so anonymous routes still run for callers
            // who send no token.
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var session = _sessions.ByToken(token);
        var user = session == null ? null : _users.GetUserById(session.UserId);
        if (session == null || user == null)
        {
            // A token that matches no session, or a session whose user no longer exists, fails
            // authentication.
            return Task.FromResult(AuthenticateResult.Fail("Invalid token."));
        }

        var admin = _users.PolicyOf(user).IsAdministrator;
        // Jellyfin-UserId carries the id in the default hyphenated form, which the route handlers
        // parse back to find the caller. Session fields that are missing become empty strings.
        var claims = new[]
        {
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(ClaimTypes.Role, admin ? "Administrator" : "User"),
            new Claim("Jellyfin-UserId", user.Id.ToString()),
            new Claim("Jellyfin-DeviceId", session.DeviceId ?? string.Empty),
            new Claim("Jellyfin-Device", session.DeviceName ?? string.Empty),
            new Claim("Jellyfin-Client", session.Client ?? string.Empty),
            new Claim("Jellyfin-Version", session.ApplicationVersion ?? string.Empty),
            new Claim("Jellyfin-Token", token),
            new Claim("Jellyfin-IsApiKey", "false"),
        };
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme)));
    }
}
