// Stand-in of the server's IAuthService: authenticates a request by its token as the server does (the token's
// session, its user and device). Only Authenticate, which the plugin calls.
using Jellyfin.Database.Implementations.Entities;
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
        User? user = session == null ? null : _users.GetUserById(session.UserId);
        return Task.FromResult(new AuthorizationInfo
        {
            Token = token ?? string.Empty,
            User = user!,
            DeviceId = session?.DeviceId ?? HostAuth.Part(request, "DeviceId") ?? string.Empty,
            Device = session?.DeviceName ?? HostAuth.Part(request, "Device") ?? string.Empty,
            Client = session?.Client ?? HostAuth.Part(request, "Client") ?? string.Empty,
            IsAuthenticated = user != null,
        });
    }
}
