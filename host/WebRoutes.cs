// The server routes of the web client's side, in their plainest form: the web client's index.html, the sessions
// (list, commands, the transcoding report of a stream), an item's intros, and uninstalling
// the plugin.
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Session;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public static class WebRoutes
{
    public static void Map(WebApplication app)
    {
        // The web client the server ships: its index.html, which the plugin patches at start.
        var index = Path.Combine(app.Services.GetRequiredService<ServerPaths>().WebPath, "index.html");
        if (!File.Exists(index))
        {
            File.WriteAllText(index, "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Jellyfin</title><script src=\"main.js\" defer></script></head><body></body></html>");
        }

        app.MapGet("/Sessions", (ISessionManager sessions) => Results.Json(sessions.Sessions.Select(s => new
        {
            s.Id, s.UserId, s.UserName, s.Client, s.DeviceId, s.DeviceName, s.RemoteEndPoint, s.NowPlayingItem, s.PlayState,
        }), ServerRoutes.Json)).RequireAuthorization();

        // Commands to a session (Playing, Command, Message, System, Viewing …): the server hands them to the
        // session's device; here a known session takes them.
        app.MapPost("/Sessions/{id}/{**command}", (string id, ISessionManager sessions) =>
            sessions.Sessions.Any(s => s.Id == id) ? Results.NoContent() : Results.NotFound()).RequireAuthorization();

        // A transcoded stream: the server starts the encoder with the reasons the client's URL names and reports
        // them on the device's session. The encoder itself is not part of the host.
        app.MapGet("/Videos/{id:guid}/stream", (string? deviceId, string? transcodeReasons, ISessionManager sessions) =>
        {
            var session = sessions.Sessions.FirstOrDefault(s => s.DeviceId == deviceId);
            if (session != null && !string.IsNullOrEmpty(transcodeReasons))
            {
                session.TranscodingInfo = new TranscodingInfo
                {
                    TranscodeReasons = transcodeReasons.Split(',').Aggregate((TranscodeReason)0, (all, r) => all | Enum.Parse<TranscodeReason>(r)),
                };
            }

            return Results.Ok();
        });

        // An item's intros, from the intro providers, as the server's library manager asks them.
        app.MapGet("/Items/{id:guid}/Intros", async (Guid id, HttpContext ctx, ILibraryManager library, IUserManager users, HostParts parts) =>
        {
            var item = library.GetItemById(id);
            var user = users.GetUserById(Guid.Parse(ctx.User.FindFirst("Jellyfin-UserId")!.Value));
            if (item == null || user == null)
            {
                return Results.NotFound();
            }

            var intros = new List<BaseItem>();
            foreach (var provider in parts.Of<IIntroProvider>())
            {
                foreach (var intro in await provider.GetIntros(item, user).ConfigureAwait(false))
                {
                    if (intro.ItemId is { } introId && library.GetItemById(introId) is { } found)
                    {
                        intros.Add(found);
                    }
                }
            }

            return Results.Json(new { Items = intros.Select(i => new { i.Id, i.Name }), TotalRecordCount = intros.Count }, ServerRoutes.Json);
        }).RequireAuthorization();

        // Uninstalling a plugin: the server lets it clean up first.
        app.MapDelete("/Plugins/{id:guid}", (Guid id, HostParts parts) =>
        {
            if (id != parts.Plugin.Id)
            {
                return Results.NotFound();
            }

            parts.Plugin.OnUninstalling();
            return Results.NoContent();
        }).RequireAuthorization("RequiresElevation");
    }
}
