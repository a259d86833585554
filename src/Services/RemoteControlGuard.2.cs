/*
 * Adds middleware that checks remote-control requests against RemoteControlPolicy when the
 * plugin's Enabled and ProtectRemoteControl settings are both on. A POST to a command path under a
 * session with a 32-character hex id is refused with a 403 and plain-text reason if Deny returns a
 * message. A GET of the session list with controllableByUserId has its response buffered, and
 * every session the caller may not control is removed from it. Every other request, and any
 * request without an authenticated user or that uses an API key, goes on to the next handler.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Session;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Stellt den Leitungsschutz vor alle Controller. Ein abgelehnter Steuerbefehl
/// wird zu einem <c>403</c> mit Klartext, etwa: <i>Diese Wiedergabe gehört
/// einem anderen Benutzer.</i>
/// </summary>
public class RemoteControlStartupFilter : IStartupFilter
{
    /// <inheritdoc />
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
    {
        return app =>
        {
            // Registered before next(app), so the guard sits ahead of the middleware that later
            // filters add.
            app.UseMiddleware<RemoteControlGuard>();
            next(app);
        };
    }
}

/// <summary>
/// Die Arbeit im Weg. Es betrachtet Steuerbefehle an volle 32-stellige
/// Sitzungskennungen unter <c>/Sessions/…</c> und die Liste der steuerbaren Sitzungen.
/// </summary>
public partial class RemoteControlGuard
{
    private readonly RequestDelegate _next;

    /// <summary>
    /// Initialisiert eine neue Instanz von <see cref="RemoteControlGuard"/>.
    /// </summary>
    public RemoteControlGuard(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>Prüft die Anfrage – und lässt sie, wenn sie nichts angeht, unverändert durch.</summary>
    public async Task InvokeAsync(HttpContext context, IAuthService auth, ISessionManager sessions, IUserManager users, IApplicationPaths paths, ILogger<RemoteControlGuard> logger)
    {
        var settings = Plugin.Instance?.Configuration;

        // Die Liste der steuerbaren Sitzungen zeigt nur, was der Aufrufer auch steuern darf.
        if (HttpMethods.IsGet(context.Request.Method)
            && settings is { Enabled: true, ProtectRemoteControl: true }
            && context.Request.Query.ContainsKey("controllableByUserId"))
        {
            // A list query whose path does not match this pattern falls through to the POST check
            // below, which lets the GET request pass unchanged.
            if (SessionList().IsMatch(context.Request.Path.Value ?? string.Empty))
            {
                await FilterSessionList(context, auth, sessions, users, paths)
                    .ConfigureAwait(false);
                return;
            }
        }

        // Only POST requests are checked as commands; for any other method Match.Empty never
        // succeeds, so they pass through.
        var match = HttpMethods.IsPost(context.Request.Method)
            ? CommandPath().Match(context.Request.Path.Value ?? string.Empty)
            : Match.Empty;
        if (!match.Success || settings is not { Enabled: true, ProtectRemoteControl: true })
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // The lookup ignores case because the path pattern also accepts upper-case hex digits.
        var target = sessions.Sessions.FirstOrDefault(
            s => string.Equals(s.Id, match.Groups["id"].Value, StringComparison.OrdinalIgnoreCase));

        AuthorizationInfo? info = null;
        if (target is not null)
        {
            // Authentication only runs when the session exists. Its exceptions are swallowed,
            // which leaves info null so the request passes and the controllers give their usual
            // answer.
            try
            {
                info = await auth.Authenticate(context.Request).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Die übliche Einordnung übernehmen die Controller.
            }
        }

        // Unknown sessions, unauthenticated calls and API keys are not handled here; API-key calls
        // are never restricted by this guard.
        if (target is null || info is null || !info.IsAuthenticated || info.IsApiKey)
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        var refusal = RemoteControlPolicy.Deny(
            info.User ?? users.GetUserById(info.UserId), info.UserId, info.DeviceId, target, paths);
        if (refusal is null)
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        logger.LogWarning(
            "Better-Jellyfin: Steuerbefehl von {User} ({Device}) an Sitzung {Target} ({TargetUser}) abgelehnt: {Reason}",
            info.User?.Username, info.Device, target.DeviceName, target.UserName, refusal);

        // The response is written here and _next is not called, so the controller never runs the
        // command.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync(refusal).ConfigureAwait(false);
    }

    private async Task FilterSessionList(
        HttpContext context,
        IAuthService auth,
        ISessionManager sessions,
        IUserManager users,
        IApplicationPaths paths)
    {
        AuthorizationInfo? info = null;
        try
        {
            info = await auth.Authenticate(context.Request).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Die übliche Einordnung übernehmen die Controller.
        }

        if (info is null || !info.IsAuthenticated || info.IsApiKey)
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // Die Antwort wird ungepackt zwischengespeichert, damit sie gefiltert werden kann.
        context.Request.Headers.Remove("Accept-Encoding");

        // The real body is restored in finally, so the client stream is back in place even if a
        // later handler throws.
        var original = context.Response.Body;
        using var buffer = new MemoryStream();
        context.Response.Body = buffer;
        try
        {
            await _next(context).ConfigureAwait(false);
        }
        finally
        {
            context.Response.Body = original;
        }

        // The buffer is rewound so parsing reads the response from its start.
        buffer.Position = 0;
        JsonArray? array = null;
        if (context.Response.StatusCode == StatusCodes.Status200OK)
        {
            var type = context.Response.ContentType ?? string.Empty;
            if (type.Contains("json", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A JSON body that is not an array, such as an error object, also leaves array
                    // null and is sent unchanged.
                    array = JsonNode.Parse(buffer) as JsonArray;
                }
                catch (JsonException)
                {
                    // Keine Liste; die Antwort geht unverändert hinaus.
                }
            }
        }

        if (array is null)
        {
            buffer.Position = 0;
            await buffer.CopyToAsync(original).ConfigureAwait(false);
            return;
        }

        var user = info.User ?? users.GetUserById(info.UserId);
        var live = sessions.Sessions.ToList();
        // Walking from the end lets RemoveAt drop entries without shifting the ones not yet
        // visited. Entries with no matching live session are kept.
        for (var i = array.Count - 1; i >= 0; i--)
        {
            var item = array[i];
            var id = item?["Id"]?.GetValue<string>();
            var target = live.FirstOrDefault(
                s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
            if (target is not null
                && RemoteControlPolicy.Deny(user, info.UserId, info.DeviceId, target, paths) is not null)
            {
                array.RemoveAt(i);
            }
        }

        var payload = Encoding.UTF8.GetBytes(array.ToJsonString());
        // The filtered body is usually shorter, so the length is set to the new byte count to
        // match what is written.
        context.Response.ContentLength = payload.Length;
        await original.WriteAsync(payload).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches a path ending in Sessions, with or without a trailing slash, at the start or after a
    /// slash, such as /Sessions or /base/Sessions/.
    /// </summary>
    [GeneratedRegex(@"(?:^|/)Sessions/?$", RegexOptions.IgnoreCase)]
    private static partial Regex SessionList();

    /// <summary>
    /// Only a full 32-digit hex id is matched; a shorter id or another action segment does not
    /// match, so that request passes through.
    /// </summary>
    [GeneratedRegex(@"(?:^|/)Sessions/(?<id>[0-9a-f]{32})/(?:Playing|Command|Message|System|Viewing)(?:/|$)", RegexOptions.IgnoreCase)]
    private static partial Regex CommandPath();
}
