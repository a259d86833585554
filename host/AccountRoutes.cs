// The server routes that accounts, access profiles and temporary accounts act through, in their plainest form:
// the server's own password change, the item list and an item as a user sees them (only the libraries the
// user's policy enables), playback info, the playback reports that raise the session events and save the user's
// data for the item, a favourite, and that data.
using Jellyfin.Data.Events.Users;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public static class AccountRoutes
{
    public record PasswordBody(string? CurrentPw, string? NewPw, bool ResetPassword);

    public record PlayingBody(Guid ItemId, long? PositionTicks, string? PlayMethod = null);

    public static void Map(WebApplication app)
    {
        app.MapPost("/Users/Password", Password).RequireAuthorization();
        app.MapPost("/Users/{userId:guid}/Password", Password).RequireAuthorization();

        app.MapGet("/Items", (HttpContext ctx, UserManagerStandIn users, LibraryManagerStandIn library, Guid? userId, Guid? parentId, string? ids, string? searchTerm, bool? recursive) =>
        {
            var user = users.GetUserById(userId ?? Caller(ctx));
            if (user == null)
            {
                return Results.NotFound();
            }

            var query = new InternalItemsQuery { SearchTerm = searchTerm, Recursive = recursive ?? false, ParentId = parentId ?? Guid.Empty };
            if (!string.IsNullOrEmpty(ids))
            {
                query.ItemIds = ids.Split(',').Select(Guid.Parse).ToArray();
            }

            var items = library.GetItemList(query).Where(i => Visible(users, library, user, i)).Select(Dto).ToList();
            return Results.Json(new { Items = items, TotalRecordCount = items.Count }, ServerRoutes.Json);
        }).RequireAuthorization();

        app.MapGet("/Items/{id:guid}", (Guid id, HttpContext ctx, UserManagerStandIn users, LibraryManagerStandIn library) =>
            users.GetUserById(Caller(ctx)) is { } user && library.GetItemById(id) is { } item && Visible(users, library, user, item)
                ? Results.Json(Dto(item), ServerRoutes.Json)
                : Results.NotFound()).RequireAuthorization();

        app.MapPost("/Items/{id:guid}/PlaybackInfo", (Guid id, HttpContext ctx, UserManagerStandIn users, LibraryManagerStandIn library) =>
            users.GetUserById(Caller(ctx)) is { } user && library.GetItemById(id) is { } item && Visible(users, library, user, item)
                ? Results.Json(new { MediaSources = new[] { new { Id = item.Id.ToString("N"), item.Path, Protocol = "File" } }, PlaySessionId = Guid.NewGuid().ToString("N") }, ServerRoutes.Json)
                : Results.NotFound()).RequireAuthorization();

        app.MapPost("/Sessions/Playing", (PlayingBody body, HttpContext ctx, SessionManagerStandIn sessions, UserManagerStandIn users, LibraryManagerStandIn library) =>
        {
            var item = library.GetItemById(body.ItemId);
            sessions.ReportPlayback(users.GetUserById(Caller(ctx))!, item, body.PositionTicks, false, false);
            // The caller's session shows what it plays and how.
            if (item != null && sessions.ByToken(HostAuth.Token(ctx.Request)!) is { } session)
            {
                session.NowPlayingItem = new MediaBrowser.Model.Dto.BaseItemDto { Id = item.Id, Name = item.Name, RunTimeTicks = item.RunTimeTicks };
                session.PlayState = new MediaBrowser.Model.Session.PlayerStateInfo { PositionTicks = body.PositionTicks, PlayMethod = Enum.TryParse<MediaBrowser.Model.Session.PlayMethod>(body.PlayMethod, out var method) ? method : null };
                session.LastActivityDate = DateTime.UtcNow;
            }

            return Results.NoContent();
        }).RequireAuthorization();

        app.MapPost("/Sessions/Playing/Stopped", (PlayingBody body, HttpContext ctx, SessionManagerStandIn sessions, UserManagerStandIn users, LibraryManagerStandIn library, UserDataManagerStandIn userData) =>
        {
            var item = library.GetItemById(body.ItemId);
            // As the server does: played to the end when the position is near the runtime (or none is known).
            var done = item?.RunTimeTicks is not { } run || (body.PositionTicks ?? 0) >= run * 0.9;
            var user = users.GetUserById(Caller(ctx))!;
            sessions.ReportPlayback(user, item, body.PositionTicks, true, done);
            // The user's data for the item: the position to resume from, or played.
            if (item != null)
            {
                var data = userData.GetUserData(user, item);
                data.PlaybackPositionTicks = done ? 0 : body.PositionTicks ?? 0;
                data.Played |= done;
                data.PlayCount += done ? 1 : 0;
                data.LastPlayedDate = DateTime.UtcNow;
                userData.SaveUserData(user, item, data, MediaBrowser.Model.Entities.UserDataSaveReason.PlaybackFinished, CancellationToken.None);
            }

            return Results.NoContent();
        }).RequireAuthorization();

        // As the server: marking a favourite saves the user's data with the rating reason.
        app.MapPost("/UserFavoriteItems/{id:guid}", (Guid id, HttpContext ctx, UserManagerStandIn users, LibraryManagerStandIn library, UserDataManagerStandIn userData) =>
        {
            if (users.GetUserById(Caller(ctx)) is not { } user || library.GetItemById(id) is not { } item)
            {
                return Results.NotFound();
            }

            var data = userData.GetUserData(user, item);
            data.IsFavorite = true;
            userData.SaveUserData(user, item, data, MediaBrowser.Model.Entities.UserDataSaveReason.UpdateUserRating, CancellationToken.None);
            return Results.Json(data, ServerRoutes.Json);
        }).RequireAuthorization();

        app.MapGet("/UserItems/{id:guid}/UserData", (Guid id, Guid? userId, HttpContext ctx, UserManagerStandIn users, LibraryManagerStandIn library, UserDataManagerStandIn userData) =>
            users.GetUserById(userId ?? Caller(ctx)) is { } user && library.GetItemById(id) is { } item
                ? Results.Json(userData.GetUserData(user, item), ServerRoutes.Json)
                : Results.NotFound()).RequireAuthorization();
    }

    private static Guid Caller(HttpContext ctx) => Guid.Parse(ctx.User.FindFirst("Jellyfin-UserId")!.Value);

    /// <summary>As the server: an item is visible when its library is enabled for the user.</summary>
    private static bool Visible(UserManagerStandIn users, LibraryManagerStandIn library, Jellyfin.Database.Implementations.Entities.User user, BaseItem item)
    {
        var policy = users.PolicyOf(user);
        return policy.EnableAllFolders || library.GetCollectionFolders(item).Any(f => policy.EnabledFolders.Contains(f.Id));
    }

    private static object Dto(BaseItem item) => new { Id = item.Id.ToString("N"), item.Name, Type = item.GetBaseItemKind().ToString(), ParentId = item.ParentId.ToString("N") };

    /// <summary>The server's own password change: one's own with the current password, another's as admin.</summary>
    private static async Task<IResult> Password(HttpContext ctx, PasswordBody body, UserManagerStandIn users, IEventManager events, Guid? userId)
    {
        var caller = users.GetUserById(Caller(ctx))!;
        var user = users.GetUserById(userId ?? caller.Id);
        if (user == null)
        {
            return Results.NotFound();
        }

        var admin = users.PolicyOf(caller).IsAdministrator;
        if (user.Id != caller.Id && !admin)
        {
            return Results.Forbid();
        }

        if (body.ResetPassword)
        {
            await users.ResetPassword(user.Id).ConfigureAwait(false);
        }
        else
        {
            if (!admin && !users.CheckPassword(user, body.CurrentPw))
            {
                return Results.Forbid();
            }

            await users.ChangePassword(user.Id, body.NewPw ?? string.Empty).ConfigureAwait(false);
        }

        await events.PublishAsync(new UserPasswordChangedEventArgs(user)).ConfigureAwait(false);
        return Results.NoContent();
    }
}
