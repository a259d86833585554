// The server's routes for libraries and scheduled tasks, in their plainest form: add a library (as the
// dashboard does) and run a scheduled task by its key (awaited, so the caller sees it done).
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public static class AdminRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/Library/VirtualFolders", async (string name, CollectionTypeOptions? collectionType, [Microsoft.AspNetCore.Mvc.FromQuery] string[] paths, bool? refreshLibrary, LibraryManagerStandIn library) =>
        {
            var options = new LibraryOptions { PathInfos = paths.Select(p => new MediaPathInfo(p)).ToArray() };
            await library.AddVirtualFolder(name, collectionType, options, refreshLibrary ?? false).ConfigureAwait(false);
            return Results.NoContent();
        }).RequireAuthorization("RequiresElevation");

        app.MapPost("/ScheduledTasks/Running/{key}", async (string key, HostParts parts) =>
        {
            if (parts.Of<IScheduledTask>().FirstOrDefault(t => t.Key == key) is not { } task)
            {
                return Results.NotFound();
            }

            await task.ExecuteAsync(new Progress<double>(), CancellationToken.None).ConfigureAwait(false);
            return Results.NoContent();
        }).RequireAuthorization("RequiresElevation");
    }
}
