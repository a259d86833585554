using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Host;
using Jellyfin.Plugin.BetterJellyfin.Services;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Wishes and the request server through the host and the request-server stand-in; then the rules beneath.</summary>
public class WishesTests
{
    private const string Root = "/BetterJellyfin/";

    /// <summary>The host, its admin, the request-server stand-in (seeded with titles, accounts and a Radarr)
    /// and a client of the stand-in.</summary>
    private sealed class World : IAsyncDisposable
    {
        public TestHost Host = null!;
        public HttpClient Admin = null!;
        public WebApplication Seerr = null!;
        public HttpClient Stand = null!;
        public string Url = null!;

        public static async Task<World> StartAsync(bool connect = true, bool autoSend = false, params string[] extra)
        {
            var w = new World();
            (w.Seerr, var uri) = await StandIns.StartAsync("seerr");
            w.Url = uri.ToString().TrimEnd('/');
            w.Stand = new HttpClient { BaseAddress = uri };
            w.Host = await TestHost.StartAsync(null, extra);
            w.Admin = await w.Host.SignInAsync();
            var admin = w.Host.Services.GetRequiredService<UserManagerStandIn>().GetUserByName(TestHost.AdminName)!;
            await w.Stand.PostAsJsonAsync("/catalog", new object[]
            {
                new { mediaType = "movie", id = 603, title = "The Matrix", releaseDate = "1999-03-31", tagline = "Welcome", runtime = 136, genres = new[] { new { name = "Action" } },
                    collection = new { id = 2344, name = "Matrix Collection" }, credits = new { crew = new[] { new { id = 9339, name = "Lana", job = "Director" } } } },
                new { mediaType = "movie", id = 604, title = "The Matrix Reloaded", releaseDate = "2003-05-15", runtime = 138, collection = new { id = 2344, name = "Matrix Collection" } },
                new { mediaType = "tv", id = 1399, name = "Thrones", firstAirDate = "2011-04-17", seasons = new[] { new { seasonNumber = 1, episodeCount = 10, airDate = "2011-04-17" }, new { seasonNumber = 2, episodeCount = 10, airDate = "2012-04-01" } } },
            });
            await w.Stand.PostAsJsonAsync("/users", new[] { new { id = 1, displayName = "admin", jellyfinUserId = admin.Id.ToString("N"), permissions = 2 } });
            await w.Stand.PostAsJsonAsync("/services", new { kind = "radarr", id = 0, name = "Radarr", isDefault = true, activeProfileId = 4, profiles = new[] { new { id = 4, name = "HD-1080p" } } });
            if (connect)
            {
                Assert.Equal(HttpStatusCode.NoContent, (await w.Admin.PostAsJsonAsync(Root + "Seerr/Settings", new { Url = w.Url, ApiKey = "seerr-key", AutoSend = autoSend })).StatusCode);
            }

            return w;
        }

        /// <summary>A user of the host who is linked in the request server with these rights.</summary>
        public async Task<HttpClient> MemberAsync(string name, int seerrId, int permissions)
        {
            var (id, client) = await Host.UserAsync(name);
            await Stand.PostAsJsonAsync("/users", new[] { new { id = seerrId, displayName = name, jellyfinUserId = id.ToString("N"), permissions } });
            return client;
        }

        public async ValueTask DisposeAsync()
        {
            await Host.DisposeAsync();
            await Seerr.StopAsync();
            await Seerr.DisposeAsync();
        }
    }

