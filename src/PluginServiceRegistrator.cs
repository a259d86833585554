/*
 * Registers the plugin's parts with Jellyfin's dependency-injection container. It adds ASP.NET
 * Core startup filters that add middleware to the server's request pipeline, and scoped event
 * consumers that Jellyfin resolves when a user, task or plugin event fires. It also adds hosted
 * services that start and stop with the server, and singletons shared by all requests. The startup
 * filters are spread across the method, and their relative registration order is the order in
 * which their middleware is added to the pipeline.
 */
using Jellyfin.Data.Events.Users;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Updates;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Events.Authentication;
using MediaBrowser.Controller.Events.Updates;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.BetterJellyfin;

/// <summary>
/// Meldet die StartupFilter, Ereignis-Konsumenten und Hintergrunddienste
/// des Plugins bei Jellyfin an.
/// </summary>
public class PluginServiceRegistrator : IPluginServiceRegistrator
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        // This is the first of the startup filters registered here, so its middleware is added
        // ahead of the filters registered further down.
        serviceCollection.AddTransient<IStartupFilter, ClientIpStartupFilter>();
        serviceCollection.AddTransient<IStartupFilter, Services.NotFoundStartupFilter>();
        // A hosted service is created once by the host and started with the server, not per
        // request.
        serviceCollection.AddHostedService<StartupInjector>();

        // Benachrichtigung nach Passwortänderung.
        serviceCollection.AddScoped<IEventConsumer<UserPasswordChangedEventArgs>, MailOnPasswordChanged>();
        // Benachrichtigung bei Kontosperrung.
        serviceCollection.AddScoped<IEventConsumer<UserLockedOutEventArgs>, MailOnLockedOut>();
        // Benachrichtigung nach einer Anmeldung.
        serviceCollection.AddScoped<IEventConsumer<AuthenticationResultEventArgs>, MailOnLogin>();
        // Benachrichtigung bei fehlerhaftem Task.
        serviceCollection.AddScoped<IEventConsumer<TaskCompletionEventArgs>, MailOnTaskFailed>();

        // Benachrichtigung bei Plugin-Installation, -Update, -Abbruch, -Deinstallation und -Fehler
        serviceCollection.AddScoped<IEventConsumer<PluginInstallingEventArgs>, PluginUpdateOnInstalling>();
        // Each plugin lifecycle event type has its own consumer class. A scoped registration
        // yields a fresh instance for each scope in which Jellyfin resolves it.
        serviceCollection.AddScoped<IEventConsumer<PluginInstalledEventArgs>, PluginUpdateOnInstalled>();
        serviceCollection.AddScoped<IEventConsumer<PluginUpdatedEventArgs>, PluginUpdateOnUpdated>();
        serviceCollection.AddScoped<IEventConsumer<PluginInstallationCancelledEventArgs>, PluginUpdateOnCancelled>();
        serviceCollection.AddScoped<IEventConsumer<PluginUninstalledEventArgs>, PluginUpdateOnUninstalled>();
        serviceCollection.AddScoped<IEventConsumer<InstallationFailedEventArgs>, PluginUpdateOnFailed>();

        // Versionen zusammenführen, Alternativtitel spiegeln.
        serviceCollection.AddHostedService<VersionMergeWatcher>();
        serviceCollection.AddHostedService<MirrorTitleWatcher>();

        // Speicherplatz-Überwachung.
        serviceCollection.AddHostedService<StorageWatcher>();
        // Bibliotheks-Diagnose.
        serviceCollection.AddHostedService<HealthWatcher>();

        // Wünsche: erledigt bzw. veröffentlicht.
        serviceCollection.AddHostedService<WishDoneWatcher>();
        serviceCollection.AddHostedService<WishReleaseWatcher>();
        // Registers IHttpContextAccessor, so services outside a controller can reach the HTTP
        // context of the request currently being handled.
        serviceCollection.AddHttpContextAccessor();

        // Trailer-Downloader als Singleton und zugleich als Hintergrunddienst.
        serviceCollection.AddSingleton<TrailerDownloader>();
        // The factory hands the host the same singleton instance. The background loop and every
        // class that injects TrailerDownloader therefore share one object and its state.
        // AddHostedService<TrailerDownloader>() on its own would build a second, separate
        // instance.
        serviceCollection.AddHostedService(sp => sp.GetRequiredService<TrailerDownloader>());

        // These filters are registered after ClientIpStartupFilter and NotFoundStartupFilter, so
        // their middleware is added after those filters' middleware.
        serviceCollection.AddTransient<IStartupFilter, RemoteControlStartupFilter>();
        serviceCollection.AddTransient<IStartupFilter, PasswordStartupFilter>();
        serviceCollection.AddTransient<IStartupFilter, Services.TwoFactorStartupFilter>();
        // Temporärkonten.
        serviceCollection.AddTransient<IStartupFilter, Services.TempStartupFilter>();
        serviceCollection.AddHostedService<Services.TempWatcher>();
        // Gezielte Nutzergruppen.
        serviceCollection.AddTransient<IStartupFilter, Services.AccessStartupFilter>();
        serviceCollection.AddHostedService<Services.AccessWatcher>();
        // Multi-Filter und zugehörige Dienste.
        serviceCollection.AddTransient<IStartupFilter, Services.MultiStartupFilter>();
        // Each of these is built once and lives as long as the server, so any state they hold is
        // shared between concurrent requests.
        serviceCollection.AddSingleton<Services.MultiDirectoryService>();
        serviceCollection.AddSingleton<Services.MultiLiveTvService>();
        serviceCollection.AddSingleton<Services.MultiProfileService>();
        serviceCollection.AddSingleton<Services.AudioToolService>();
        serviceCollection.AddSingleton<Services.MultiCatalogService>();
        serviceCollection.AddSingleton<Services.MultiStreamService>();
        serviceCollection.AddSingleton<Services.MultiSyncService>();
        serviceCollection.AddSingleton<Services.MultiWishService>();
        // Both watchers start with the server alongside the Multi singletons registered above.
        serviceCollection.AddHostedService<Services.MultiWatcher>();
        serviceCollection.AddHostedService<Services.MultiProbeWatcher>();
    }
}
