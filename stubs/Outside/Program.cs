// The outside servers' stand-ins (not those servers): each file holds one, a class implementing IStandIn.
// Start one as: dotnet run --project stubs/Outside -- NAME --urls http://127.0.0.1:PORT
// Tests start them in process with StandIns.StartAsync(NAME).
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

/// <summary>One outside server's stand-in: its name and its routes.</summary>
public interface IStandIn
{
    string Name { get; }

    void Map(WebApplication app);
}

public static class StandIns
{
    public static IStandIn Create(string name)
    {
        var type = typeof(IStandIn).Assembly.GetTypes()
            .Where(t => typeof(IStandIn).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
            .Select(t => (IStandIn)Activator.CreateInstance(t)!)
            .FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        return type ?? throw new ArgumentException("No stand-in named " + name);
    }

    public static WebApplication Build(string name, string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        Create(name).Map(app);
        return app;
    }

    /// <summary>Starts a stand-in on a free loopback port; the app and its address.</summary>
    public static async Task<(WebApplication App, Uri Address)> StartAsync(string name)
    {
        var app = Build(name, new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" });
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, new Uri(address));
    }

    public static async Task Main(string[] args)
    {
        if (args.Length == 0 || args[0].StartsWith("--", StringComparison.Ordinal))
        {
            Console.Error.WriteLine("usage: Outside NAME --urls http://127.0.0.1:PORT");
            Environment.Exit(2);
        }

        await Build(args[0], args.Skip(1).ToArray()).RunAsync();
    }
}
