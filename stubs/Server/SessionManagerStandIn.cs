// Stand-in of the server's ISessionManager: sessions and their access tokens, signing in by name and
// password or directly, revoking and logging out. Only the members the plugin and the host's routes call.
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Dto;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class SessionManagerStandIn
{
    private readonly object _gate = new();
    private readonly UserManagerStandIn _users;
    private readonly List<(SessionInfo Session, string Token)> _sessions = new();

    public SessionManagerStandIn(UserManagerStandIn users)
    {
        _users = users;
    }

    public event EventHandler<PlaybackProgressEventArgs>? PlaybackStart;

    public event EventHandler<PlaybackStopEventArgs>? PlaybackStopped;

    /// <summary>A start or stop report of the host's playback routes, raised as the server's events.</summary>
    public void ReportPlayback(User user, MediaBrowser.Controller.Entities.BaseItem? item, long? position, bool stopped, bool done)
    {
        var users = new List<User> { user };
        if (stopped)
        {
            PlaybackStopped?.Invoke(Self, new PlaybackStopEventArgs { Item = item, Users = users, PlaybackPositionTicks = position, PlayedToCompletion = done });
        }
        else
        {
            PlaybackStart?.Invoke(Self, new PlaybackProgressEventArgs { Item = item, Users = users, PlaybackPositionTicks = position });
        }
    }

    /// <summary>The proxy that the plugin sees; SessionInfo needs it.</summary>
    public ISessionManager Self { get; set; } = null!;

    public IEnumerable<SessionInfo> Sessions
    {
        get
        {
            lock (_gate)
            {
                return _sessions.Select(s => s.Session).ToList();
            }
        }
    }

    /// <summary>The session of a token; for the host's authentication.</summary>
    public SessionInfo? ByToken(string token)
    {
        lock (_gate)
        {
            return _sessions.FirstOrDefault(s => s.Token == token).Session;
        }
    }

    public async Task<AuthenticationResult> AuthenticateNewSession(AuthenticationRequest request)
    {
        var user = await _users.AuthenticateUser(request.Username, request.Password, request.RemoteEndPoint, true).ConfigureAwait(false)
            ?? throw new AuthenticationException("Invalid username or password entered.");
        return Open(user, request);
    }

    public Task<AuthenticationResult> AuthenticateDirect(AuthenticationRequest request)
    {
        var user = (request.UserId != Guid.Empty ? _users.GetUserById(request.UserId) : _users.GetUserByName(request.Username))
            ?? throw new AuthenticationException("Invalid user.");
        return Task.FromResult(Open(user, request));
    }

    private AuthenticationResult Open(User user, AuthenticationRequest request)
    {
        var session = new SessionInfo(Self, NullLogger.Instance)
        {
            Id = Guid.NewGuid().ToString("N"),
            UserId = user.Id,
            UserName = user.Username,
            Client = request.App,
            ApplicationVersion = request.AppVersion,
            DeviceId = request.DeviceId,
            DeviceName = request.DeviceName,
            RemoteEndPoint = request.RemoteEndPoint,
            LastActivityDate = DateTime.UtcNow,
            ServerId = HostState.ServerId,
        };
        // Token and session are kept only in this in-memory list, so a restart of the host signs
        // everyone out; the server stores access tokens in its database.
        var token = Guid.NewGuid().ToString("N");
        lock (_gate)
        {
            _sessions.Add((session, token));
        }

        return new AuthenticationResult
        {
            User = _users.GetUserDto(user, request.RemoteEndPoint),
            SessionInfo = new SessionInfoDto { Id = session.Id, UserId = user.Id, UserName = user.Username, Client = session.Client, DeviceId = session.DeviceId, DeviceName = session.DeviceName, RemoteEndPoint = session.RemoteEndPoint },
            AccessToken = token,
            ServerId = HostState.ServerId,
        };
    }

    public Task RevokeUserTokens(Guid userId, string? currentAccessToken)
    {
        lock (_gate)
        {
            _sessions.RemoveAll(s => s.Session.UserId == userId && s.Token != currentAccessToken);
        }

        return Task.CompletedTask;
    }

    public Task Logout(string accessToken)
    {
        lock (_gate)
        {
            _sessions.RemoveAll(s => s.Token == accessToken);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// deviceId and remoteEndpoint are ignored, and no session activity is logged, unlike the
    /// server, which records activity for the session it finds.
    /// </summary>
    public Task<SessionInfo?> GetSessionByAuthenticationToken(string token, string deviceId, string remoteEndpoint)
        => Task.FromResult(ByToken(token));
}
