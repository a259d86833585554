global using Xunit;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Host;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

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

    public async ValueTask DisposeAsync()
    {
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

public static class JsonExtensions
{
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
