using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Host;
using Jellyfin.Plugin.BetterJellyfin.Services;
using static Jellyfin.Plugin.BetterJellyfin.Tests.JsonExtensions;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Wishes and the request server through the host and the request-server stand-in; then the rules beneath.</summary>
public class WishesTests
{
    /// <summary>
    /// Route prefix for every plugin call here; the paths appended to it carry no leading slash.
    /// </summary>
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
            // Three films share collection 2344 so the collection box can count them; only the
            // first has a genre (Action), a tagline and a director, which the details and
            // blocked-genre checks use; the series has two seasons.
            await w.Stand.PostAsJsonAsync("/catalog", new object[]
            {
                new { mediaType = "movie", id = 603, title = "The Matrix", releaseDate = "1999-03-31", tagline = "Welcome", runtime = 136, genres = new[] { new { name = "Action" } },
                    collection = new { id = 2344, name = "Matrix Collection" }, credits = new { crew = new[] { new { id = 9339, name = "Lana", job = "Director" } } } },
                new { mediaType = "movie", id = 604, title = "The Matrix Reloaded", releaseDate = "2003-05-15", runtime = 138, collection = new { id = 2344, name = "Matrix Collection" } },
                new { mediaType = "movie", id = 605, title = "The Matrix Revolutions", releaseDate = "2003-11-05", runtime = 129, collection = new { id = 2344, name = "Matrix Collection" } },
                new { mediaType = "tv", id = 1399, name = "Thrones", firstAirDate = "2011-04-17", seasons = new[] { new { seasonNumber = 1, episodeCount = 10, airDate = "2011-04-17" }, new { seasonNumber = 2, episodeCount = 10, airDate = "2012-04-01" } } },
            });
            // The admin becomes request-server account 1; the permissions value is passed as it
            // stands.
            await w.Stand.PostAsJsonAsync("/users", new[] { new { id = 1, displayName = "admin", jellyfinUserId = admin.Id.ToString("N"), permissions = 2 } });
            foreach (var kind in new[] { "radarr", "sonarr" })
            {
                // One default Radarr and one default Sonarr, each with profile 4, so service lists
                // and profile choices have something to show.
                await w.Stand.PostAsJsonAsync("/services", new { kind, id = 0, name = kind == "radarr" ? "Radarr" : "Sonarr", isDefault = true, activeProfileId = 4, profiles = new[] { new { id = 4, name = "HD-1080p" } } });
            }
            if (connect)
            {
                Assert.Equal(HttpStatusCode.NoContent, (await w.Admin.PostAsJsonAsync(Root + "Seerr/Settings", new { Url = w.Url, ApiKey = "seerr-key", AutoSend = autoSend })).StatusCode);
            }

