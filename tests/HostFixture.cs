global using Microsoft.AspNetCore.Builder;
global using Microsoft.Extensions.DependencyInjection;
global using Xunit;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Host;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

// The plugin keeps its instance in a static (Plugin.Instance), as the server has one plugin per process: hosts
// in one test process run one after the other, and a second server (Multi) runs as its own process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>The example host started in process on a loopback port with a fresh data folder and an admin
/// "admin" / "admin-pw". Dispose ends it and removes the folder (unless kept for a restart).</summary>
public sealed class TestHost : IAsyncDisposable
{
    public const string AdminName = "admin";
    public const string AdminPassword = "admin-pw";

    private TestHost(WebApplication app, string data, Uri address)
    {
        App = app;
        DataPath = data;
        Address = address;
    }

    public WebApplication App { get; }

    public string DataPath { get; }

    public Uri Address { get; }

    public IServiceProvider Services => App.Services;

    public bool KeepData { get; set; }

    /// <summary>Starts a host; data is a folder to reuse (a restart), extra are more start options.</summary>
    public static async Task<TestHost> StartAsync(string? data = null, params string[] extra)
    {
        data ??= Path.Combine(Path.GetTempPath(), "bj-test-" + Guid.NewGuid().ToString("N"));
        var args = new List<string> { "--urls", "http://127.0.0.1:0", "--data", data, "--admin", AdminName, "--password", AdminPassword };
        args.AddRange(extra);
        var app = HostProgram.Build(args.ToArray());
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new TestHost(app, data, new Uri(address));
    }

    /// <summary>A client without a token.</summary>
    public HttpClient Anonymous(string device = "test-device")
    {
        var client = new HttpClient { BaseAddress = Address };
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"MediaBrowser Client=\"Jellyfin Web\", Device=\"Firefox\", DeviceId=\"{device}\", Version=\"12.1.0\"");
        return client;
    }

    /// <summary>Signs in and returns a client that sends the token as the web client does.</summary>
    public async Task<HttpClient> SignInAsync(string name = AdminName, string password = AdminPassword, string device = "test-device")
    {
        var client = Anonymous(device);
        var response = await client.PostAsJsonAsync("/Users/AuthenticateByName", new { Username = name, Pw = password });
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<JsonObject>())!["AccessToken"]!.GetValue<string>();
        client.DefaultRequestHeaders.Remove("Authorization");
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"MediaBrowser Client=\"Jellyfin Web\", Device=\"Firefox\", DeviceId=\"{device}\", Version=\"12.1.0\", Token=\"{token}\"");
        return client;
    }

    /// <summary>Makes a non-admin account through the server's stand-in and signs it in.</summary>
    public async Task<(Guid Id, HttpClient Client)> UserAsync(string name, string password = "user-pw")
    {
        var users = Services.GetRequiredService<UserManagerStandIn>();
        var user = await users.CreateUserAsync(name);
        await users.ChangePassword(user.Id, password);
        return (user.Id, await SignInAsync(name, password, "device-" + name));
    }

    private bool _stopped;

    /// <summary>Stops the host (once, so that a test may restart it before its end).</summary>
    public async ValueTask DisposeAsync()
    {
        if (_stopped)
        {
            return;
        }

        _stopped = true;
        await App.StopAsync();
        await App.DisposeAsync();
        if (!KeepData)
        {
            try
            {
                Directory.Delete(DataPath, true);
            }
            catch (IOException)
            {
            }
        }
    }
}

/// <summary>The example host as its own process (a second server for Multi): same options as StartAsync,
/// plus environment variables (e.g. SSL_CERT_FILE for a test CA) and --urls of its own.</summary>
public sealed class HostProcess : IDisposable
{
    private readonly System.Diagnostics.Process _process;

    private HostProcess(System.Diagnostics.Process process, string data, Uri address)
    {
        _process = process;
        DataPath = data;
        Address = address;
    }

    public string DataPath { get; }

    public Uri Address { get; }

    public static async Task<HostProcess> StartAsync(string url, IDictionary<string, string>? environment = null, params string[] extra)
    {
        var data = Path.Combine(Path.GetTempPath(), "bj-test-" + Guid.NewGuid().ToString("N"));
        var info = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(typeof(HostProgram).Assembly.Location);
        foreach (var arg in new[] { "--urls", url, "--data", data, "--admin", TestHost.AdminName, "--password", TestHost.AdminPassword }.Concat(extra))
        {
            info.ArgumentList.Add(arg);
        }

        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
        {
            info.Environment[key] = value;
        }

        var process = System.Diagnostics.Process.Start(info)!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        var started = new TaskCompletionSource();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Contains("Application started", StringComparison.Ordinal) == true)
            {
                started.TrySetResult();
            }
        };
        process.BeginOutputReadLine();
        await started.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return new HostProcess(process, data, new Uri(url));
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        try
        {
            Directory.Delete(DataPath, true);
        }
        catch (IOException)
        {
        }
    }
}

public static class JsonExtensions
{
    /// <summary>Waits for something the plugin does in the background: reads until done, at most tries (200) times
    /// 50 ms, and returns the last value read.</summary>
    public static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done, int tries = 200)
    {
        for (var i = 0; ; i++)
        {
            var value = await read();
            if (done(value) || i == tries)
            {
                return value;
            }

            await Task.Delay(50);
        }
    }

    /// <summary>Reads a response as JSON, failing with the body when the status is not a success.</summary>
    public static async Task<JsonNode> JsonAsync(this HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonNode.Parse(text)!;
    }

    public static async Task<JsonNode> GetJsonAsync(this HttpClient client, string url) => await (await client.GetAsync(url)).JsonAsync();

    public static async Task<JsonNode> PostJsonAsync(this HttpClient client, string url, object? body = null) =>
        await (await client.PostAsJsonAsync(url, body ?? new { })).JsonAsync();
}
