// Stand-in of the server's ITaskManager for the example host: the plugin's scheduled tasks run through
// POST /ScheduledTasks/Running/{key}; of the server's own tasks it holds the guide refresh ("RefreshGuide"), which
// reads every listing provider's guide again, as the server's task does; its Worker also names a plugin task's run in
// the task-completed event. Only the members the plugin calls; any other member throws NotSupportedException through
// StandIn<T>.
using MediaBrowser.Model.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class TaskManagerStandIn(ServerConfigurationManagerStandIn config, ListingsManagerStandIn listings)
{
    public IScheduledTaskWorker[] ScheduledTasks { get; } = [StandIn<IScheduledTaskWorker>.Of(new Worker(StandIn<IScheduledTask>.Of(new GuideTask())))];

    public void QueueScheduledTask(IScheduledTask task, TaskOptions options)
    {
        foreach (var provider in config.LiveTv.ListingProviders)
        {
            listings.SaveListingProvider(provider, false, false).GetAwaiter().GetResult();
        }
    }

    public void Dispose()
    {
    }

    public class Worker(IScheduledTask task)
    {
        public IScheduledTask ScheduledTask => task;

        public TaskState State => TaskState.Idle;
    }

    public class GuideTask
    {
        public string Key => "RefreshGuide";
    }
}