            return w;
        }

        /// <summary>A user of the host who is linked in the request server with these rights.</summary>
        public async Task<HttpClient> MemberAsync(string name, int seerrId, int permissions)
        {
            // The host account is made first because the request-server record links to its id.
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
        // JsonAsync asserts a success status, so a refused key fails the test with the response
        // body shown.
        return (await (await w.Stand.SendAsync(request)).JsonAsync())["results"]!.AsArray();
    }

    /// <summary>
    /// Posts a wish and returns the stored wish object; PostJsonAsync fails the test on any
    /// non-success status, so refusals elsewhere are read with PostAsJsonAsync instead.
    /// </summary>
    private static async Task<JsonNode> Wish(HttpClient client, object wish)
        => (await client.PostJsonAsync(Root + "Wishlist/Seerr", wish))["wish"]!;

    [Fact]
    public async Task AdminSetsUpTheRequestServerAndTheSidebarShowsIt()
    {
        // Not connected yet, so Info reports not ready until the settings below are saved.
        await using var w = await World.StartAsync(connect: false);
        Assert.False((await w.Admin.GetJsonAsync(Root + "Seerr/Info"))["ready"]!.GetValue<bool>());
        // An address that is not HTTP is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await w.Admin.PostAsJsonAsync(Root + "Seerr/Settings", new { Url = "ftp://x" })).StatusCode);
        // The address carries /api/v1 and there are two profile mappings; the checks below expect
        // the suffix dropped and only one of the two mappings kept.
        await w.Admin.PostAsJsonAsync(Root + "Seerr/Settings", new { Url = w.Url + "/api/v1", ApiKey = "seerr-key", AutoSend = true, Profiles = new[] { new { Quality = "4k", Kind = "radarr", ServerId = 0, ProfileId = 4 }, new { Quality = "x", Kind = "lidarr", ServerId = 0, ProfileId = 4 } } });
        var settings = await w.Admin.GetJsonAsync(Root + "Seerr/Settings");
        Assert.Equal(w.Url, settings["url"]!.GetValue<string>());
        // The response is checked for hasKey rather than for the key.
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
        // An ordinary user sees the feature inactive, and the admin settings route refuses them
        // with 403.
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
        // Trending lists the three seeded films.
        Assert.Equal(3, trending.AsArray().Count);

        var wish = await Wish(user, new { Type = "Movie", Title = "The Matrix", Tmdb = "603" });
        // The admin sends the wish by hand because this World has autoSend off.
        var sent = await w.Admin.PostJsonAsync(Root + "Seerr/Send/" + wish["Id"]!.GetValue<string>());
        Assert.True(sent["ok"]!.GetValue<bool>(), sent.ToJsonString());
        var live = await user.GetJsonAsync(Root + "Seerr/Live/" + wish["Id"]!.GetValue<string>());
        Assert.True(live["found"]!.GetValue<bool>(), live.ToJsonString());
        Assert.NotNull(live["state"]);
        Assert.Equal("processing", live["state"]!.GetValue<string>());
        // Match reports a size estimate for the wish, and the test expects the total in German
        // number format.
        var size = await user.GetJsonAsync(Root + "Wishlist/Match?id=" + wish["Id"]!.GetValue<string>());
        Assert.Equal("ca. 7,9 GB", size["total"]!.GetValue<string>());
    }

    [Fact]
    public async Task EachUserListsHerOwnWishesAndTheAdminAllWithTheCurrentNames()
    {
        // No request server is connected here, so wishes are only stored locally.
        await using var w = await World.StartAsync(connect: false);
        var (_, anna) = await w.Host.UserAsync("anna");
        var (bobId, bob) = await w.Host.UserAsync("bob");
        await Wish(anna, new { Type = "Movie", Title = "The Matrix", Tmdb = "603" });
        await Wish(bob, new { Type = "Movie", Title = "Heat" });
        await Wish(anna, new { Type = "Series", Title = "Thrones", Tmdb = "1399" });
        // Renames the second account after its wish exists, to check that lists show the current
        // name rather than the one stored with the wish.
        await w.Host.Services.GetRequiredService<UserManagerStandIn>().RenameUser(bobId, "bob", "robert");

        var mine = await anna.GetJsonAsync(Root + "Wishlist");
        Assert.False(mine["canEdit"]!.GetValue<bool>());
        // A user's own list holds only her wishes, newest first, and canEdit is false for a
        // non-admin.
        Assert.Equal(["Thrones", "The Matrix"], mine["items"]!.AsArray().Select(i => i!["title"]!.GetValue<string>()));
        var all = await w.Admin.GetJsonAsync(Root + "Wishlist");
        Assert.True(all["canEdit"]!.GetValue<bool>());
        // The admin sees all three wishes, each with its owner's current name, so the renamed
        // account shows as robert.
        Assert.Equal(["anna", "robert", "anna"], all["items"]!.AsArray().Select(i => i!["userName"]!.GetValue<string>()));
    }

    [Fact]
    public async Task SearchFindsTitlesByNameAndYearOrByImdbIdWithTheirLibraryAndRequestState()
    {
        // autoSend is on, so a new wish is sent to the request server in the background.
        await using var w = await World.StartAsync(autoSend: true);
        var item = await MatrixAsync(w);
        File.WriteAllText(Path.Combine(w.Host.DataPath, "remote-catalog.json"), System.Text.Json.JsonSerializer.Serialize(new object[]
        {
            new { Type = "Movie", Name = "The Matrix", Year = 1999, ProviderIds = new { Tmdb = "603", Imdb = "tt0133093" }, ImageUrl = "https://image.tmdb.org/t/p/original/m.jpg" },
            new { Type = "Movie", Name = "The Matrix Reloaded", Year = 2003, ProviderIds = new { Tmdb = "604", Imdb = "tt0234215" } },
            new { Type = "Series", Name = "Thrones", Year = 2011, ProviderIds = new { Tmdb = "1399", Imdb = "tt0944947", Tvdb = "121361" } },
        }));
        await w.Stand.PostAsJsonAsync("/available", new { mediaType = "movie", id = 603 });
        // anna is linked as request-server account 2 with permissions 32.
        var anna = await w.MemberAsync("anna", 2, 32);

        var film = (await anna.GetJsonAsync(Root + "Wishlist/Search?term=The%20Matrix%201999&type=Movie")).AsArray().Single()!;
        Assert.Equal(("603", "tt0133093", item, "available"), (film["tmdb"]!.GetValue<string>(), film["imdb"]!.GetValue<string>(), film["inLibrary"]!.GetValue<string>(), film["seerrState"]!.GetValue<string>()));
        // The poster comes back with its size segment original replaced by w342.
        Assert.Equal("https://image.tmdb.org/t/p/w342/m.jpg", film["poster"]!.GetValue<string>());
        // An IMDb id as the term finds the series by provider id, and its TVDb id is passed
        // through; with no library item, inLibrary is absent.
        var show = (await anna.GetJsonAsync(Root + "Wishlist/Search?term=tt0944947&type=Series")).AsArray().Single()!;
        Assert.Equal(("Thrones", "1399", "121361"), (show["title"]!.GetValue<string>(), show["tmdb"]!.GetValue<string>(), show["tvdb"]!.GetValue<string>()));
        Assert.Null(show["inLibrary"]);
        // Every catalogue film name holds a T, yet the one-letter term is expected to give no
        // result.
        Assert.Empty((await anna.GetJsonAsync(Root + "Wishlist/Search?term=T&type=Movie")).AsArray());

        // A wish sent to the request server makes its title pending there.
        var thrones = (await Wish(anna, new { Type = "Series", Title = "Thrones", Tmdb = "1399" }))["Id"]!.GetValue<string>();
        // Until polls the wishlist file every 50 ms, up to 200 times, until the background send
        // marks the wish pending; it returns the last read even when the wait runs out, so the
        // next assert is what fails.
        await Until(() => Task.FromResult(WishlistStore.Read(Paths(w)).Items.Single(i => i.Id == thrones)), i => i.SeerrState == "pending");
        Assert.Equal("pending", (await anna.GetJsonAsync(Root + "Wishlist/Search?term=Thrones&type=Series")).AsArray().Single()!["seerrState"]!.GetValue<string>());
    }

    [Fact]
    public async Task TheAdminDeclinesOneWishAndFinishesAnotherAndTheUserSeesBoth()
    {
        await using var w = await World.StartAsync(autoSend: true);
        var anna = await w.MemberAsync("anna", 2, 32);
        var matrix = (await Wish(anna, new { Type = "Movie", Title = "The Matrix", Tmdb = "603" }))["Id"]!.GetValue<string>();
        var heat = (await Wish(anna, new { Type = "Movie", Title = "Heat" }))["Id"]!.GetValue<string>();
        await Until(() => Task.FromResult(WishlistStore.Read(Paths(w)).Items.Single(i => i.Id == matrix)), i => i.SeerrState == "pending");
        // The owner may not set a status (403), and an unknown status value is refused with 400.
        Assert.Equal(HttpStatusCode.Forbidden, (await anna.PostAsJsonAsync($"{Root}Wishlist/{heat}/Status", new { Status = "done" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await w.Admin.PostAsJsonAsync($"{Root}Wishlist/{heat}/Status", new { Status = "weg" })).StatusCode);

        await w.Admin.PostJsonAsync($"{Root}Wishlist/{matrix}/Status", new { Status = "rejected", Reply = "Läuft bald im Kino" });
        await w.Admin.PostJsonAsync($"{Root}Wishlist/{heat}/Status", new { Status = "done" });
        // The request status is polled until it reads 3 and then asserted, because Until does not
        // fail on its own.
        Assert.Equal(3, (await Until(() => Requests(w), r => r[0]!["status"]!.GetValue<int>() == 3))[0]!["status"]!.GetValue<int>());
        var items = (await anna.GetJsonAsync(Root + "Wishlist"))["items"]!.AsArray();
        // The user's list shows both handled wishes with the admin as handler; the done wish has
        // no reply.
        Assert.Equal([("done", null, "admin"), ("rejected", "Läuft bald im Kino", "admin")],
            items.Select(i => (i!["status"]!.GetValue<string>(), i["reply"]?.GetValue<string>(), i["handledBy"]!.GetValue<string>())));

        // A wish rejected longer ago than the keep period is deleted, and its request still waiting goes with it.
        var revolutions = (await Wish(anna, new { Type = "Movie", Title = "The Matrix Revolutions", Tmdb = "605" }))["Id"]!.GetValue<string>();
        await Until(() => Task.FromResult(WishlistStore.Read(Paths(w)).Items.Single(i => i.Id == revolutions)), i => i.SeerrState == "pending");
        // Backdates the rejection by two days in the stored file, so it falls outside a one-day
        // keep period.
        WishlistStore.Update(Paths(w), d => { var i = d.Items.Single(i => i.Id == revolutions); i.Status = "rejected"; i.Updated = DateTime.UtcNow.AddDays(-2); return 0; });
        // Saving the access settings with a one-day keep period is expected to purge the wish: its
        // pending request is deleted, leaving only the earlier declined request with status 3.
        Assert.Equal(HttpStatusCode.NoContent, (await w.Admin.PostAsJsonAsync(Root + "Wishlist/Access", new { RejectedKeepDays = 1 })).StatusCode);
        Assert.Equal(3, (await Until(() => Requests(w), r => r.Count == 1)).Single()!["status"]!.GetValue<int>());
        Assert.DoesNotContain(WishlistStore.Read(Paths(w)).Items, i => i.Id == revolutions);
    }

    [Fact]
    public async Task TheOwnerAndTheAdminWriteMessagesOnAWish()
    {
        await using var w = await World.StartAsync(connect: false);
        var (_, anna) = await w.Host.UserAsync("anna");
        var (_, bob) = await w.Host.UserAsync("bob");
        var id = (await Wish(anna, new { Type = "Movie", Title = "Heat" }))["Id"]!.GetValue<string>();
        await anna.PostJsonAsync($"{Root}Wishlist/{id}/Message", new { Text = "Gern in 4K" });
        await w.Admin.PostJsonAsync($"{Root}Wishlist/{id}/Message", new { Text = "Kommt nächste Woche" });
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.PostAsJsonAsync($"{Root}Wishlist/{id}/Message", new { Text = "Ich auch" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await anna.PostAsJsonAsync($"{Root}Wishlist/{id}/Message", new { Text = " " })).StatusCode);

        var messages = (await anna.GetJsonAsync(Root + "Wishlist"))["items"]![0]!["messages"]!.AsArray();
        Assert.Equal([("anna", false, "Gern in 4K"), ("admin", true, "Kommt nächste Woche")],
            messages.Select(m => (m!["author"]!.GetValue<string>(), m["fromAdmin"]!.GetValue<bool>(), m["text"]!.GetValue<string>())));
    }

    [Fact]
    public async Task UserMakesAWishThatIsCheckedStoredMailedAndSentThenNotedAndWithdrawn()
    {
        // The SMTP sink is declared first, so it is disposed after the World.
        using var smtp = new SmtpSink();
        await using var w = await World.StartAsync(autoSend: true);
        // Mail goes through the local sink without encryption; AdminAddress receives the new-wish
        // mail checked below.
        await w.Admin.PostJsonAsync(Root + "Mail/Settings", new { Host = "127.0.0.1", smtp.Port, Encryption = "none", FromAddress = "jf@example.com", AdminAddress = "boss@example.com" });
        // One film per seven days, Action blocked, own requests forwarded and the collection
        // options on; each refusal below hits one of these.
        Assert.Equal(HttpStatusCode.NoContent, (await w.Admin.PostAsJsonAsync(Root + "Wishlist/Access", new { QuotaMovies = 1, QuotaDays = 7, BlockedGenres = new[] { "Action" }, ForwardOwn = true, CollectionsOn = true, CollectionUsersOnly = true })).StatusCode);
        var anna = await w.MemberAsync("anna", 2, 32);
        // A series whose only season airs far in the future, for the refusal of titles not yet
        // released.
        await w.Stand.PostAsJsonAsync("/catalog", new[] { new { mediaType = "tv", id = 2000, name = "Morgen", seasons = new[] { new { seasonNumber = 1, episodeCount = 8, airDate = "2099-01-01" } } } });
        // Refusals are read as raw text, because PostJsonAsync would fail on the error status.
        async Task<string> Refused(object wish) => await (await anna.PostAsJsonAsync(Root + "Wishlist/Seerr", wish)).Content.ReadAsStringAsync();
        Assert.Contains("noch nicht erschienen", await Refused(new { Type = "Series", Title = "Morgen", Tmdb = "2000" }));
        // Under these options a wish carrying a collection id is refused, with a message naming
        // film series.
        Assert.Contains("Filmreihen", await Refused(new { Type = "Movie", Title = "The Matrix Reloaded", Tmdb = "604", Collection = 2344 }));

        // The first film carries the blocked genre Action in the seeded catalogue.
        Assert.Contains("Action", await Refused(new { Type = "Movie", Title = "The Matrix", Tmdb = "603" }));
        var wish = await Wish(anna, new { Type = "Movie", Title = "The Matrix Reloaded", Year = 2003, Tmdb = "604" });
        var id = wish["Id"]!.GetValue<string>();
        // The id is w1 even after three refusals, so refused wishes take no id.
        Assert.Equal("w1", id);
        Assert.Contains("The Matrix Reloaded (2003)", await smtp.WaitAsync("boss@example.com"));
        // Sent on its own, as anna, who may ask but not approve: it waits in the request server.
        var sent = await Until(() => Requests(w), r => r.Count == 1);
        // Status 1 and requestedBy 2: the request was made as anna's linked account, not as the
        // admin.
        Assert.Equal(1, sent[0]!["status"]!.GetValue<int>());
        Assert.Equal(2, sent[0]!["requestedBy"]!["id"]!.GetValue<int>());
        // The quota of one film in seven days is already used by the accepted wish.
        Assert.Contains("Kontingent", await Refused(new { Type = "Movie", Title = "Metropolis" }));

        Assert.Equal(HttpStatusCode.NoContent, (await anna.PostAsJsonAsync($"{Root}Wishlist/{id}/Note", new { Note = "bitte mit Untertiteln" })).StatusCode);
        // Turning release notifications on leaves the news list empty at this point.
        Assert.Equal(HttpStatusCode.NoContent, (await anna.PostAsync($"{Root}Wishlist/{id}/NotifyRelease?on=true", null)).StatusCode);
        Assert.Empty((await anna.GetJsonAsync(Root + "Wishlist/ReleaseNews")).AsArray());
        Assert.Equal(HttpStatusCode.NoContent, (await anna.PostAsJsonAsync(Root + "Wishlist/AutoDownload", new { On = true })).StatusCode);
        // Reads the store file directly to confirm that the note, the notify flag and a single
        // auto-download entry were saved.
        var stored = WishlistStore.Read(w.Host.Services.GetRequiredService<MediaBrowser.Common.Configuration.IApplicationPaths>());
        Assert.Equal("bitte mit Untertiteln", stored.Items.Single().Note);
        Assert.True(stored.Items.Single().NotifyRelease);
        Assert.Single(stored.AutoDownload);

        // The admin's options and shared profiles; the user picks from them.
        await w.Admin.PostJsonAsync(Root + "Wishlist/Options", new { Qualities = new[] { new { Key = "1080p", Label = "Full HD" } } });
        // Two shared profiles are posted but only the 1080p one comes back; the other, with a
        // blank name and a quality absent from the options, is dropped.
        var profiles = await w.Admin.PostJsonAsync(Root + "Wishlist/Profiles", new { Profiles = new[] { new { Id = "hd", Name = "HD", Quality = "1080p" }, new { Id = "x", Name = " ", Quality = "8k" } }, DefaultProfile = "hd" });
        Assert.Equal("1080p", profiles.AsArray().Single()!["Quality"]!.GetValue<string>());
        var mine = await anna.GetJsonAsync(Root + "Wishlist/MyProfiles");
        Assert.Equal("HD", mine["shared"]![0]!["name"]!.GetValue<string>());
        Assert.Equal("Full HD", mine["options"]!["qualities"]![0]!["label"]!.GetValue<string>());
        // Options are admin-only.
        Assert.Equal(HttpStatusCode.Forbidden, (await anna.PostAsJsonAsync(Root + "Wishlist/Options", new { })).StatusCode);

        // Withdrawn: the request still waiting in the request server goes too.
        Assert.Equal(HttpStatusCode.NoContent, (await anna.DeleteAsync($"{Root}Wishlist/{id}")).StatusCode);
        Assert.Empty(await Until(() => Requests(w), r => r.Count == 0));
    }

    [Fact]
    public async Task EditorsAndOwnersWorkThroughTheRequestsAndSyncPullsTheServerSideAndWatchlists()
    {
        await using var w = await World.StartAsync();
        // bob is linked as account 2; carl exists only in the host.
        var bob = await w.MemberAsync("bob", 2, 32);
        var (_, carl) = await w.Host.UserAsync("carl");
        string Id(JsonNode n) => n["Id"]!.GetValue<string>();
        // Posts with an empty body and reads ok, so a refused action shows as false instead of
        // failing the call.
        async Task<bool> Ok(HttpClient c, string path) => (await c.PostJsonAsync(Root + path))["ok"]!.GetValue<bool>();

        // The owner confirms: sent as bob, it waits; the editor approves, a retry is refused, then it is deleted.
        var matrix = Id(await Wish(bob, new { Type = "Movie", Title = "The Matrix", Tmdb = "603" }));
        // Confirming as the owner sends the request under bob's account, where the test expects
        // status 1 until the admin approves it (status 2).
        Assert.True(await Ok(bob, "Seerr/Confirm/" + matrix));
        Assert.Equal(1, (await Requests(w))[0]!["status"]!.GetValue<int>());
        Assert.True(await Ok(w.Admin, "Seerr/Request/" + matrix + "/approve"));
        Assert.Equal(2, (await Requests(w))[0]!["status"]!.GetValue<int>());
        // Retry is refused for a request that is already approved.
        Assert.False(await Ok(w.Admin, "Seerr/Request/" + matrix + "/retry"));
        Assert.True((await (await w.Admin.DeleteAsync(Root + "Seerr/Request/" + matrix)).JsonAsync())["ok"]!.GetValue<bool>());
        Assert.Empty(await Requests(w));

        // carl is not linked: he forwards his wish for approval and takes it back; the editor sends it.
        var reloaded = Id(await Wish(carl, new { Type = "Movie", Title = "The Matrix Reloaded", Tmdb = "604" }));
        // Confirm fails for an account the request server does not know; forwarding to the admin
        // and undoing it both succeed.
        Assert.False(await Ok(carl, "Seerr/Confirm/" + reloaded));
        Assert.True(await Ok(carl, "Seerr/Forward/" + reloaded));
        Assert.True(await Ok(carl, "Seerr/Forward/" + reloaded + "/Undo"));
        // The editor may send on the owner's behalf; the same call by carl is refused with 403.
        Assert.True(await Ok(w.Admin, "Seerr/Send/" + reloaded));
        Assert.Equal(HttpStatusCode.Forbidden, (await carl.PostAsync(Root + "Seerr/Send/" + reloaded, null)).StatusCode);

        // All open wishes at once; a decline of a waiting one.
        Id(await Wish(carl, new { Type = "Series", Title = "Thrones", Tmdb = "1399" }));
        var open = await w.Admin.PostJsonAsync(Root + "Seerr/SendOpen");
        Assert.True(open["created"]!.GetValue<int>() == 1, open.ToJsonString());
        Assert.Equal(2, (await Requests(w)).Count);

        // A request made in the request server itself comes over as bob's wish; states are pulled.
        var direct = new HttpRequestMessage(HttpMethod.Post, "/api/v1/request") { Content = JsonContent.Create(new { mediaType = "movie", mediaId = 605, is4k = false }) };
        direct.Headers.Add("X-Api-Key", "seerr-key");
        direct.Headers.Add("X-Api-User", "2");
        (await w.Stand.SendAsync(direct)).EnsureSuccessStatusCode();
        // Marks 604 available, so the sync pulls that state onto the wish already sent.
        await w.Stand.PostAsJsonAsync("/available", new { mediaType = "movie", id = 604 });
        // A watchlist entry for account 2, which the sync counts as the second import.
        var watch = new HttpRequestMessage(HttpMethod.Post, "/api/v1/watchlist") { Content = JsonContent.Create(new { tmdbId = 1399, mediaType = "tv", title = "Thrones" }) };
        watch.Headers.Add("X-Api-Key", "seerr-key");
        watch.Headers.Add("X-Api-User", "2");
        (await w.Stand.SendAsync(watch)).EnsureSuccessStatusCode();
        var sync = await w.Admin.PostJsonAsync(Root + "Seerr/Sync");
        Assert.True(sync["ok"]!.GetValue<bool>(), sync.ToJsonString());
        // Two imports: the direct request and the watchlist entry.
        Assert.Equal(2, sync["imported"]!.GetValue<int>());
        var items = WishlistStore.Read(w.Host.Services.GetRequiredService<MediaBrowser.Common.Configuration.IApplicationPaths>()).Items;
        Assert.Contains(items, i => i.Tmdb == "605" && i.UserName == "bob" && i.SeerrState == "pending");
        Assert.Contains(items, i => i.Tmdb == "1399" && i.UserName == "bob");
        Assert.Equal("available", items.Single(i => i.Tmdb == "604").SeerrState);
    }

    /// <summary>A movie library on the host holding "The Matrix" (a .strm file, TMDb 603 from its folder); its item id.</summary>
    private static async Task<string> MatrixAsync(World w)
    {
        // The library lives under the host's data folder, which the host's Dispose deletes.
        var media = Path.Combine(w.Host.DataPath, "media");
        Directory.CreateDirectory(Path.Combine(media, "The Matrix (1999) [tmdbid-603]"));
        File.WriteAllText(Path.Combine(media, "The Matrix (1999) [tmdbid-603]", "The Matrix (1999).strm"), "http://127.0.0.1/matrix.mkv");
        await AdminTests.Library(w.Admin, "Filme", "movies", media);
        // Expects exactly one library item named The Matrix and returns its id in N format, the
        // form the plugin's routes take.
        return w.Host.Services.GetRequiredService<LibraryManagerStandIn>().GetItemList(new MediaBrowser.Controller.Entities.InternalItemsQuery { Name = "The Matrix" }).Single().Id.ToString("N");
    }

    [Fact]
    public async Task UserReportsAProblemAdminsArePushedAndARepairIsFetched()
    {
        var (receiver, push) = await StandIns.StartAsync("push");
        await using var _ = receiver;
        var (radarrApp, radarr) = await StandIns.StartAsync("radarr");
        await using var __ = radarrApp;
        await using var w = await World.StartAsync(connect: false);
        var item = await MatrixAsync(w);
        // A webhook subscribed to adminIssueReported collects the push the report should raise.
        await w.Admin.PostJsonAsync(Root + "Push", new { Kind = "webhook", Name = "Hook", Url = push + "hook", Events = new[] { "adminIssueReported" } });
        var (_, user) = await w.Host.UserAsync("anna");

        var sent = await user.PostJsonAsync(Root + "Wishlist/Issues", new { ItemId = item, Kind = "audio", Message = "Kein Ton" });
        Assert.StartsWith("Gemeldet", sent["message"]!.GetValue<string>());
        // A second report on the same item gets a different answer, and a report on an unknown
        // item id is refused with ok false.
        Assert.StartsWith("Du hattest", (await user.PostJsonAsync(Root + "Wishlist/Issues", new { ItemId = item, Kind = "audio", Message = "immer noch" }))["message"]!.GetValue<string>());
        Assert.False((await user.PostJsonAsync(Root + "Wishlist/Issues", new { ItemId = Guid.NewGuid().ToString("N"), Kind = "audio" }))["ok"]!.GetValue<bool>());
        // Polls the receiver until the push arrives; its body is JSON whose message carries the
        // user's text.
        var got = await Until(async () => (await new HttpClient { BaseAddress = push }.GetFromJsonAsync<JsonArray>("/received"))!, r => r.Count > 0);
        Assert.Contains("Kein Ton", JsonNode.Parse(got.Single()!["body"]!.GetValue<string>())!["message"]!.GetValue<string>());

        var issue = (await w.Admin.GetJsonAsync(Root + "Wishlist/Issues"))["items"]![0]!;
        var id = issue["id"]!.GetValue<string>();
        Assert.Equal("anna", issue["userName"]!.GetValue<string>());
        // The user's own view omits userName, which the admin view carries.
        Assert.Null((await user.GetJsonAsync(Root + "Wishlist/Issues"))["items"]![0]!["userName"]);
        Assert.True((await w.Admin.PostJsonAsync($"{Root}Wishlist/Issues/{id}/Message", new { Text = "Schaue ich mir an" }))["ok"]!.GetValue<bool>());
        // A user may not change an issue's status; the admin may.
        Assert.False((await user.PostJsonAsync($"{Root}Wishlist/Issues/{id}/Status", new { Status = "fixed" }))["ok"]!.GetValue<bool>());
        Assert.True((await w.Admin.PostJsonAsync($"{Root}Wishlist/Issues/{id}/Status", new { Status = "working" }))["ok"]!.GetValue<bool>());
        var messages = (await user.GetJsonAsync(Root + "Wishlist/Issues"))["items"]![0]!["messages"]!.AsArray();
        Assert.True(messages.Last()!["fromAdmin"]!.GetValue<bool>());

        // The repair: Radarr does not have the film yet; it is added, its releases listed and one fetched.
        await new HttpClient().PostAsJsonAsync(radarr + "catalog", new[] { new { tmdbId = 603, title = "The Matrix", year = 1999, status = "released" } });
        var indexer = new HttpRequestMessage(HttpMethod.Post, radarr + "api/v3/indexer") { Content = JsonContent.Create(new { name = "Geek", enableInteractiveSearch = true }) };
        indexer.Headers.Add("X-Api-Key", "radarr-key");
        (await new HttpClient().SendAsync(indexer)).EnsureSuccessStatusCode();
        // Replacement is unavailable until a Radarr is configured in the plugin.
        Assert.False((await w.Admin.GetJsonAsync(Root + "Wishlist/Replace/Available"))["movies"]!.GetValue<bool>());
        await w.Admin.PostJsonAsync(Root + "Arr/radarr", new { Name = "Filme", Url = radarr.ToString().TrimEnd('/'), ApiKey = "radarr-key" });
        Assert.True((await w.Admin.GetJsonAsync(Root + "Wishlist/Replace/Available"))["movies"]!.GetValue<bool>());
        // The releases view offers adding, as the film is not yet in Radarr; Add then adds it.
        Assert.True((await w.Admin.GetJsonAsync($"{Root}Wishlist/Issues/{id}/Releases"))["canAdd"]!.GetValue<bool>());
        Assert.True((await w.Admin.PostJsonAsync($"{Root}Wishlist/Add?itemId={item}"))["ok"]!.GetValue<bool>());
        var releases = await w.Admin.GetJsonAsync($"{Root}Wishlist/Releases?itemId={item}");
        var release = releases["releases"]![0]!;
        // Fetches the first listed release by its guid, indexer id and title.
        var fetched = await w.Admin.PostJsonAsync($"{Root}Wishlist/IssueRedownload?itemId={item}", new { Guid = release["guid"]!.GetValue<string>(), IndexerId = release["indexerId"]!.GetValue<int>(), Title = release["title"]!.GetValue<string>() });
        Assert.True(fetched["ok"]!.GetValue<bool>(), fetched.ToJsonString());
        // Release lists are for admins only.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync($"{Root}Wishlist/Releases?itemId={item}")).StatusCode);

        // Deleting an unknown issue gives ok false; the user's own issue can be deleted.
        Assert.False((await (await user.DeleteAsync($"{Root}Wishlist/Issues/{Guid.NewGuid():N}")).JsonAsync())["ok"]!.GetValue<bool>());
        Assert.True((await (await user.DeleteAsync($"{Root}Wishlist/Issues/{id}")).JsonAsync())["ok"]!.GetValue<bool>());
    }

    [Fact]
    public async Task TheCollectionBoxShowsTheSeriesOfAFilmAndFindsCollectionsByName()
    {
        await using var w = await World.StartAsync();
        var item = await MatrixAsync(w);
        var (_, user) = await w.Host.UserAsync("anna");
        // The box for TMDb 603 shows its collection with three parts, one of them in the library,
        // and marks 603 as current.
        var box = await user.GetJsonAsync($"{Root}Wishlist/Collection?itemId={item}&tmdb=603");
        Assert.Equal("Matrix Collection", box["name"]!.GetValue<string>());
        Assert.Equal(3, box["total"]!.GetValue<int>());
        Assert.Equal(1, box["have"]!.GetValue<int>());
        Assert.True(box["parts"]!.AsArray().Single(p => p!["tmdb"]!.GetValue<string>() == "603")!["current"]!.GetValue<bool>());
        // A film outside any collection gives 404; a call without tmdb or collection id gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"{Root}Wishlist/Collection?itemId={item}&tmdb=1")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await user.GetAsync($"{Root}Wishlist/Collection?itemId={item}")).StatusCode);

        // The box is kept a while; a refresh drops it and the next look sees what changed.
        await w.Stand.PostAsJsonAsync("/catalog", new[] { new { mediaType = "movie", id = 624860, title = "The Matrix Resurrections", releaseDate = "2021-12-16", collection = new { id = 2344, name = "Matrix Collection" } } });
        Assert.Equal(3, (await user.GetJsonAsync($"{Root}Wishlist/Collection?collection=2344"))["total"]!.GetValue<int>());
        Assert.Equal(HttpStatusCode.NoContent, (await user.PostAsync($"{Root}Wishlist/Collection/2344/Refresh", null)).StatusCode);
        Assert.Equal(4, (await user.GetJsonAsync($"{Root}Wishlist/Collection?collection=2344"))["total"]!.GetValue<int>());
        // A person refresh also answers 204; the id is the seeded crew member's.
        Assert.Equal(HttpStatusCode.NoContent, (await user.PostAsync($"{Root}Wishlist/Person/9339/Refresh", null)).StatusCode);

        var found = await user.GetJsonAsync($"{Root}Wishlist/Collections/Search?q=matrix");
        Assert.Equal("Matrix Collection", found["results"]!.AsArray().Single()!["name"]!.GetValue<string>());
        // A blank query returns no results.
        Assert.Empty((await user.GetJsonAsync($"{Root}Wishlist/Collections/Search?q=%20"))["results"]!.AsArray());

        // Without a working request server the box says why.
        await w.Seerr.StopAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"{Root}Wishlist/Collection?collection=99")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await user.GetAsync($"{Root}Wishlist/Collection?collection=2344")).StatusCode);
    }

    private static MediaBrowser.Common.Configuration.IApplicationPaths Paths(World w) => w.Host.Services.GetRequiredService<MediaBrowser.Common.Configuration.IApplicationPaths>();

    [Fact]
    public async Task AWishedTitleArrivingInTheLibraryIsMarkedDoneAndTheUserMailed()
    {
        using var smtp = new SmtpSink();
        await using var w = await World.StartAsync(connect: false);
        // No AdminAddress here, so only the user's own address set below gets mail.
        await w.Admin.PostJsonAsync(Root + "Mail/Settings", new { Host = "127.0.0.1", smtp.Port, Encryption = "none", FromAddress = "jf@example.com" });
        var (_, anna) = await w.Host.UserAsync("anna");
        await anna.PostJsonAsync(Root + "Mail/MyAddress", new { Email = "anna@example.com" });
        await Wish(anna, new { Type = "Movie", Title = "The Matrix", Tmdb = "603" });
        // Sweep returns the number of wishes it marks; none before the film is in the library.
        Assert.Equal(0, WishDone.Sweep(Paths(w), w.Host.Services.GetRequiredService<MediaBrowser.Controller.Library.ILibraryManager>()));

        // The library scan brings the film; the watcher's sweep (two minutes after the last change) marks the wish.
        await MatrixAsync(w);
        // Called directly instead of waiting for the watcher; after the scan it marks the one
        // wish, with Automatisch as handler.
        Assert.Equal(1, WishDone.Sweep(Paths(w), w.Host.Services.GetRequiredService<MediaBrowser.Controller.Library.ILibraryManager>()));
        var wish = WishlistStore.Read(Paths(w)).Items.Single();
        Assert.Equal("done", wish.Status);
        Assert.Equal("Automatisch", wish.HandledBy);
        Assert.Contains("The Matrix", await smtp.WaitAsync("anna@example.com"));
    }

    [Fact]
    public async Task ReleaseFactsFromRadarrSetTheReleaseNewsAndSendTheWish()
    {
        var (radarrApp, radarr) = await StandIns.StartAsync("radarr");
        await using var _ = radarrApp;
        await using var w = await World.StartAsync(autoSend: true);
        // A film Radarr announces with a digital release thirty days ahead, so the wish is held
        // back.
        var revolutions = new { tmdbId = 605, title = "The Matrix Revolutions", year = 2003, status = "announced", digitalRelease = DateTime.UtcNow.AddDays(30).ToString("o") };
        await new HttpClient().PostAsJsonAsync(radarr + "catalog", new[] { revolutions });
        await w.Admin.PostJsonAsync(Root + "Arr/radarr", new { Name = "Filme", Url = radarr.ToString().TrimEnd('/'), ApiKey = "radarr-key" });
        var anna = await w.MemberAsync("anna", 2, 32);

        // Not out yet: the wish waits and is not sent.
        var id = (await Wish(anna, new { Type = "Movie", Title = "The Matrix Revolutions", Tmdb = "605" }))["Id"]!.GetValue<string>();
        await anna.PostAsync($"{Root}Wishlist/{id}/NotifyRelease?on=true", null);
        // Turning release news on is expected to set the state to waiting from the Radarr facts.
        Assert.Equal("waiting", WishlistStore.Read(Paths(w)).Items.Single().ReleaseState);
        // A manual send is refused while the release is waiting.
        Assert.False((await w.Admin.PostJsonAsync(Root + "Seerr/Send/" + id))["ok"]!.GetValue<bool>());
        var library = w.Host.Services.GetRequiredService<MediaBrowser.Controller.Library.ILibraryManager>();
        // The sweep finds nothing released yet.
        Assert.Equal(0, await WishRelease.SweepAsync(Paths(w), library, CancellationToken.None));

        // Radarr now has it and calls it released: the watcher's sweep tells anna and sends the wish.
        var add = new HttpRequestMessage(HttpMethod.Post, radarr + "api/v3/movie") { Content = JsonContent.Create(revolutions with { status = "released" }) };
        add.Headers.Add("X-Api-Key", "radarr-key");
        (await new HttpClient().SendAsync(add)).EnsureSuccessStatusCode();
        // Now the sweep counts one, giving a release news entry and the send of the wish, which is
        // polled for below.
        Assert.Equal(1, await WishRelease.SweepAsync(Paths(w), library, CancellationToken.None));
        Assert.Single((await anna.GetJsonAsync(Root + "Wishlist/ReleaseNews")).AsArray());
        Assert.Equal(605, (await Until(() => Requests(w), r => r.Count == 1)).Single()!["media"]!["tmdbId"]!.GetValue<int>());
        // Marking the news seen empties the list.
        await anna.PostAsync(Root + "Wishlist/ReleaseNews/Seen", null);
        Assert.Empty((await anna.GetJsonAsync(Root + "Wishlist/ReleaseNews")).AsArray());
    }

    /// <summary>
    /// Each row gives whether the user may choose, whether a peer is set, the instance given as
    /// requestOn, the instance asked for, then the expected allowance and remote target; for
    /// example, with mayChoose false, no peers, requestOn b and nothing asked for, the wish is
    /// expected allowed and sent to b.
    /// </summary>
    [Theory]
    [InlineData(true, true, null, null, true, null)]
    [InlineData(true, true, null, "auto", true, "b")]
    [InlineData(true, true, null, "b", true, "b")]
    [InlineData(true, true, null, "c", false, null)]
    [InlineData(false, true, null, "b", false, null)]
    [InlineData(false, false, "b", null, true, "b")]
    [InlineData(true, false, null, "b", false, null)]
    [InlineData(false, false, null, null, true, null)]
    public void AWishGoesWhereTheUserMaySendIt(bool mayChoose, bool peers, string? requestOn, string? requested, bool allowed, string? remote)
    {
        // One paired, enabled, online peer b offering the wishlist and downloads features.
        var peer = new MultiInstance { Id = "b", Name = "B", Paired = true, Enabled = true, Status = "online", Features = ["wishlist", "downloads"] };
        // The peer is listed when peers is set or a requestOn instance is given; WishOrder puts b
        // before the local instance a.
        var data = new MultiData { Enabled = true, InstanceId = "a", Instances = peers || requestOn != null ? [peer] : [], WishOrder = ["b", "a"] };
        // The second argument is true when peers or mayChoose is; Pick checks the requested target
        // against the choices built here.
        var choices = MultiWishRules.Choices(data, peers || mayChoose, requestOn, mayChoose);
        Assert.Equal((allowed, remote), MultiWishRules.Pick(data, choices, requested));
    }

    /// <summary>
    /// Each row gives the status, days from now to the earliest home release (or none), whether the
    /// release is confirmed, and the expected state.
    /// </summary>
    [Theory]
    [InlineData("released", -5, true, "available")]
    [InlineData("announced", 5, false, "waiting")]
    [InlineData("announced", -5, false, "released")]
    [InlineData("announced", null, false, "unknown")]
    public void ReleaseStateFollowsTheConfirmationThenTheEarliestHomeReleaseDate(string status, int? days, bool confirmed, string state)
    {
        // A fixed now keeps the dates in every row the same from run to run.
        var now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);
        // The && binds before ?:, so the fourth argument is null when days is null and now plus 40
        // days otherwise; with days 5 the earlier date lies ahead (waiting), with -5 it has passed
        // (released), and with no dates the state is unknown.
        Assert.Equal(state, WishRelease.Evaluate(new ReleaseFacts(status, null, days is null ? null : now.AddDays(days.Value), now.AddDays(40) is var p && days is null ? null : p, confirmed, "Radarr"), now));
    }

    /// <summary>
    /// Each row gives the wished quality, the video width and height, the colour transfer and
    /// whether it fits; the rows contrast 1920x800 with 1280x720 for 1080p and an HDR wish with and
    /// without the smpte2084 transfer.
    /// </summary>
    [Theory]
    [InlineData("1080p", 1920, 800, null, true)]
    [InlineData("1080p", 1280, 720, null, false)]
    [InlineData("4k", 3840, 1600, null, true)]
    [InlineData("4khdr", 3840, 2160, null, false)]
    [InlineData("4khdr", 3840, 2160, "smpte2084", true)]
    [InlineData("8k", 7680, 4320, "smpte2084", false)]
    public void AnArrivedVersionFitsTheWishedQuality(string quality, int width, int height, string? transfer, bool fits)
    {
        // Bit depth is 10 in every row, so only size and transfer vary.
        var video = new MediaBrowser.Model.Entities.MediaStream { Type = MediaBrowser.Model.Entities.MediaStreamType.Video, Width = width, Height = height, ColorTransfer = transfer, BitDepth = 10 };
        Assert.Equal(fits, WishDone.Fits(new WishItem { Quality = quality }, new MediaBrowser.Model.Dto.MediaSourceInfo { MediaStreams = [video] }));
    }

    [Fact]
    public async Task AWishForAPeerWaitsForTheTickAndIsRetriedLaterWhileThePeerIsAway()
    {
        // No request server here: the wish is only forwarded to a peer.
        await using var w = await World.StartAsync(connect: false);
        // Takes a free loopback port and closes it again, so nothing listens where peer b is said
        // to be.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Writes the peer straight into the multi-instance store as paired and online, with its
        // address already resolved to loopback and loopback allowed.
        MultiStore.Update(Paths(w), d =>
        {
            d.Enabled = true;
            d.InstanceId = "a";
            d.Instances.Add(new MultiInstance { Id = "b", Name = "B", Domain = "localhost", Port = port, Paired = true, AllowLoopback = true, Status = "online", Features = ["wishlist", "downloads"], ResolvedIps = ["127.0.0.1"], LastDnsOk = DateTime.UtcNow });
            return 0;
        });
        var (_, anna) = await w.Host.UserAsync("anna");
        // A wish aimed at b is accepted; one aimed at the unknown instance c is refused.
        await Wish(anna, new { Type = "Movie", Title = "The Matrix", Tmdb = "603", TargetInstance = "b" });
        Assert.Contains("darfst du nicht", await (await anna.PostAsJsonAsync(Root + "Wishlist/Seerr", new { Type = "Movie", Title = "Heat", TargetInstance = "c" })).Content.ReadAsStringAsync());

        // One tick of the forwarding service; its connection to the closed port fails.
        await ActivatorUtilities.CreateInstance<MultiWishService>(w.Host.Services).TickAsync(CancellationToken.None);
        var wish = WishlistStore.Read(Paths(w)).Items.Single();
        Assert.Equal("b", wish.TargetInstance);
        // No remote id and one try counted, with the retry scheduled about five minutes later,
        // which the test checks within a four-to-six minute window.
        Assert.Null(wish.RemoteId);
        Assert.Equal(1, wish.ForwardTries);
        Assert.InRange(wish.ForwardAfter!.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
    }
}
