// Stand-in of the server's IEventManager: hands an event to every IEventConsumer<T> resolved from a new
// scope, as the server does.
using MediaBrowser.Controller.Events;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class EventManagerStandIn : IEventManager
{
    private readonly IServiceScopeFactory _scopes;

    public EventManagerStandIn(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    public void Publish<T>(T eventArgs)
        where T : EventArgs
        => PublishAsync(eventArgs).GetAwaiter().GetResult();

    public async Task PublishAsync<T>(T eventArgs)
        where T : EventArgs
    {
        using var scope = _scopes.CreateScope();
        foreach (var consumer in scope.ServiceProvider.GetServices<IEventConsumer<T>>())
        {
            await consumer.OnEvent(eventArgs).ConfigureAwait(false);
        }
    }
}
