/*
 * Drives a running test host over HTTP to check the plugin's web-facing behaviour, then calls its
 * static rules directly with table-driven rows. The helpers sign in as an app on its own device,
 * change the plugin configuration by reading its JSON, editing it and posting it back, and build a
 * movie library from empty files registered through LibraryManagerStandIn. Each integration test
 * starts its own host with await using, so the host's data and services are torn down at the end.
 * Some tests write the host's stores directly, or invoke a private method by reflection, to reach
 * states that would otherwise take a schedule or many HTTP steps.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.BetterJellyfin.Host;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Hosting;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>The web client's side: script injection, the main web routes, 404 page, client address, remote-control
/// guard, cinema intros, admin overview, uninstall.</summary>
public class WebTests
{
    /// <summary>
    /// The plugin's configuration route; ConfigureAsync reads and writes the whole object here.
    /// </summary>
    private const string ConfigUrl = "/Plugins/3cbe5e20-14dd-497b-b1d7-a705ea032093/Configuration";

    /// <summary>Signs in as an app (not the web client) on its own device.</summary>
    private static async Task<HttpClient> AppAsync(TestHost host, string device, string name = TestHost.AdminName, string password = TestHost.AdminPassword)
    {
        var client = new HttpClient { BaseAddress = host.Address };
        // The client name marks the sign-in as an app rather than the web client, which the
        // cinema-intro test relies on. The same string is reused for the header that carries the
        // token, so the device identity stays the same.
        var auth = $"MediaBrowser Client=\"Infuse\", Device=\"TV\", DeviceId=\"{device}\", Version=\"1\"";
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", auth);
        var token = (await client.PostJsonAsync("/Users/AuthenticateByName", new { Username = name, Pw = password }))["AccessToken"]!.GetValue<string>();
        // The header without a token must be removed before the one with the token is added, since
        // TryAddWithoutValidation would otherwise leave both values on every request.
        client.DefaultRequestHeaders.Remove("Authorization");
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", auth + $", Token=\"{token}\"");
        return client;
    }

    private static async Task ConfigureAsync(HttpClient admin, Action<JsonNode> change)
    {
        // The whole JSON is posted back after the edit, so fields the callback does not touch keep
        // their current values.
        var config = await admin.GetJsonAsync(ConfigUrl);
        change(config);
        (await admin.PostAsJsonAsync(ConfigUrl, config)).EnsureSuccessStatusCode();
    }

    /// <summary>A movie library of "Title (Year)/Title (Year).mp4" files, each trailer a "-trailer" file beside it.</summary>
    private static string Library(TestHost host, params string[] files)
    {
        // Every call registers the same media folder under the name Filme. The files are created
        // empty because only their paths and names matter to the library.
        var root = Path.Combine(host.DataPath, "media");
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), string.Empty);
        }

        // Blocks on the registration so the items exist by the time ItemOf looks them up by path.
        host.Services.GetRequiredService<LibraryManagerStandIn>().AddVirtualFolder("Filme", CollectionTypeOptions.movies,
            new LibraryOptions { PathInfos = [new MediaPathInfo(root)] }, false).GetAwaiter().GetResult();
        return root;
    }

    /// <summary>
    /// Resolves a file created by Library to its item id; the null-forgiving operator turns a
    /// missing item into an exception rather than a default id.
    /// </summary>
    private static Guid ItemOf(TestHost host, string root, string file)
        => host.Services.GetRequiredService<LibraryManagerStandIn>().FindByPath(Path.Combine(root, file), false)!.Id;

    [Fact]
    public async Task ScriptTagGoesInOnceAndTheBrowserGetsClientJsAndStyleCss()
    {
        // The data folder is chosen up front so that two hosts can start on it one after the
        // other.
        var data = Path.Combine(Path.GetTempPath(), "bj-test-" + Guid.NewGuid().ToString("N"));
        await using (var first = await TestHost.StartAsync(data))
        {
            // Keeps the folder when this first host is disposed. The second start then finds
            // index.html already patched and must not add the tag a second time.
            first.KeepData = true;
        }

        await using var host = await TestHost.StartAsync(data);
        var browser = new HttpClient { BaseAddress = host.Address };
        var html = await browser.GetStringAsync("/web/index.html");
        // Exactly one tag is expected, and it must come before main.js so the plugin script loads
        // ahead of the web client's own code.
        Assert.Single(Regex.Matches(html, Regex.Escape("<script src=\"../BetterJellyfin/client.js\"></script>")));
        Assert.True(html.IndexOf("client.js", StringComparison.Ordinal) < html.IndexOf("main.js", StringComparison.Ordinal));

        Assert.Contains("style.css", await browser.GetStringAsync("/BetterJellyfin/client.js"));
        var admin = await host.SignInAsync();
        await ConfigureAsync(admin, c =>
        {
            c["CustomCss"] = ".mine { color: red; }";
            c["DesignTheme"] = "poster";
            c["LayoutCardTitles"] = "Hide";
        });
        var css = await browser.GetStringAsync("/BetterJellyfin/style.css");
        // The default accent still appears after the theme change, next to the custom rule, the
        // poster theme's label and the rule that hides card titles.
        Assert.Contains("--bj-accent: #9b5de5;", css);
        Assert.Contains(".mine { color: red; }", css);
        Assert.Contains("Aufsatz: Plakate", css);
        Assert.Contains("display: none !important", css);
        // Ping answers an anonymous browser with 200.
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/BetterJellyfin/Ping")).StatusCode);
    }

    [Fact]
    public async Task WebRoutesServeTheImagesThePalettesAndTheUsersSettings()
    {
        await using var host = await TestHost.StartAsync();
        var browser = new HttpClient { BaseAddress = host.Address };
        var logo = await browser.GetAsync("/BetterJellyfin/Image/Logo");
        Assert.Equal("image/svg+xml", logo.Content.Headers.ContentType!.MediaType);
        Assert.Contains("#9b5de5", await logo.Content.ReadAsStringAsync());
        Assert.Equal("image/png", (await browser.GetAsync("/BetterJellyfin/Image/MailLogo")).Content.Headers.ContentType!.MediaType);
        // No background is configured yet, so the route answers 404 rather than an empty image.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("/BetterJellyfin/Image/Background")).StatusCode);

        var admin = await host.SignInAsync();
        // A data URL. The route takes the media type from its prefix and serves the decoded base64
        // payload as the body, which the next two asserts compare byte for byte.
        await ConfigureAsync(admin, c => c["BackgroundImageData"] = "data:image/jpeg;base64,/9j/4AAQ");
        var background = await browser.GetAsync("/BetterJellyfin/Image/Background");
        Assert.Equal("image/jpeg", background.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Convert.FromBase64String("/9j/4AAQ"), await background.Content.ReadAsByteArrayAsync());

        // Presets need a signed-in user. The admin call then expects the preset named Lila to
        // carry the same accent that the default logo uses.
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.GetAsync("/BetterJellyfin/ThemePresets")).StatusCode);
        var presets = (await admin.GetJsonAsync("/BetterJellyfin/ThemePresets")).AsArray();
        Assert.Equal("#9b5de5", presets.Single(p => p!["name"]!.GetValue<string>() == "Lila")!["colors"]!["AccentColor"]!.GetValue<string>());

        // Two posts, each with one section. The read-back holds both, which shows that a post
        // merges sections rather than replacing all settings.
        await admin.PostJsonAsync("/BetterJellyfin/UserSettings", new { cinema = new { bjCinema = "2" } });
        await admin.PostJsonAsync("/BetterJellyfin/UserSettings", new { remoteControl = new { mode = "none" } });
        var settings = await admin.GetJsonAsync("/BetterJellyfin/UserSettings");
        Assert.Equal("2", settings["cinema"]!["bjCinema"]!.GetValue<string>());
        Assert.Equal("none", settings["remoteControl"]!["mode"]!.GetValue<string>());
    }

    [Fact]
    public async Task UnknownPageGetsThe404PageInTheColoursAndAnApiCallThePlain404()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        // A custom accent, which the styled 404 page is expected to carry as its --a variable.
        await ConfigureAsync(admin, c => c["AccentColor"] = "#123456");

        var request = new HttpRequestMessage(HttpMethod.Get, "/no/such/page");
        // Only an anonymous page load that accepts HTML gets the styled page;
        // NotFoundPageOnlyForBrowserPageLoads checks that rule row by row.
        request.Headers.Accept.ParseAdd("text/html");
        var page = await new HttpClient { BaseAddress = host.Address }.SendAsync(request);
        Assert.Equal(HttpStatusCode.NotFound, page.StatusCode);
        var text = await page.Content.ReadAsStringAsync();
        Assert.Contains("Seite nicht gefunden", text);
        Assert.Contains("--a:#123456", text);

        // The admin client sends an Authorization header, so the same path gets the plain 404
        // without the page text.
        var api = await admin.GetAsync("/no/such/page");
        Assert.Equal(HttpStatusCode.NotFound, api.StatusCode);
        Assert.DoesNotContain("Seite nicht gefunden", await api.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ClientAddressComesFromTheHeadersOnlyBehindATrustedProxy()
    {
        await using var host = await TestHost.StartAsync();
        var paths = host.Services.GetRequiredService<IApplicationPaths>();
        var admin = await host.SignInAsync();
        // Signs in on a fresh device with one forwarding header, then reads back the address the
        // server recorded for that session, found by its unique device id.
        async Task<string> SignedInFrom(string header, string value)
        {
            var device = Guid.NewGuid().ToString("N");
            var client = host.Anonymous(device);
            client.DefaultRequestHeaders.Add(header, value);
            await client.PostJsonAsync("/Users/AuthenticateByName", new { Username = TestHost.AdminName, Pw = TestHost.AdminPassword });
            var sessions = (await admin.GetJsonAsync("/Sessions")).AsArray();
            return sessions.Single(s => s!["DeviceId"]!.GetValue<string>() == device)!["RemoteEndPoint"]!.GetValue<string>();
        }

        try
        {
            // Loopback is trusted, so each of the three header styles sets the session address:
            // X-Forwarded-For, the for= field of Forwarded, and X-Real-IP.
            TrustedProxyStore.Save(paths, ["127.0.0.1"]);
            Assert.Equal("203.0.113.7", await SignedInFrom("X-Forwarded-For", "203.0.113.7"));
            Assert.Equal("203.0.113.8", await SignedInFrom("Forwarded", "for=203.0.113.8;proto=https"));
            Assert.Equal("203.0.113.9", await SignedInFrom("X-Real-IP", "203.0.113.9"));
            // With only the 10/8 range trusted, the loopback peer is not a proxy. The header is
            // ignored and the session shows the peer's own address.
            TrustedProxyStore.Save(paths, ["10.0.0.0/8"]);
            Assert.Equal("127.0.0.1", await SignedInFrom("X-Forwarded-For", "203.0.113.7"));
        }
        finally
        {
            // Runs even when an assertion fails, so the stored proxy list is always left empty.
            TrustedProxyStore.Save(paths, []);
        }
    }

    [Fact]
    public async Task RemoteControlFollowsOwnershipAndTheUsersRule()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        // UserAsync also gives bob a session on device-bob, found below as the target; the phone
        // and the tablet are two more of his sessions.
        var (_, bob) = await host.UserAsync("bob");
        var phone = await host.SignInAsync("bob", "user-pw", "bob-phone");
        var tablet = await host.SignInAsync("bob", "user-pw", "bob-tablet");
        var sessions = (await admin.GetJsonAsync("/Sessions")).AsArray();
        var tv = sessions.Single(s => s!["DeviceId"]!.GetValue<string>() == "device-bob")!["Id"]!.GetValue<string>();
        var play = $"/Sessions/{tv}/Playing?playCommand=PlayNow";

        // The admin may not control another user's session, and the 403 body says why. bob's own
        // phone may.
        var refused = await admin.PostAsync(play, null);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("anderen Benutzer", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await phone.PostAsync(play, null)).StatusCode);

        // With bob's rule set to none his phone is refused, but bob's own session may still send a
        // command to itself.
        await bob.PostJsonAsync("/BetterJellyfin/UserSettings", new { remoteControl = new { mode = "none" } });
        var off = await phone.PostAsync($"/Sessions/{tv}/Message", null);
        Assert.Equal(HttpStatusCode.Forbidden, off.StatusCode);
        Assert.Contains("ausgeschaltet", await off.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await bob.PostAsync($"/Sessions/{tv}/System/Stop", null)).StatusCode);

        // Selected mode allows only the listed device ids: the phone passes and the tablet is
        // refused, and the mode is kept in the settings.
        await bob.PostJsonAsync("/BetterJellyfin/UserSettings", new { remoteControl = new { mode = "selected", devices = new[] { "bob-phone" } } });
        Assert.Equal(HttpStatusCode.NoContent, (await phone.PostAsync($"/Sessions/{tv}/Command", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await tablet.PostAsync($"/Sessions/{tv}/Viewing", null)).StatusCode);
        Assert.Equal("selected", (await bob.GetJsonAsync("/BetterJellyfin/UserSettings"))["remoteControl"]!["mode"]!.GetValue<string>());

        // The filter is expected to return only the admin's own sessions. The unfiltered list
        // still shows all four: the admin's, device-bob, the phone and the tablet.
        var controllable = (await admin.GetJsonAsync("/Sessions?controllableByUserId=x")).AsArray();
        Assert.NotEmpty(controllable);
        Assert.All(controllable, s => Assert.Equal(TestHost.AdminName, s!["UserName"]!.GetValue<string>()));
        Assert.Equal(4, (await admin.GetJsonAsync("/Sessions")).AsArray().Count);
    }

    [Fact]
    public async Task CinemaIntrosForAnAppComeFromTheUsersSettings()
    {
        await using var host = await TestHost.StartAsync();
        // Alpha and Beta get trailer files beside them. Gamma, the film to be played, has none.
        // Spot and Klang are plain items, used below as the ad and the sound trailer.
        var root = Library(host, "Alpha (2020)/Alpha (2020).mp4", "Alpha (2020)/Alpha (2020)-trailer.mp4",
            "Beta (2021)/Beta (2021).mp4", "Beta (2021)/Beta (2021)-trailer.mp4", "Gamma (2019)/Gamma (2019).mp4",
            "Spot (2000)/Spot (2000).mp4", "Klang (2000)/Klang (2000).mp4");
        var admin = await host.SignInAsync();
        await ConfigureAsync(admin, c =>
        {
            c["CinemaAdIds"] = ItemOf(host, root, "Spot (2000)/Spot (2000).mp4").ToString();
            c["CinemaSoundTrailerIds"] = ItemOf(host, root, "Klang (2000)/Klang (2000).mp4").ToString();
            // Every built-in sound trailer is switched off, so Klang is the only sound trailer
            // left to choose.
            c["CinemaBuiltinSoundOff"] = string.Join(',', Configuration.PluginConfiguration.BuiltinSoundTrailers.Select(t => t.Id));
        });
        // The admin's own cinema settings: two trailers picked by recency, an ad on every start,
        // and sound trailers for apps as well.
        await admin.PostJsonAsync("/BetterJellyfin/UserSettings", new
        {
            cinema = new { bjCinema = "2", bjCinemaPick = "recent", bjCinemaAds = "1", bjCinemaAdsEvery = "1", bjCinemaSoundApps = "true" },
        });
        var gamma = ItemOf(host, root, "Gamma (2019)/Gamma (2019).mp4");

        var app = await AppAsync(host, "living-room");
        // The same user asks from an app device. The intros are expected as two trailers, then the
        // ad, then the sound trailer.
        var intros = (await app.GetJsonAsync($"/Items/{gamma}/Intros"))["Items"]!.AsArray().Select(i => i!["Name"]!.GetValue<string>()).ToList();
        // The two trailers come in no fixed order, so they are sorted before the comparison while
        // the tail keeps its order.
        Assert.Equal(["Alpha – Trailer", "Beta – Trailer", "Spot", "Klang"], intros.Take(2).Order().Concat(intros.Skip(2)));
        // The admin's own sign-in, which is not the app, gets no intros for the same film.
        Assert.Equal(0, (await admin.GetJsonAsync($"/Items/{gamma}/Intros"))["TotalRecordCount"]!.GetValue<int>());
    }

    /// <summary>A storage history in which the library's drive filled by a tenth of its free space a day.</summary>
    private static string FillingDrive(TestHost host, string root)
    {
        // Only ready drives with a size are considered, and MountOf picks the one that holds the
        // library root.
        var drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.TotalSize > 0).ToList();
        var mount = AdminOverview.MountOf(root, drives.Select(d => d.Name))!;
        var drive = drives.First(d => d.Name == mount);
        var used = drive.TotalSize - drive.AvailableFreeSpace;
        // The sample from ten days ago records used minus free, so the drive has grown by its
        // current free space over ten days. For example, used 500 and free 100 give a sample of
        // 400, growth of 10 a day, and 100 / 10 = 10 days left, which the overview test accepts
        // between 8 and 12.
        var sample = new StorageSample(DateTime.UtcNow.AddDays(-10), new() { [mount] = used - drive.AvailableFreeSpace });
        // Written straight into the history file that the overview reads, replacing any samples
        // the host has kept.
        File.WriteAllText(Path.Combine(host.DataPath, "data", "betterjellyfin-storage.json"), System.Text.Json.JsonSerializer.Serialize(new[] { sample }));
        return mount;
    }

    [Fact]
    public async Task AdminOverviewShowsWishesIssuesPlaybackAndStorageAndTheWatcherPushesLowStorage()
    {
        await using var host = await TestHost.StartAsync();
        var paths = host.Services.GetRequiredService<IApplicationPaths>();
        var root = Library(host, "Alpha (2020)/Alpha (2020).mp4");
        var mount = FillingDrive(host, root);
        // One open wish and one issue are seeded straight into their stores; the callbacks' return
        // value of 0 plays no part here.
        WishlistStore.Update(paths, d => { d.Items.Add(new WishItem { Title = "Dune", Year = 2021, UserName = "bob", Status = "open" }); return 0; });
        WishIssueStore.Update(paths, l => { l.Add(new WishIssue { Title = "Alpha", Kind = "audio", UserName = "bob" }); return 0; });
        var (push, address) = await StandIns.StartAsync("push");
        await using var _ = push;
        // A webhook channel pointing at the receiver, which lists what it got under /received.
        PushStore.Write(paths, [new PushChannel { Kind = "webhook", Name = "hook", Url = address + "hook" }]);

        // A transcoded playback from an app, followed by a stream request with two transcode
        // reasons, gives the overview one session to report.
        var alpha = ItemOf(host, root, "Alpha (2020)/Alpha (2020).mp4");
        var app = await AppAsync(host, "living-room");
        (await app.PostAsJsonAsync("/Sessions/Playing", new { ItemId = alpha, PositionTicks = 0, PlayMethod = "Transcode" })).EnsureSuccessStatusCode();
        (await app.GetAsync($"/Videos/{alpha}/stream?deviceId=living-room&transcodeReasons=VideoCodecNotSupported,AudioCodecNotSupported")).EnsureSuccessStatusCode();

        var admin = await host.SignInAsync();
        var overview = await admin.GetJsonAsync("/BetterJellyfin/Admin/Overview");
        // Wishes show as "Title (Year)". The reasons are expected as German labels in the order
        // they were sent.
        Assert.Equal("Dune (2021)", overview["wishes"]!["oldest"]![0]!["title"]!.GetValue<string>());
        Assert.Equal(1, overview["issues"]!["open"]!.GetValue<int>());
        var playing = overview["playing"]!.AsArray().Single()!;
        Assert.Equal("Alpha", playing["title"]!.GetValue<string>());
        Assert.Equal(["Video-Codec", "Audio-Codec"], playing["reasons"]!.AsArray().Select(r => r!.GetValue<string>()));
        var disk = overview["storage"]!.AsArray().Single()!;
        Assert.Equal(mount, disk["mount"]!.GetValue<string>());
        // A range, because the drive's real usage can change between writing the sample and
        // reading the overview.
        Assert.InRange(disk["daysLeft"]!.GetValue<double>(), 8, 12);
        // A non-admin is refused the overview.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await host.UserAsync("bob")).Client.GetAsync("/BetterJellyfin/Admin/Overview")).StatusCode);

        var watcher = host.Services.GetServices<IHostedService>().OfType<StorageWatcher>().Single();
        // Check is private, so it is invoked by reflection instead of waiting for the hosted
        // service's own schedule.
        typeof(StorageWatcher).GetMethod("Check", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(watcher, null);
        var sent = new HttpClient { BaseAddress = address };
        JsonArray received = [];
        // Delivery is asynchronous. The loop polls every 100 ms and gives up after 50 tries, about
        // five seconds, leaving Single to fail if nothing came.
        for (var i = 0; i < 50 && received.Count == 0; i++)
        {
            await Task.Delay(100);
            received = (await sent.GetJsonAsync("/received")).AsArray();
        }

        // The low-storage message names the library together with its mount.
        Assert.Contains("Filme (" + mount + ")", received.Single()!["body"]!.GetValue<string>());
    }

    [Fact]
    public async Task UninstallRemovesTheTagTheMirrorLibraryAndThePluginsData()
    {
        await using var host = await TestHost.StartAsync();
        var paths = host.Services.GetRequiredService<IApplicationPaths>();
        // A folder under the plugin's mirror root, registered as a library, gives uninstall a
        // mirror folder and a library to clean up.
        var mirror = Path.Combine(MultiCatalogStore.DefaultMirrorRoot(paths), "peer");
        Directory.CreateDirectory(mirror);
        await host.Services.GetRequiredService<LibraryManagerStandIn>().AddVirtualFolder("Geteilt", CollectionTypeOptions.movies,
            new LibraryOptions { PathInfos = [new MediaPathInfo(mirror)] }, false);
        var admin = await host.SignInAsync();
        // Saving a user setting makes the plugin write data, which uninstall is then expected to
        // delete along with the tag.
        await admin.PostJsonAsync("/BetterJellyfin/UserSettings", new { cinema = new { bjCinema = "1" } });
        Assert.Contains("client.js", File.ReadAllText(Path.Combine(paths.WebPath, "index.html")));

        // A non-admin may not uninstall. The admin's DELETE returns 204, and the checks after it
        // read the disk and the library list directly.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await host.UserAsync("bob")).Client.DeleteAsync("/Plugins/3cbe5e20-14dd-497b-b1d7-a705ea032093")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/Plugins/3cbe5e20-14dd-497b-b1d7-a705ea032093")).StatusCode);
        Assert.DoesNotContain("client.js", File.ReadAllText(Path.Combine(paths.WebPath, "index.html")));
        Assert.Empty(host.Services.GetRequiredService<LibraryManagerStandIn>().GetVirtualFolders());
        Assert.False(Directory.Exists(MultiCatalogStore.DefaultMirrorRoot(paths)));
        Assert.False(Directory.Exists(Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin")));
        Assert.False(File.Exists(Path.Combine(paths.PluginConfigurationsPath, "Jellyfin.Plugin.BetterJellyfin.xml")));
        // The server restarts after an uninstall, and the new process starts with the flag down.
        typeof(Uninstaller).GetProperty(nameof(Uninstaller.Running))!.SetValue(null, false);
    }

    /// <summary>
    /// Each row holds the chosen pacing, the allowed list and the expected result. A choice in the
    /// list is kept. A choice outside it falls back to the first entry, with the spaces trimmed. No
    /// choice with an empty list gives 1.
    /// </summary>
    [Theory]
    [InlineData("3", "1,3,day", "3")]
    [InlineData("2", "1, 3", "1")]
    [InlineData(null, "", "1")]
    [InlineData("day", "weekly", "day")]
    public void AdPacingKeepsAnAllowedChoiceElseTheFirstAllowed(string? chosen, string allowed, string effective)
        => Assert.Equal(effective, AdPacing.Effective(chosen, allowed));

    [Fact]
    public void AdPacingPlaysEveryThirdStartAndRepeatsItsAnswerWithinAMinute()
    {
        var user = Guid.NewGuid();
        var start = new DateTime(2026, 1, 1, 20, 0, 0);
        // Four starts five minutes apart with pacing 3: the ad plays on the first and the fourth.
        var answers = Enumerable.Range(0, 4).Select(i => AdPacing.Decide(user, "3", start.AddMinutes(5 * i))).ToList();
        Assert.Equal([true, false, false, true], answers);
        // Half a minute after the fourth start is within a minute of it, so the same answer is
        // repeated. Counting it as a new start would have said false.
        Assert.True(AdPacing.Decide(user, "3", start.AddMinutes(15.5)));
    }

    [Fact]
    public void TrailerRankingPrefersSharedGenresAndNearYears()
    {
        var movie = new MediaBrowser.Controller.Entities.Movies.Movie { Genres = ["Action", "Drama"], ProductionYear = 2020 };
        var near = new MediaBrowser.Controller.Entities.Movies.Movie { Genres = ["Action"], ProductionYear = 2021 };
        var far = new MediaBrowser.Controller.Entities.Movies.Movie { Genres = ["Comedy"], ProductionYear = 1980 };
        // near shares one genre and is one year off. far shares no genre and is forty years off,
        // which scores nothing.
        Assert.Equal(5, TrailerRanking.Score(movie, near).Total);
        Assert.Equal(0, TrailerRanking.Score(movie, far).Total);
    }

    /// <summary>
    /// Rows: peer, forwarded chain, expected address and source, with loopback and 10/8 trusted.
    /// Reading from the right, a trusted 10/8 hop is skipped and the next entry is the client. When
    /// every entry is trusted, the leftmost is taken. An unparsable chain gives no address. An
    /// untrusted peer is used directly and the header is ignored.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", "203.0.113.7, 10.0.0.5", "203.0.113.7", "x-forwarded-for")]
    [InlineData("127.0.0.1", "10.0.0.5", "10.0.0.5", "x-forwarded-for")]
    [InlineData("127.0.0.1", "nonsense", null, "invalid")]
    [InlineData("192.0.2.1", "203.0.113.7", "192.0.2.1", "direct")]
    public void ClientAddressWalksTheChainFromTheRightPastTrustedProxies(string peer, string forwardedFor, string? ip, string source)
    {
        // OfType keeps only the entries that parsed to a MultiIpNet.
        var trusted = new[] { "127.0.0.1", "10.0.0.0/8" }.Select(MultiIpNet.Parse).OfType<MultiIpNet>().ToList();
        // The two null arguments are the other header inputs, left empty so that only the
        // forwarded chain counts.
        var result = ClientIpResolver.Resolve(IPAddress.Parse(peer), forwardedFor, null, null, trusted);
        Assert.Equal(ip, result.Ip?.ToString());
        Assert.Equal(source, result.Source);
    }

    /// <summary>
    /// Only a GET or HEAD that accepts HTML, from a plain or navigate fetch and without an
    /// Authorization header, gets the page. A POST, a JSON accept, a cors fetch or a signed-in call
    /// all fall back to the plain 404.
    /// </summary>
    [Theory]
    [InlineData("GET", "text/html", "", false, true)]
    [InlineData("HEAD", "text/html", "navigate", false, true)]
    [InlineData("POST", "text/html", "", false, false)]
    [InlineData("GET", "application/json", "", false, false)]
    [InlineData("GET", "text/html", "cors", false, false)]
    [InlineData("GET", "text/html", "", true, false)]
    public void NotFoundPageOnlyForBrowserPageLoads(string method, string accept, string mode, bool auth, bool applies)
        => Assert.Equal(applies, NotFoundPage.Applies(method, accept, mode, auth));

    /// <summary>
    /// The base URL is trimmed and wrapped in slashes before web/. A value containing a quote is
    /// not used and, like null, gives the root link.
    /// </summary>
    [Theory]
    [InlineData(" /jf/ ", "/jf/web/")]
    [InlineData("x\"onload=", "/web/")]
    [InlineData(null, "/web/")]
    public void NotFoundPageLinksHomeUnderTheBaseUrl(string? baseUrl, string link)
        => Assert.Equal(link, NotFoundPage.HomeLink(baseUrl));

    /// <summary>
    /// Rows: the tag goes just before the first script. Without a script it goes before the closing
    /// head tag, matched regardless of case. Without a head it goes before the closing body tag.
    /// The marker comment shows where it landed.
    /// </summary>
    [Theory]
    [InlineData("<html><head><title>t</title><script src=a.js></script></head></html>", "<title>t</title><!-- BetterJellyfin -->")]
    [InlineData("<HTML><HEAD></HEAD><body></body></HTML>", "<HEAD><!-- BetterJellyfin -->")]
    [InlineData("<body>x</body>", "x<!-- BetterJellyfin -->")]
    public void ScriptTagGoesBeforeTheFirstScriptElseTheHeadsOrBodysEnd(string html, string expected)
    {
        var web = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(web, "index.html"), html);
        // The second Apply returns false because the tag is already there.
        Assert.True(IndexHtmlPatcher.Apply(web));
        Assert.False(IndexHtmlPatcher.Apply(web));
        Assert.Contains(expected, File.ReadAllText(Path.Combine(web, "index.html")));
        IndexHtmlPatcher.Remove(web);
        // Remove must give back exactly the original text.
        Assert.Equal(html, File.ReadAllText(Path.Combine(web, "index.html")));
        Directory.Delete(web, true);
    }

    /// <summary>
    /// The samples are ten days apart. Growth from 100 to 130 is 3 a day, so 60 free lasts 60 / 3 =
    /// 20 days. A shrinking or flat history yields null.
    /// </summary>
    [Theory]
    [InlineData(100L, 130L, 60L, 20d)]
    [InlineData(130L, 100L, 60L, null)]
    [InlineData(100L, 100L, 60L, null)]
    public void DaysLeftFollowsTheGrowthOfTheLastMonth(long before, long after, long free, double? days)
    {
        var now = new DateTime(2026, 12, 15);
        var samples = new[] { new StorageSample(now.AddDays(-10), new() { ["/"] = before }), new StorageSample(now, new() { ["/"] = after }) };
        Assert.Equal(days, AdminOverview.DaysLeft(samples, "/", free, now));
    }

    [Fact]
    public void StyleSheetDropsTheAdminRulesForLeanDevicesAndFollowsTheClientsThemeWhenNative()
    {
        // The custom CSS holds a general card rule and a rule for the admin page.
        var config = new Configuration.PluginConfiguration { CustomCss = ".card { color: #ffffff; } #BetterJellyfinConfigPage .x { color: #fff; }" };
        Assert.Contains("#BetterJellyfinConfigPage", Api.WebController.Css(config, "Mozilla/5.0 (X11; Linux x86_64)"));
        // A desktop agent keeps the admin-page rule; a smart-TV agent gets the sheet without it.
        Assert.DoesNotContain("#BetterJellyfinConfigPage", Api.WebController.Css(config, "Mozilla/5.0 (Linux; Android 12; SMART-TV)"));
        config.NativeDesign = true;
        // Native design puts the theme variables first and rewrites the literal white in the card
        // rule to the foreground variable. A null agent is accepted.
        var native = Api.WebController.Css(config, null);
        Assert.StartsWith(NativeTheme.Variables, native);
        Assert.Contains(".card { color:var(--bj-fg); }", native);
    }
}
