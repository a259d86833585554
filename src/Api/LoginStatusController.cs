using System;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// <c>GET /BetterJellyfin/LoginStatus</c> — kleines öffentliches Zeichen fürs Login-Feld.
/// Kein Anwendername, keine Anzahl.
/// </summary>
[ApiController]
[Route("BetterJellyfin/LoginStatus")]
public class LoginStatusController : ControllerBase
{
    private readonly IApplicationPaths _paths;

    public LoginStatusController(IApplicationPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Anonymous because the login page calls it before sign-in, so the reply carries only ok and a
    /// status word.
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public ActionResult Get()
    {
        // no-store keeps browsers and proxies from serving an old status.
        Response.Headers["Cache-Control"] = "no-store";
        var central = MultiStore.Read(_paths);
        return Ok(new
        {
            ok = true,
            central = LoginHealth.Central(central),
        });
    }
}

/// <summary>
/// Zustand der Zentrale für das Login-Feld.
/// </summary>
public static class LoginHealth
{
    /// <summary>„ok“ | „unreachable“ | „none“. <c>none</c>: Mehrserver-Betrieb aus, Daten nicht lesbar
    /// oder dieser Server ist selbst die Zentrale; <c>ok</c>: die Zentrale ist online.</summary>
    public static string Central(MultiData data) =>
        !data.Enabled || data.Unreadable || MultiAccess.IsAuthority(data) ? "none"
        : data.Instances.Find(i => string.Equals(i.Id, data.AuthorityId, StringComparison.Ordinal))?.Status == "online" ? "ok"
        : "unreachable";
}
