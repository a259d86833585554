// Stand-in of the server's IAuthService for the example host: Authenticate reads the request's token as the
// host's sign-in does (HostAuth) and answers who sent it; any other member throws NotSupportedException
// through StandIn<T>.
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

    public Task<AuthorizationInfo> Authenticate(HttpRequest request)
    {
        var token = HostAuth.Token(request);
        var session = token == null ? null : _sessions.ByToken(token);
        var user = session == null ? null : _users.GetUserById(session.UserId);
        return Task.FromResult(new AuthorizationInfo
        {
            Token = token,
            User = user,
            IsAuthenticated = user != null,
            DeviceId = session?.DeviceId ?? string.Empty,
            Device = session?.DeviceName ?? string.Empty,
            Client = session?.Client ?? string.Empty,
            Version = session?.ApplicationVersion ?? string.Empty,
        });
    }
}
