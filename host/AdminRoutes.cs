// The server's routes for libraries, live TV, scheduled tasks and accounts, in their plainest form: add a library
// (as the dashboard does), add a live TV tuner and a listings provider, run a scheduled task by its key (awaited,
// so the caller sees it done; its end is published as the server's task worker does), make an account and give it
// a profile image.
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public static class AdminRoutes
{
    public record NewUser(string Name, string? Password);

    public static void Map(WebApplication app)
    {
        app.MapPost("/Users/New", async (NewUser body, UserManagerStandIn users) =>
        {
            var user = await users.CreateUserAsync(body.Name).ConfigureAwait(false);
            await users.ChangePassword(user.Id, body.Password ?? string.Empty).ConfigureAwait(false);
            return Results.Json(new { Id = user.Id.ToString("N"), Name = user.Username }, ServerRoutes.Json);
        }).RequireAuthorization("RequiresElevation");

        app.MapPost("/Library/VirtualFolders", async (string name, CollectionTypeOptions? collectionType, [Microsoft.AspNetCore.Mvc.FromQuery] string[] paths, bool? refreshLibrary, LibraryManagerStandIn library) =>
        {
            var options = new LibraryOptions { PathInfos = paths.Select(p => new MediaPathInfo(p)).ToArray() };
            await library.AddVirtualFolder(name, collectionType, options, refreshLibrary ?? false).ConfigureAwait(false);
            return Results.NoContent();
        }).RequireAuthorization("RequiresElevation");

        // As the server: the image comes base64-encoded in the body and becomes the account's profile image.
        app.MapPost("/UserImage", async (Guid userId, HttpContext ctx, UserManagerStandIn users, ServerPaths paths) =>
        {
            if (users.GetUserById(userId) is not { } user)
            {
                return Results.NotFound();
            }

            var file = Path.Combine(paths.DataPath, "users", userId.ToString("N"), "profile" + MediaBrowser.Model.Net.MimeTypes.ToExtension(ctx.Request.ContentType ?? "image/png"));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, Convert.FromBase64String(await new StreamReader(ctx.Request.Body).ReadToEndAsync().ConfigureAwait(false))).ConfigureAwait(false);
            user.ProfileImage = new Jellyfin.Database.Implementations.Entities.ImageInfo(file) { LastModified = DateTime.UtcNow };
            return Results.NoContent();
        }).RequireAuthorization("RequiresElevation");

        app.MapPost("/LiveTv/TunerHosts", async (MediaBrowser.Model.LiveTv.TunerHostInfo body, TunerHostManagerStandIn tuners) =>
            Results.Json(await tuners.SaveTunerHost(body, true).ConfigureAwait(false), ServerRoutes.Json)).RequireAuthorization("RequiresElevation");

        app.MapPost("/LiveTv/ListingProviders", async (MediaBrowser.Model.LiveTv.ListingsProviderInfo body, ListingsManagerStandIn listings) =>
            Results.Json(await listings.SaveListingProvider(body, false, false).ConfigureAwait(false), ServerRoutes.Json)).RequireAuthorization("RequiresElevation");

        app.MapPost("/ScheduledTasks/Running/{key}", async (string key, HostParts parts, MediaBrowser.Controller.Events.IEventManager events) =>
        {
            if (parts.Of<IScheduledTask>().FirstOrDefault(t => t.Key == key) is not { } task)
            {
                return Results.NotFound();
            }

            var result = new TaskResult { Key = task.Key, Name = task.Name, StartTimeUtc = DateTime.UtcNow, Status = TaskCompletionStatus.Completed };
            try
            {
                await task.ExecuteAsync(new Progress<double>(), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                (result.Status, result.ErrorMessage) = (TaskCompletionStatus.Failed, e.Message);
            }

            result.EndTimeUtc = DateTime.UtcNow;
            await events.PublishAsync(new TaskCompletionEventArgs(StandIn<IScheduledTaskWorker>.Of(new TaskManagerStandIn.Worker(task)), result)).ConfigureAwait(false);
            return Results.NoContent();
        }).RequireAuthorization("RequiresElevation");
    }
}