    /// <summary>The stand-in's requests, read as the request server holds them.</summary>
    private static async Task<JsonArray> Requests(World w)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/request?take=100");
        request.Headers.Add("X-Api-Key", "seerr-key");
        return (await (await w.Stand.SendAsync(request)).JsonAsync())["results"]!.AsArray();
    }

    /// <summary>Waits for something the plugin does in the background.</summary>
    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var value = await read();
            if (done(value) || i == 100)
            {
                return value;
            }

            await Task.Delay(50);
        }
    }

    private static async Task<JsonNode> Wish(HttpClient client, object wish)
        => (await client.PostJsonAsync(Root + "Wishlist/Seerr", wish))["wish"]!;

    [Fact]
    public async Task AdminSetsUpTheRequestServerAndTheSidebarShowsIt()
    {
        await using var w = await World.StartAsync(connect: false);
        Assert.False((await w.Admin.GetJsonAsync(Root + "Seerr/Info"))["ready"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.BadRequest, (await w.Admin.PostAsJsonAsync(Root + "Seerr/Settings", new { Url = "ftp://x" })).StatusCode);
        await w.Admin.PostAsJsonAsync(Root + "Seerr/Settings", new { Url = w.Url + "/api/v1", ApiKey = "seerr-key", AutoSend = true, Profiles = new[] { new { Quality = "4k", Kind = "radarr", ServerId = 0, ProfileId = 4 }, new { Quality = "x", Kind = "lidarr", ServerId = 0, ProfileId = 4 } } });
        var settings = await w.Admin.GetJsonAsync(Root + "Seerr/Settings");
        Assert.Equal(w.Url, settings["url"]!.GetValue<string>());
        Assert.True(settings["hasKey"]!.GetValue<bool>());
        Assert.Single(settings["profiles"]!.AsArray());

        var test = await w.Admin.PostJsonAsync(Root + "Seerr/Test");
        Assert.True(test["ok"]!.GetValue<bool>(), test.ToJsonString());
        Assert.Equal("2.0.0", test["appVersion"]!.GetValue<string>());
        Assert.Contains("admin", test["linked"]!.AsArray().Select(n => n!.GetValue<string>()));
        var services = await w.Admin.GetJsonAsync(Root + "Seerr/Services");
        Assert.Equal("HD-1080p", services["movie"]![0]!["profiles"]![0]!["name"]!.GetValue<string>());
        Assert.True((await w.Admin.GetJsonAsync(Root + "Seerr/Activity"))["ok"]!.GetValue<bool>());
        var info = await w.Admin.GetJsonAsync(Root + "Seerr/Info");
        Assert.True(info["active"]!.GetValue<bool>());
        Assert.Equal(w.Url, info["openUrl"]!.GetValue<string>());

        var (_, user) = await w.Host.UserAsync("anna");
        Assert.False((await user.GetJsonAsync(Root + "Seerr/Info"))["active"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync(Root + "Seerr/Settings")).StatusCode);

        // A wrong key is refused by the request server, and the test says so.
        await w.Admin.PostAsJsonAsync(Root + "Seerr/Settings", new { ApiKey = "wrong" });
        Assert.False((await w.Admin.PostJsonAsync(Root + "Seerr/Test"))["ok"]!.GetValue<bool>());
    }

    [Fact]
    public async Task UserLooksUpTitlesDetailsTrendingAndTheLiveStateOfAWish()
    {
        await using var w = await World.StartAsync();
        var (_, user) = await w.Host.UserAsync("anna");
        var title = await user.GetJsonAsync(Root + "Seerr/Title?type=Series&tmdb=1399");
        Assert.True(title["found"]!.GetValue<bool>());
        Assert.Equal(2, title["seasons"]!.AsArray().Count);
        Assert.False((await user.GetJsonAsync(Root + "Seerr/Title?type=Movie&tmdb=1"))["found"]!.GetValue<bool>());
        var details = await user.GetJsonAsync(Root + "Seerr/Details?type=Movie&tmdb=603");
        Assert.Equal("Welcome", details["tagline"]!.GetValue<string>());
        Assert.Equal("Lana", details["creators"]![0]!.GetValue<string>());
        var trending = await user.GetJsonAsync(Root + "Seerr/Trending?type=Movie");
        Assert.Equal(2, trending.AsArray().Count);

        var wish = await Wish(user, new { Type = "Movie", Title = "The Matrix", Tmdb = "603" });
        var sent = await w.Admin.PostJsonAsync(Root + "Seerr/Send/" + wish["Id"]!.GetValue<string>());
        Assert.True(sent["ok"]!.GetValue<bool>(), sent.ToJsonString());
        var live = await user.GetJsonAsync(Root + "Seerr/Live/" + wish["Id"]!.GetValue<string>());
        Assert.True(live["found"]!.GetValue<bool>(), live.ToJsonString());
        Assert.NotNull(live["state"]);
        Assert.Equal("processing", live["state"]!.GetValue<string>());
    }
}
