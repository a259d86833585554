using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Says whether this server will keep its sign-ins working:
/// a member keeps approvals in the central store, and that store has to be online.
/// Answered without a token, because the login screen asks it.
/// </summary>
[ApiController]
[Route("BetterJellyfin/LoginStatus")]
public class LoginStatusController : ControllerBase
{
    private readonly IApplicationPaths _paths;

    /// <summary>
    /// Initializes a new instance of the <see cref="LoginStatusController"/> class.
    /// </summary>
    /// <param name="paths">Jellyfin's path service, which holds the central store.</param>
    public LoginStatusController(IApplicationPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Reports what a login would run into.
    /// </summary>
    /// <returns>Whether the plugin is active, and the server it is waiting for.</returns>
    [HttpGet]
    [AllowAnonymous]
    public ActionResult Get()
    {
        // no-store keeps a browser or proxy from serving an old state after the central store goes
        // down or comes back.
        Response.Headers.CacheControl = "no-store";
        return Ok(new { enabled = true, authorityState = LoginHealth.Central(MultiStore.Read(_paths)) });
    }
}

/// <summary>
/// What a sign-in finds out about the Swarm.
/// </summary>
public static class LoginHealth
{
    /// <summary>
    /// "none" where the server approves on its own, "ok" where the central store is reachable,
    /// "unreachable" where a member would have to refuse every time.
    /// </summary>
    /// <param name="data">The state read from the central store.</param>
    /// <returns>none, ok, or unreachable.</returns>
    public static string Central(MultiData data)
    {
        // A server that is disabled, that could not read its store, or that is the authority
        // itself depends on no one else, so nothing can block its sign-ins.
        if (!data.Enabled || data.Unreadable || MultiAccess.IsAuthority(data))
        {
            return "none";
        }

        // The authority is matched by exact, case-sensitive id; an id missing from the instance
        // list counts as unreachable rather than as an error.
        var authority = data.Instances.Find(i => string.Equals(i.Id, data.AuthorityId, System.StringComparison.Ordinal));
        // Only the exact status "online" counts as reachable; any other value, including a
        // different casing, reports unreachable.
        return authority?.Status == "online" ? "ok" : "unreachable";
    }
}
