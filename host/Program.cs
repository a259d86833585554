// The example host: does the Jellyfin server's part for the plugin, and no more (see README).
// It builds the service collection from the stand-ins in stubs/Server, lets the plugin's
// PluginServiceRegistrator add its services, serves the plugin's controllers, signs users in with tokens,
// constructs the plugin and its parts, and serves the server routes the plugin's jobs act through.
using System.Reflection;
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Session;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Updates;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Tasks;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

/// <summary>What the server keeps about itself.</summary>
public static class HostState
{
    /// <summary>
    /// A fixed default that callers may overwrite through the setter; nothing in Build changes it.
    /// </summary>
    public static string ServerId { get; set; } = "0f4e1c2ab3d54e6f8a9b0c1d2e3f4a5b";
}

/// <summary>The plugin and the parts the server finds by type.</summary>
public class HostParts
{
    /// <summary>
    /// Starts as null! and is set only in Build after the app is built, so routes that read it,
    /// such as the plugin uninstall route, depend on Build having finished.
    /// </summary>
    public global::Jellyfin.Plugin.BetterJellyfin.Plugin Plugin { get; set; } = null!;

    /// <summary>
    /// Holds one instance of each plugin class that implements an intro provider, scheduled task or
    /// post-scan task interface; a class matching several of them is still added once.
    /// </summary>
    public List<object> Parts { get; } = new();

    /// <summary>
    /// Filters by runtime type, so the scheduled-task and intros routes see only the parts
    /// implementing the asked-for interface, in the order Build added them.
    /// </summary>
    public IEnumerable<T> Of<T>() => Parts.OfType<T>();
}

public static class HostProgram
{
    public static async Task Main(string[] args)
    {
        // Build does all setup before the server listens, including creating the first admin
        // account; RunAsync then runs until shutdown.
        var app = Build(args);
        await app.RunAsync().ConfigureAwait(false);
    }

    /// <summary>Builds the host. Options: --data FOLDER, --admin NAME, --password PW, --urls, --library FOLDER (repeatable as NAME=FOLDER).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var config = builder.Configuration;
        // The --data value comes from the command-line args given to the builder. Without it, the
        // default is a data folder under the current directory, not under the content root.
        var paths = new ServerPaths(config["data"] ?? Path.Combine(Environment.CurrentDirectory, "data"));
        builder.Host.UseDefaultServiceProvider(o =>
        {
            // With ValidateOnBuild, builder.Build() throws if any registered singleton cannot be
            // constructed. With ValidateScopes, resolving a scoped service from the root provider
            // throws.
            o.ValidateOnBuild = true;
            o.ValidateScopes = true;
        });

        // 1. The server's services, as stand-ins.
        var s = builder.Services;
        var users = new UserManagerStandIn(paths);
        var sessions = new SessionManagerStandIn(users);
        sessions.Self = StandIn<ISessionManager>.Of(sessions);
        var appHost = new ServerApplicationHostStandIn();
        // The view is made before the provider exists because each plugin registrator below
        // receives it as an argument.
        var appHostProxy = StandIn<IServerApplicationHost>.Of(appHost);
        // One paths object is registered under three types, so every consumer shares the same
        // folders.
        s.AddSingleton(paths);
        s.AddSingleton<IServerApplicationPaths>(paths);
        s.AddSingleton<IApplicationPaths>(paths);
        s.AddSingleton<IXmlSerializer, XmlSerializerStandIn>();
        s.AddSingleton(users);
        s.AddSingleton(sessions);
        s.AddSingleton(appHost);
        s.AddSingleton(appHostProxy);
        s.AddSingleton(StandIn<IUserManager>.Of(users));
        s.AddSingleton(sessions.Self);
        s.AddSingleton<IEventManager, EventManagerStandIn>();
        s.AddSingleton<ServerConfigurationManagerStandIn>();
        s.AddSingleton(sp => StandIn<IServerConfigurationManager>.Of(sp.GetRequiredService<ServerConfigurationManagerStandIn>()));
        s.AddSingleton<MediaBrowser.Common.Configuration.IConfigurationManager>(sp => sp.GetRequiredService<IServerConfigurationManager>());
        Add<ILibraryManager, LibraryManagerStandIn>(s);
        Add<IProviderManager, ProviderManagerStandIn>(s);
        Add<IMediaSourceManager, MediaSourceManagerStandIn>(s);
        Add<IFileSystem, FileSystemStandIn>(s);
        Add<IInstallationManager, InstallationManagerStandIn>(s);
        Add<ITunerHostManager, TunerHostManagerStandIn>(s);
        Add<ITaskManager, TaskManagerStandIn>(s);
        Add<IPluginManager, PluginManagerStandIn>(s);
        Add<IMediaEncoder, MediaEncoderStandIn>(s);
        Add<IListingsManager, ListingsManagerStandIn>(s);
        Add<IUserDataManager, UserDataManagerStandIn>(s);
        Add<INetworkManager, NetworkManagerStandIn>(s);
        Add<IAuthService, AuthServiceStandIn>(s);
        s.AddSingleton<HostParts>();
        s.AddHttpClient();
        s.AddHttpContextAccessor();

