/*
 * Handles remote-control commands for client devices. Pending reads the command store through
 * ClientCommands.Read and filters it with ClientCommands.For, using the caller's hyphen-free user
 * id and a since time; it returns the matching commands along with the server's current UTC time.
 * Command checks the kind and the target account, stores the command with ClientCommands.Add, and
 * for logout also revokes the server tokens of the affected accounts. Both actions need an
 * authenticated request, and Command also needs the elevation policy.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Remote control for client devices: download pending commands (plain
/// JSON, polled by the device script) and send new ones (admin only).</summary>
[ApiController]
[Route("BetterJellyfin/Client")]
[Authorize]
public partial class ClientCommandsController : ControllerBase
{
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ISessionManager _sessions;
    private readonly ILogger<ClientCommandsController> _logger;

    public ClientCommandsController(
        IApplicationPaths paths,
        IUserManager users,
        ISessionManager sessions,
        ILogger<ClientCommandsController> logger)
    {
        _paths = paths;
        _users = users;
        _sessions = sessions;
        _logger = logger;
    }

    /// <summary>The signed-in user.</summary>
    private Guid? Me()
    {
        // Reads the Jellyfin-UserId claim and returns null when the claim is missing or is not a
        // valid Guid, so every caller must handle the null case.
        return Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var me) ? me : null;
    }

    /// <summary>Commands for the signed-in account that are newer than the
    /// given time.</summary>
    [HttpGet("Pending")]
    public ActionResult<object> Pending([FromQuery] string? since)
    {
        // no-store stops browsers and proxies from giving a polling device a cached, outdated
        // list.
        Response.Headers.CacheControl = "no-store";
        var now = DateTime.UtcNow;
        var me = Me();
        if (me == null)
        {
            // An unidentifiable caller gets an empty list with the current time instead of an
            // error.
            return new { at = now, items = Array.Empty<object>() };
        }

        // since is parsed with the invariant culture and treated as UTC when it has no offset. A
        // missing or unparsable value, for example since=null, gives an empty list and never the
        // whole store.
        if (!DateTime.TryParse(since, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var sinceUtc))
        {
            return new { at = now, items = Array.Empty<object>() };
        }

        var store = ClientCommands.Read(_paths);
        // Guid.ToString() uses the hyphenated D format. Removing the hyphens gives the same
        // 32-digit form that ToString("N") writes into User and Except in Command, so the two
        // sides compare equal.
        var list = ClientCommands.For(store, me.ToString()!.Replace("-", string.Empty), sinceUtc, now);
        return new
        {
            at = now,
            items = list.Select(c => new
            {
                id = c.Id,
                kind = c.Kind,
                at = c.At,
            }).ToList(),
        };
    }

    /// <summary>Send a command. Admin only.</summary>
    [HttpPost("Admin/Command")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<ActionResult<object>> Command([FromBody] ClientCommandInput input)
    {
        var kind = input.Kind ?? string.Empty;
        // An unknown kind returns ok=false and nothing is stored.
        if (!ClientCommands.Kinds.Contains(kind))
        {
            return new { ok = false, message = "Unbekannter Befehl." };
        }

        var me = Me();
        var targetUser = string.Empty;
        if (!string.IsNullOrWhiteSpace(input.UserId))
        {
            // Address the command to one account.
            if (!Guid.TryParse(input.UserId, out var uid) || _users.GetUserById(uid) == null)
            {
                return new { ok = false, message = "Diesen Benutzer gibt es nicht." };
            }

            // Stored in N form so it matches the hyphen-free id that Pending uses.
            targetUser = uid.ToString("N");
        }

        // Except is set only when ExceptMe is true and the caller's id could be read.
        var except = input.ExceptMe && me != null ? me.Value.ToString("N") : string.Empty;
        // Sending a command to your own account while also excluding yourself would cancel itself
        // out, so the request is rejected.
        if (targetUser.Length > 0 && targetUser == except)
        {
            return new { ok = false, message = "Das ist dein eigenes Konto. Schalte „Mich ausnehmen“ ab, um es trotzdem zu tun." };
        }

        // The command is stored before any tokens are revoked, and the At value in the response
        // comes from the stored command.
        var command = ClientCommands.Add(_paths, new ClientCommand
        {
            Kind = kind,
            User = targetUser,
            Except = except,
            By = User.Identity?.Name ?? string.Empty,
        }, DateTime.UtcNow);

        // Logging out also ends the accounts' server sessions, otherwise their
        // tokens would stay valid.
        var signedOut = 0;
        if (kind == "logout")
        {
            var token = CurrentToken();
            // The targets are the one named account, or every user whose N-form id is not the
            // excluded one. For example, with three users and the caller excluded, two accounts
            // are processed.
            var ids = targetUser.Length > 0
                ? new List<Guid> { Guid.Parse(targetUser) }
                : _users.GetUsers().Select(u => u.Id)
                    .Where(id => id.ToString("N") != except).ToList();
            foreach (var id in ids)
            {
                // The caller's own token is passed with each id. signedOut counts the accounts
                // processed, not the sessions that were ended.
                await _sessions.RevokeUserTokens(id, token).ConfigureAwait(false);
                signedOut++;
            }
        }

        _logger.LogInformation(
            "Better-Jellyfin: Befehl {Kind} an {Target} gegeben", kind,
            targetUser.Length > 0 ? targetUser : "alle");
        return new { ok = true, sessions = signedOut, at = command.At };
    }

    /// <summary>The access token of the current request (header or query).</summary>
    private string? CurrentToken()
    {
        // Looks for the token in this order: a quoted Token= value in either authorization header,
        // then the plain token headers, then the api_key query value. It returns null if none of
        // them has a token.
        string[] headers = ["Authorization", "X-Emby-Authorization"];
        foreach (var name in headers)
        {
            var value = Request.Headers[name].ToString();
            var match = TokenRe().Match(value);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
        }

        foreach (var name in new[] { "X-Emby-Token", "X-MediaBrowser-Token" })
        {
            var value = Request.Headers[name].ToString();
            if (value.Length > 0)
            {
                return value;
            }
        }

        var query = Request.Query["api_key"].ToString();
        return query.Length > 0 ? query : null;
    }

    /// <summary>
    /// Captures the quoted value after Token=, ignoring case. For example, Client="x", Token="abc"
    /// yields abc.
    /// </summary>
    [GeneratedRegex("Token=\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex TokenRe();
}

/// <summary>One remote-control command.</summary>
public class ClientCommandInput
{
    /// <summary>logout, reboot, relaunch or poweroff.</summary>
    public string? Kind { get; set; }

    /// <summary>Address a single account; empty = all accounts.</summary>
    public string? UserId { get; set; }

    /// <summary>Leave the signed-in account alone.</summary>
    public bool ExceptMe { get; set; } = true;
}
