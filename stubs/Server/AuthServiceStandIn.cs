// Stand-in of the server's IAuthService: who a request is, from the token the host's sign-in gave out
// (the same token lookup as the host's authentication). Only the member the plugin calls.
using System.Security.Authentication;
using MediaBrowser.Controller.Net;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class AuthServiceStandIn
{
    private readonly SessionManagerStandIn _sessions;
    private readonly UserManagerStandIn _users;

    public AuthServiceStandIn(SessionManagerStandIn sessions, UserManagerStandIn users)
    {
        _sessions = sessions;
        _users = users;
    }

    /// <summary>Without a token the request is anonymous; an unknown token is refused, as on the server.</summary>
    public Task<AuthorizationInfo> Authenticate(HttpRequest request)
    {
        var token = HostAuth.Token(request);
        if (token == null)
        {
            return Task.FromResult(new AuthorizationInfo { IsAuthenticated = false });
        }

        var session = _sessions.ByToken(token) ?? throw new AuthenticationException("Invalid token.");
        var user = _users.GetUserById(session.UserId);
        return Task.FromResult(new AuthorizationInfo
        {
            User = user,
            DeviceId = session.DeviceId,
            Device = session.DeviceName,
            Client = session.Client,
            Version = session.ApplicationVersion,
            Token = token,
            IsAuthenticated = user != null,
        });
    }
}
