// The server routes that the plugin's jobs act through, in their plainest form. Any static class of the host
// whose name ends in "Routes" and that has Map(WebApplication) is mapped at start.
using System.Text.Json;
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Authentication;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Plugins;
using Microsoft.Extensions.FileProviders;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

/// <summary>
/// Also holds the JSON options that all of the host's routes write with.
/// </summary>
public static class ServerRoutes
{
    public record AuthenticateByName(string? Username, string? Pw);

    public static void Map(WebApplication app)
    {
        app.MapPost("/Users/AuthenticateByName", async (HttpContext ctx, AuthenticateByName body, ISessionManager sessions, IEventManager events) =>
        {
            // Client, Version, DeviceId and Device come from the authorization header parts, so a
            // login without that header gets empty device details.
            var request = new AuthenticationRequest
            {
                Username = body.Username ?? string.Empty,
                Password = body.Pw ?? string.Empty,
                App = HostAuth.Part(ctx.Request, "Client") ?? string.Empty,
                AppVersion = HostAuth.Part(ctx.Request, "Version") ?? string.Empty,
                DeviceId = HostAuth.Part(ctx.Request, "DeviceId") ?? string.Empty,
                DeviceName = HostAuth.Part(ctx.Request, "Device") ?? string.Empty,
                RemoteEndPoint = ctx.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
            };
            // The request event goes out before the attempt, so it is published for failed logins
            // too; the result event follows only once a session exists.
            await events.PublishAsync(new AuthenticationRequestEventArgs(request)).ConfigureAwait(false);
            try
            {
                var result = await sessions.AuthenticateNewSession(request).ConfigureAwait(false);
                await events.PublishAsync(new AuthenticationResultEventArgs(result)).ConfigureAwait(false);
                return Results.Json(result, Json);
            }
            catch (AuthenticationException)
            {
                // A failed login answers 401 with no body; only AuthenticationException is caught
                // here.
                return Results.Unauthorized();
            }
        });

        app.MapPost("/Sessions/Logout", async (HttpContext ctx, ISessionManager sessions) =>
        {
            // Without a token, the session manager is asked to log out an empty string.
            await sessions.Logout(HostAuth.Token(ctx.Request) ?? string.Empty).ConfigureAwait(false);
            return Results.NoContent();
        }).RequireAuthorization();

        app.MapGet("/Users/Me", (HttpContext ctx, MediaBrowser.Controller.Library.IUserManager users) =>
        {
            var user = users.GetUserById(Guid.Parse(ctx.User.FindFirst("Jellyfin-UserId")!.Value));
            return user == null ? Results.NotFound() : Results.Json(users.GetUserDto(user, null), Json);
        }).RequireAuthorization();

        // The plugin's page, anonymous as on the server.
        app.MapGet("/web/ConfigurationPage", (string? name, HostParts parts) =>
        {
            // Page names are compared case-insensitively.
            var page = parts.Plugin.GetPages().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            // The page's HTML is read from the plugin assembly's embedded resources; a missing
            // resource gives a 404, just as an unknown name does.
            var stream = page == null ? null : parts.Plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            return stream == null ? Results.NotFound() : Results.Stream(stream, "text/html");
        });

        // The two null arguments leave the content type and status code at their defaults.
        app.MapGet("/Plugins/{id:guid}/Configuration", (Guid id, HostParts parts) =>
            id == parts.Plugin.Id ? Results.Json(parts.Plugin.Configuration, Json, null, null) : Results.NotFound())
            .RequireAuthorization("RequiresElevation");

        app.MapPost("/Plugins/{id:guid}/Configuration", async (Guid id, HttpContext ctx, HostParts parts) =>
        {
            if (id != parts.Plugin.Id)
            {
                return Results.NotFound();
            }

            // The body is read as the plugin's own configuration type rather than the base type,
            // so its own properties are filled before the whole object replaces the stored one.
            var configuration = (BasePluginConfiguration?)await JsonSerializer.DeserializeAsync(ctx.Request.Body, parts.Plugin.ConfigurationType, Json).ConfigureAwait(false);
            parts.Plugin.UpdateConfiguration(configuration!);
            return Results.NoContent();
        }).RequireAuthorization("RequiresElevation");

        // A library scan: the folders are read again, then the post-scan tasks run.
        app.MapPost("/Library/Refresh", async (LibraryManagerStandIn library, HostParts parts) =>
        {
            // The scan runs first and synchronously. The post-scan tasks then run one at a time,
            // each awaited, in the order the host lists them.
            library.Scan();
            foreach (var task in parts.Of<MediaBrowser.Controller.Library.ILibraryPostScanTask>())
            {
                await task.Run(new Progress<double>(), CancellationToken.None).ConfigureAwait(false);
            }

            return Results.NoContent();
        }).RequireAuthorization("RequiresElevation");

        // The web client's files (index.html, which the plugin patches) from the data folder's web path.
        var web = app.Services.GetRequiredService<ServerPaths>().WebPath;
        // Files are served under /web from the data folder's web path. That directory must exist
        // at start, since PhysicalFileProvider requires an existing root.
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(web), RequestPath = "/web" });
    }

    /// <summary>JSON as the server writes it: property names as spelled.</summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };
}
