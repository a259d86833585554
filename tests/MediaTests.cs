using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Api;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Media management and downloads through the example host and the Radarr, Sonarr, Lidarr,
/// Prowlarr and SABnzbd stand-ins.</summary>
[Collection("media")]
public sealed class MediaTests
{
    private const string Base = "/BetterJellyfin/";

    private static async Task<(WebApplication App, string Url)> StandInAsync(string name)
    {
        var (app, address) = await StandIns.StartAsync(name);
        return (app, address.ToString().TrimEnd('/'));
    }

    private static async Task Catalog(string url, object entries)
        => (await new HttpClient().PostAsJsonAsync(url + "/catalog", entries)).EnsureSuccessStatusCode();

    private static async Task<JsonNode> Arr(string url, string key, string path, object? body = null)
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", key);
        return await (body is null ? await client.GetAsync(url + path) : await client.PostAsJsonAsync(url + path, body)).JsonAsync();
    }

    /// <summary>A switched-on center with one Radarr that knows "The Matrix" and has an indexer.</summary>
    private static async Task<(TestHost Host, HttpClient Admin, string Radarr, string Id)> CenterAsync(WebApplication[] keep)
    {
        var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        var (app, radarr) = await StandInAsync("radarr");
        keep[0] = app;
        await Catalog(radarr, new[] { new { tmdbId = 603, title = "The Matrix", year = 1999, status = "released" } });
        await Arr(radarr, "radarr-key", "/api/v3/indexer", new { name = "Geek", enableInteractiveSearch = true });
        var id = (await admin.PostJsonAsync(Base + "Arr/radarr", new { Name = "Filme", Url = radarr, ApiKey = "radarr-key" }))["id"]!.GetValue<string>();
        Assert.True((await admin.PostJsonAsync(Base + "Media/Settings", new { enabled = true }))["ok"]!.GetValue<bool>());
        return (host, admin, radarr, id);
    }

    [Fact]
    public async Task ArrAndSabServers_AddEditTestRemove_KeysStoredProtected()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        var (sonarrApp, sonarr) = await StandInAsync("sonarr");
        var (sabApp, sab) = await StandInAsync("sabnzbd");
        await using var _ = sonarrApp;
        await using var __ = sabApp;

        var id = (await admin.PostJsonAsync(Base + "Arr/sonarr", new { Name = "Serien", Url = sonarr + "/", ApiKey = "sonarr-key" }))["id"]!.GetValue<string>();
        var listed = (await admin.GetJsonAsync(Base + "Arr"))["sonarr"]![0]!;
        Assert.Equal(sonarr, listed["url"]!.GetValue<string>());
        Assert.True(listed["hasKey"]!.GetValue<bool>());
        var file = await File.ReadAllTextAsync(Path.Combine(host.DataPath, "plugins", "configurations", "BetterJellyfin", "arr.json"));
        Assert.DoesNotContain("sonarr-key", file);
        Assert.True((await admin.PostJsonAsync(Base + $"Arr/sonarr/{id}/Test"))["ok"]!.GetValue<bool>());

        // An edit without a key keeps the stored one; a wrong key is named as such.
        await admin.PostJsonAsync(Base + "Arr/sonarr", new { Id = id, Name = "TV", Url = sonarr, ApiKey = "" });
        Assert.True((await admin.PostJsonAsync(Base + $"Arr/sonarr/{id}/Test"))["ok"]!.GetValue<bool>());
        await admin.PostJsonAsync(Base + "Arr/sonarr", new { Id = id, Url = sonarr, ApiKey = "wrong" });
        Assert.Contains("API-Schlüssel", (await admin.PostJsonAsync(Base + $"Arr/sonarr/{id}/Test"))["message"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync(Base + $"Arr/sonarr/{id}")).StatusCode);
        Assert.Empty((await admin.GetJsonAsync(Base + "Arr"))["sonarr"]!.AsArray());

        await admin.PostJsonAsync(Base + "Sabnzbd/main", new { Url = sab, ApiKey = "sabnzbd-key" });
        var test = await admin.PostJsonAsync(Base + "Sabnzbd/main/Test");
        Assert.Equal("4.3.2", test["version"]!.GetValue<string>());
        Assert.DoesNotContain("sabnzbd-key", await File.ReadAllTextAsync(Path.Combine(host.DataPath, "plugins", "configurations", "BetterJellyfin", "sabnzbd.json")));
        await admin.DeleteAsync(Base + "Sabnzbd/main");
        Assert.Empty((await admin.GetJsonAsync(Base + "Sabnzbd"))["servers"]!.AsArray());
    }

    [Theory]
    [InlineData(" http://nas:7878/ ", "http://nas:7878")]
    [InlineData("https://nas/radarr", "https://nas/radarr")]
    [InlineData("ftp://nas", "")]
    [InlineData("nas:7878", "")]
    [InlineData(null, "")]
    public void CleanUrl_AcceptsOnlyHttpAddresses(string? url, string expected)
        => Assert.Equal(expected, ArrController.CleanUrl(url, "radarr"));
}
