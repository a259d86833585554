/*
 * Wires the plugin into the host's dependency injection. It adds ASP.NET Core startup filters that
 * put middleware into the request pipeline, and hosted services that the host starts with the
 * application. It also adds scoped consumers for Jellyfin events: password changes, lockouts,
 * authentication results, task completions and each stage of plugin installation. Singleton
 * services are shared by everything that resolves them. Startup filters are applied in the order
 * they are registered, so moving these lines also changes the order of the middleware.
 */
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.BetterJellyfin
{
    public class PluginServiceRegistrator : IPluginServiceRegistrator
    {
        public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
        {
            serviceCollection.AddTransient<Microsoft.AspNetCore.Hosting.IStartupFilter, ClientIpStartupFilter>();
            serviceCollection.AddTransient<Microsoft.AspNetCore.Hosting.IStartupFilter, NotFoundStartupFilter>();
            serviceCollection.AddHostedService<StartupInjector>();
            // Each consumer is registered for one event-args type, so it receives only that event.
            // Being scoped, a consumer must not rely on keeping state between events.
            serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<Jellyfin.Data.Events.Users.UserPasswordChangedEventArgs>, MailOnPasswordChanged>();
            serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<Jellyfin.Data.Events.Users.UserLockedOutEventArgs>, MailOnLockedOut>();
            serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Authentication.AuthenticationResultEventArgs>, MailOnLogin>();
            serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Model.Tasks.TaskCompletionEventArgs>, MailOnTaskFailed>();
            // These six registrations cover the plugin installation stages: installing, installed,
            // updated, cancelled, uninstalled and failed.
            serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Updates.PluginInstallingEventArgs>, PluginUpdateOnInstalling>();
            serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Updates.PluginInstalledEventArgs>, PluginUpdateOnInstalled>();
            serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Updates.PluginUpdatedEventArgs>, PluginUpdateOnUpdated>();
            serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Updates.PluginInstallationCancelledEventArgs>, PluginUpdateOnCancelled>();
            serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Controller.Events.Updates.PluginUninstalledEventArgs>, PluginUpdateOnUninstalled>();
            serviceCollection.AddScoped<MediaBrowser.Controller.Events.IEventConsumer<MediaBrowser.Common.Updates.InstallationFailedEventArgs>, PluginUpdateOnFailed>();
            // Hosted services are started by the host at application start and stopped at
            // shutdown.
            serviceCollection.AddHostedService<VersionMergeWatcher>();
            serviceCollection.AddHostedService<WishDoneWatcher>();
            serviceCollection.AddHostedService<WishReleaseWatcher>();
            // Registers IHttpContextAccessor so that services can read the current request.
            Microsoft.Extensions.DependencyInjection.HttpServiceCollectionExtensions.AddHttpContextAccessor(serviceCollection);
            serviceCollection.AddSingleton<TrailerDownloader>();
            // The hosted service resolves the singleton, so the running downloader and any
            // injected TrailerDownloader are the same instance. A plain
            // AddHostedService<TrailerDownloader>() would create a second one.
            serviceCollection.AddHostedService(sp => sp.GetRequiredService<TrailerDownloader>());
            serviceCollection.AddTransient<Microsoft.AspNetCore.Hosting.IStartupFilter, RemoteControlStartupFilter>();
            serviceCollection.AddTransient<Microsoft.AspNetCore.Hosting.IStartupFilter, PasswordStartupFilter>();
            serviceCollection.AddTransient<Microsoft.AspNetCore.Hosting.IStartupFilter, TwoFactorStartupFilter>();
            serviceCollection.AddTransient<Microsoft.AspNetCore.Hosting.IStartupFilter, TempStartupFilter>();
            serviceCollection.AddHostedService<TempWatcher>();
            serviceCollection.AddTransient<Microsoft.AspNetCore.Hosting.IStartupFilter, MultiStartupFilter>();
            // As singletons, these services keep one instance for the whole application lifetime,
            // and any state they hold is shared across requests.
            serviceCollection.AddSingleton<MultiDirectoryService>();
            serviceCollection.AddSingleton<MultiLiveTvService>();
            serviceCollection.AddSingleton<MultiProfileService>();
            serviceCollection.AddSingleton<AudioToolService>();
            serviceCollection.AddSingleton<MultiCatalogService>();
            serviceCollection.AddSingleton<MultiStreamService>();
            serviceCollection.AddSingleton<MultiSyncService>();
            serviceCollection.AddSingleton<MultiWishService>();
            serviceCollection.AddHostedService<MultiWatcher>();
            serviceCollection.AddHostedService<MultiProbeWatcher>();
        }
    }
}
