// Stand-in of the server's ITaskManager for the example host: the host keeps no task workers of its own (the
// plugin's scheduled tasks run through POST /ScheduledTasks/Running/{key}), so the list is empty; TaskWorker stands
// in for the server's IScheduledTaskWorker of such a run, as its task-completed event names it. Only the members
// the plugin calls; any other member throws NotSupportedException through StandIn<T>.
using MediaBrowser.Model.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class TaskManagerStandIn
{
    public IScheduledTaskWorker[] ScheduledTasks { get; } = [];
}

public record TaskWorker(IScheduledTask ScheduledTask);
