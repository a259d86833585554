/*
 * Places an ASP.NET Core middleware in front of the server's own routing that checks
 * remote-control requests against RemoteControlPolicy. A POST to a session command path is
 * resolved to the live target session. The caller is then authenticated, and the request is either
 * passed on or answered with 403 and the text returned by Deny. A GET of the session list that
 * carries controllableByUserId is run through the rest of the pipeline into a buffer, and the
 * response is rewritten without the sessions the caller may not control. Anonymous callers, failed
 * authentication, API keys and unknown sessions are passed through untouched.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Session;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Schützt jeden Wiedergabebefehl an Sitzungen, von welcher Seite er auch kommt – der Browser
    /// nutzt dieselben Wege, die offiziellen Apps und die der Drittanbieter auch. Wird der Befehl
    /// abgelehnt, antwortet der Server mit 403 und die Anfrage erreicht die Sitzung nie.
    /// </summary>
    /// <remarks>
    /// Läuft als <see cref="IStartupFilter"/> und setzt sich damit vor die eigene Wegeführung des
    /// Servers.
    /// </remarks>
    public class RemoteControlStartupFilter : IStartupFilter
    {
        /// <summary>
        /// Returns a new pipeline step that adds the guard first and then hands the same builder to
        /// the next configuration, so the guard sees requests before anything registered later.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            => app =>
            {
                app.UseMiddleware<RemoteControlGuard>();
                // Skipping this call would leave the rest of the server's pipeline unconfigured.
                next(app);
            };
    }

    /// <summary>
    /// Filtert jeden <c>Sessions/{id}/…</c>-Befehl (siehe <see cref="RemoteControlPolicy"/>) und
    /// entfernt aus der Sitzungsliste die Sitzungen, die der Anfragende nicht steuern darf.
    /// </summary>
    public partial class RemoteControlGuard
    {
        /// <summary>
        /// The next middleware; every path through InvokeAsync either calls it or writes the 403
        /// itself.
        /// </summary>
        private readonly RequestDelegate _next;

        public RemoteControlGuard(RequestDelegate next) => _next = next;

        /// <summary>
        /// The services are injected per request as method parameters, which the middleware
        /// convention allows, so nothing scoped is held in a field.
        /// </summary>
        public async Task InvokeAsync(HttpContext context, IAuthService auth, ISessionManager sessions,
            IUserManager users, IApplicationPaths paths, ILogger<RemoteControlGuard> logger)
        {
            // Read on each request, so switching the plugin or the protection off takes effect
            // without a restart.
            var cfg = Plugin.Instance?.Configuration;
            // Only a GET of the session list asking for controllable sessions is rewritten; the
            // same list without that query parameter is passed on unchanged.
            if (HttpMethods.IsGet(context.Request.Method) && cfg is { Enabled: true, ProtectRemoteControl: true }
                && context.Request.Query.ContainsKey("controllableByUserId")
                && SessionList().IsMatch(context.Request.Path.Value ?? string.Empty))
            {
                await FilterSessionList(context, auth, sessions, users, paths).ConfigureAwait(false);
                return;
            }

            // Only POSTs are checked; GETs other than the list above get an empty match and pass
            // through.
            var match = HttpMethods.IsPost(context.Request.Method)
                ? CommandPath().Match(context.Request.Path.Value ?? string.Empty)
                : Match.Empty;
            if (!match.Success || cfg is null || !cfg.Enabled || !cfg.ProtectRemoteControl)
            {
                await _next(context).ConfigureAwait(false);
                return;
            }

            // The lookup ignores case because the path pattern accepts upper-case hex as well.
            var target = sessions.Sessions.FirstOrDefault(s =>
                string.Equals(s.Id, match.Groups["id"].Value, StringComparison.OrdinalIgnoreCase));
            AuthorizationInfo? info = null;
            if (target is not null)
            {
                // Authentication is only attempted when the target session exists. An exception
                // leaves info null, so the server's own authorization decides later.
                try { info = await auth.Authenticate(context.Request).ConfigureAwait(false); }
                catch (Exception) { }
            }

            // API-Schlüssel sind der Jellyfin-interne Betreiberzugang (Kiosk-Geräte, Skripte);
            // sie bleiben unberührt – ebenso wie Befehle an ein nicht sichtbares Gerät.
            if (target is null || info is null || !info.IsAuthenticated || info.IsApiKey)
            {
                await _next(context).ConfigureAwait(false);
                return;
            }

            // Falls back to loading the user by id when the authorization result does not carry
            // the user object.
            var user = info.User ?? users.GetUserById(info.UserId);
            // Deny returns null to allow, otherwise the reason text that is sent back as the 403
            // body.
            var deny = RemoteControlPolicy.Deny(user, info.UserId, info.DeviceId, target, paths);
            if (deny is null)
            {
                await _next(context).ConfigureAwait(false);
                return;
            }

            logger.LogWarning("Better-Jellyfin: Steuerbefehl von {User} ({Device}) an Sitzung {Target} ({TargetUser}) abgelehnt: {Reason}",
                info.User?.Username, info.Device, target.DeviceName, target.UserName, deny);
            // The command stops here; the next middleware is never called, so the session never
            // receives it.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync(deny).ConfigureAwait(false);
        }

        /// <summary>
        /// Entfernt aus der mit <c>controllableByUserId</c> erfragten Sitzungsliste alle Sitzungen,
        /// die der Anfragende nicht steuern darf.
        /// </summary>
        private async Task FilterSessionList(HttpContext context, IAuthService auth, ISessionManager sessions,
            IUserManager users, IApplicationPaths paths)
        {
            AuthorizationInfo? info = null;
            try { info = await auth.Authenticate(context.Request).ConfigureAwait(false); }
            catch (Exception) { }
            // Unauthenticated and API-key callers get the list unchanged, matching the command
            // path above.
            if (info is null || !info.IsAuthenticated || info.IsApiKey)
            {
                await _next(context).ConfigureAwait(false);
                return;
            }

            // Unkomprimierte Antwort anfordern, damit sie mitgelesen und umgeschrieben werden kann.
            context.Request.Headers.Remove("Accept-Encoding");
            // The real response stream is swapped for a memory buffer, and the finally restores it
            // even if a later middleware throws.
            var original = context.Response.Body;
            using var buffer = new MemoryStream();
            context.Response.Body = buffer;
            try { await _next(context).ConfigureAwait(false); }
            finally { context.Response.Body = original; }

            // Rewinds the buffer so the captured response is read from its start.
            buffer.Position = 0;
            JsonArray? list = null;
            // Only a successful JSON response that parses as an array is rewritten; anything else,
            // including invalid JSON, is copied out byte for byte.
            if (context.Response.StatusCode == 200
                && (context.Response.ContentType ?? string.Empty).Contains("json", StringComparison.OrdinalIgnoreCase))
            {
                try { list = JsonNode.Parse(buffer) as JsonArray; }
                catch (JsonException) { }
            }
            if (list is null)
            {
                buffer.Position = 0;
                await buffer.CopyToAsync(original).ConfigureAwait(false);
                return;
            }

            var user = info.User ?? users.GetUserById(info.UserId);
            var all = sessions.Sessions.ToList();
            // Runs from the end backwards so that RemoveAt does not shift entries that have not
            // been checked yet.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                // Entries whose Id matches no current session stay in the list.
                var id = list[i]?["Id"]?.GetValue<string>();
                var target = all.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
                if (target is not null && RemoteControlPolicy.Deny(user, info.UserId, info.DeviceId, target, paths) is not null)
                    list.RemoveAt(i);
            }

            var data = Encoding.UTF8.GetBytes(list.ToJsonString());
            // The length is set again because removing sessions shrinks the body below what the
            // server wrote.
            context.Response.ContentLength = data.Length;
            await original.WriteAsync(data).ConfigureAwait(false);
        }

        /// <summary>
        /// Matches a path ending in "Sessions", with or without a trailing slash, either at the
        /// root or after a prefix such as "/jellyfin/Sessions".
        /// </summary>
        [GeneratedRegex(@"(?:^|/)Sessions/?$", RegexOptions.IgnoreCase)]
        private static partial Regex SessionList();

        /// <summary>
        /// The id must be exactly 32 hex digits, a GUID without dashes. The next segment must be
        /// Playing, Command, Message, System or Viewing, followed by a slash or the end of the
        /// path, for example "Sessions/&lt;32 hex&gt;/Playing/Pause".
        /// </summary>
        [GeneratedRegex(@"(?:^|/)Sessions/(?<id>[0-9a-f]{32})/(?:Playing|Command|Message|System|Viewing)(?:/|$)",
            RegexOptions.IgnoreCase)]
        private static partial Regex CommandPath();
    }
}