        // 2. The plugin's own registrations.
        var pluginAssembly = typeof(global::Jellyfin.Plugin.BetterJellyfin.Plugin).Assembly;
        // Interfaces and abstract types are skipped. Activator.CreateInstance needs a public
        // parameterless constructor. This runs before builder.Build, so the plugin's registrations
        // land in the same collection.
        foreach (var type in pluginAssembly.GetTypes().Where(t => typeof(IPluginServiceRegistrator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            ((IPluginServiceRegistrator)Activator.CreateInstance(type)!).RegisterServices(s, appHostProxy);
        }

        // 3. MVC with the plugin's controllers; JSON as the server writes it.
        s.AddControllers()
            .AddApplicationPart(pluginAssembly)
            .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);

        // 4. Authentication and the policies the controllers name.
        s.AddAuthentication(HostAuth.Scheme).AddScheme<AuthenticationSchemeOptions, HostAuth>(HostAuth.Scheme, null);
        // The default policy applies to RequireAuthorization() with no name. "RequiresElevation"
        // passes only when HostAuth puts the Administrator role on the user.
        s.AddAuthorization(o =>
        {
            o.DefaultPolicy = new AuthorizationPolicyBuilder(HostAuth.Scheme).RequireAuthenticatedUser().Build();
            o.AddPolicy("RequiresElevation", p => p.AddAuthenticationSchemes(HostAuth.Scheme).RequireRole("Administrator"));
        });

        var app = builder.Build();
        // Set after Build because the event manager exists only once the provider is built.
        users.Events = app.Services.GetRequiredService<IEventManager>();

        // The first admin, as the server's first-run wizard makes it.
        var adminName = config["admin"];
        // The account is made only when --admin is given and no user has that name yet, so a
        // restart with the same options neither duplicates the account nor resets its password.
        if (!string.IsNullOrEmpty(adminName) && users.GetUserByName(adminName) == null)
        {
            // Build is synchronous, so each step blocks with GetResult. Password and policy need
            // the Id from the created user.
            var admin = users.CreateUserAsync(adminName).GetAwaiter().GetResult();
            users.ChangePassword(admin.Id, config["password"] ?? string.Empty).GetAwaiter().GetResult();
            users.UpdatePolicyAsync(admin.Id, new UserPolicy { IsAdministrator = true, EnableAllFolders = true }).GetAwaiter().GetResult();
        }

        // The items' own view of the server, as the server sets it at start.
        MediaBrowser.Controller.Entities.BaseItem.LibraryManager = app.Services.GetRequiredService<ILibraryManager>();
        // These static references must be set before any item code runs; they are assigned right
        // after the provider is built and before the app starts.
        MediaBrowser.Controller.Entities.BaseItem.ConfigurationManager = app.Services.GetRequiredService<IServerConfigurationManager>();
        MediaBrowser.Controller.Entities.BaseItem.FileSystem = app.Services.GetRequiredService<IFileSystem>();
        MediaBrowser.Controller.Entities.BaseItem.ProviderManager = app.Services.GetRequiredService<IProviderManager>();
        MediaBrowser.Controller.Entities.BaseItem.MediaSourceManager = app.Services.GetRequiredService<IMediaSourceManager>();
        MediaBrowser.Controller.Entities.BaseItem.UserDataManager = app.Services.GetRequiredService<IUserDataManager>();
        MediaBrowser.Controller.Entities.BaseItem.Logger = app.Services.GetRequiredService<ILogger<MediaBrowser.Controller.Entities.BaseItem>>();

        // 5. The plugin and its parts that the server finds by type.
        var parts = app.Services.GetRequiredService<HostParts>();
        // The plugin is constructed directly with the paths and serializer, not resolved from the
        // container.
        parts.Plugin = new global::Jellyfin.Plugin.BetterJellyfin.Plugin(paths, app.Services.GetRequiredService<IXmlSerializer>());
        var wanted = new[] { typeof(IIntroProvider), typeof(IScheduledTask), typeof(ILibraryPostScanTask) };
        foreach (var type in pluginAssembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && wanted.Any(w => w.IsAssignableFrom(t))))
        {
            // ActivatorUtilities fills constructor parameters from the root provider. With
            // ValidateScopes on, a scoped dependency would throw here.
            parts.Parts.Add(ActivatorUtilities.CreateInstance(app.Services, type));
        }

        // The server knows the port it listens on (the plugin builds loopback addresses from it).
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var bound = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses
                .Select(a => new Uri(a.Replace("*", "localhost", StringComparison.Ordinal).Replace("+", "localhost", StringComparison.Ordinal))).ToList() ?? new();
            // The first http address wins. With no match, the earlier port value stays.
            appHost.HttpPort = bound.FirstOrDefault(u => u.Scheme == "http")?.Port ?? appHost.HttpPort;
            appHost.HttpsPort = bound.FirstOrDefault(u => u.Scheme == "https")?.Port ?? appHost.HttpsPort;
        });

        // 6. The server's routes.
        app.UseAuthentication();
        // Authentication comes first, so the authorization policies see the signed-in user and its
        // roles.
        app.UseAuthorization();
        app.MapControllers();
        // Every host type whose name ends in "Routes" and has a public static Map is invoked with
        // the app. Types without such a method are skipped by the null-conditional call.
        foreach (var routes in typeof(HostProgram).Assembly.GetTypes().Where(t => t.Name.EndsWith("Routes", StringComparison.Ordinal)))
        {
            routes.GetMethod("Map", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, new object[] { app });
        }

        return app;
    }

    private static void Add<TService, TStandIn>(IServiceCollection s)
        where TService : class
        where TStandIn : class
    {
        s.AddSingleton<TStandIn>();
        s.AddSingleton(sp => StandIn<TService>.Of(sp.GetRequiredService<TStandIn>()));
    }
}
