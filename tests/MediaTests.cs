/*
 * Tests the plugin's media center end to end. A Jellyfin test host is started and signed in as
 * admin, and local Radarr, Sonarr, Lidarr, Prowlarr and SABnzbd servers are started through
 * StandIns. Those servers are seeded through their /catalog and API routes, registered with the
 * plugin, and then driven through the plugin's /BetterJellyfin/ routes. StandInAsync, Catalog, Arr
 * and CenterAsync build this shared setup, and each test disposes its own host and servers with
 * await using. The last theories call static checks directly, without a host. Assertions read JSON
 * property names, casing and German message texts exactly as the plugin returns them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Api;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Jellyfin.Plugin.BetterJellyfin.Services.Media;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Media management and downloads through the example host and the Radarr, Sonarr, Lidarr,
/// Prowlarr and SABnzbd stand-ins.</summary>
[Collection("media")]
public sealed class MediaTests
{
    /// <summary>
    /// Prefix for every plugin route; relative paths such as "Arr/radarr" are appended to it.
    /// </summary>
    private const string Base = "/BetterJellyfin/";

    /// <summary>
    /// Returns the started app, which the caller must dispose, and its address with the trailing
    /// slash trimmed so that paths like "/api/v3/queue" can be appended without producing a double
    /// slash.
    /// </summary>
    private static async Task<(WebApplication App, string Url)> StandInAsync(string name)
    {
        var (app, address) = await StandIns.StartAsync(name);
        return (app, address.ToString().TrimEnd('/'));
    }

    /// <summary>
    /// EnsureSuccessStatusCode makes a rejected seed fail here, instead of surfacing later as an
    /// empty lookup or board.
    /// </summary>
    private static async Task Catalog(string url, object entries)
        => (await new HttpClient().PostAsJsonAsync(url + "/catalog", entries)).EnsureSuccessStatusCode();

    /// <summary>
    /// Talks to a server's own API, bypassing the plugin: a GET when body is null, otherwise a JSON
    /// POST, with the response parsed through JsonAsync.
    /// </summary>
    private static async Task<JsonNode> Arr(string url, string key, string path, object? body = null)
    {
        using var client = new HttpClient();
        // The servers check this header, so the key given here must match the key the server was
        // started with, such as "radarr-key".
        client.DefaultRequestHeaders.Add("X-Api-Key", key);
        return await (body is null ? await client.GetAsync(url + path) : await client.PostAsJsonAsync(url + path, body)).JsonAsync();
    }

    /// <summary>A switched-on center with one Radarr that knows "The Matrix" and has an indexer.</summary>
    private static async Task<(TestHost Host, HttpClient Admin, string Radarr, string Id)> CenterAsync(WebApplication[] keep)
    {
        var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        var (app, radarr) = await StandInAsync("radarr");
        // The Radarr app leaves through keep[0] rather than the returned tuple, and every caller
        // disposes keep[0] with await using.
        keep[0] = app;
        await Catalog(radarr, new[] { new { tmdbId = 603, title = "The Matrix", year = 1999, status = "released" } });
        // The indexer is what lets the later release searches and grabs find something; the
        // monitor-task test registers none and expects its first search to find nothing.
        await Arr(radarr, "radarr-key", "/api/v3/indexer", new { name = "Geek", enableInteractiveSearch = true });
        // The returned id names this Radarr instance in later routes such as
        // Media/tools/test/radarr/{id}.
        var id = (await admin.PostJsonAsync(Base + "Arr/radarr", new { Name = "Filme", Url = radarr, ApiKey = "radarr-key" }))["id"]!.GetValue<string>();
        // Switches the media center on; the ok flag confirms the settings passed the checks that
        // SettingsCheck exercises below.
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
        // The discards exist only so that both servers are disposed when the method ends.
        await using var _ = sonarrApp;
        await using var __ = sabApp;

        // The URL is sent with a trailing slash, while the listing below expects it without one,
        // so the stored address has been normalised as in the CleanUrl theory.
        var id = (await admin.PostJsonAsync(Base + "Arr/sonarr", new { Name = "Serien", Url = sonarr + "/", ApiKey = "sonarr-key" }))["id"]!.GetValue<string>();
        var listed = (await admin.GetJsonAsync(Base + "Arr"))["sonarr"]![0]!;
        Assert.Equal(sonarr, listed["url"]!.GetValue<string>());
        Assert.True(listed["hasKey"]!.GetValue<bool>());
        // The key must not appear in plain text in arr.json; the listing reveals only the hasKey
        // flag.
        var file = await File.ReadAllTextAsync(Path.Combine(host.DataPath, "plugins", "configurations", "BetterJellyfin", "arr.json"));
        Assert.DoesNotContain("sonarr-key", file);
        Assert.True((await admin.PostJsonAsync(Base + $"Arr/sonarr/{id}/Test"))["ok"]!.GetValue<bool>());
        await Catalog(sonarr, new[] { new { tvdbId = 81189, title = "Breaking Bad", year = 2008 } });
        // Lookup items use PascalCase names such as "Title", unlike the camelCase "id" and "ok"
        // elsewhere, so the casing in these paths matters.
        Assert.Equal("Breaking Bad", (await admin.GetJsonAsync(Base + $"Arr/sonarr/{id}/Lookup?term=breaking"))["items"]![0]!["Title"]!.GetValue<string>());
        Assert.Equal("warning", (await admin.GetJsonAsync(Base + $"Arr/sonarr/{id}/Health"))["items"]![0]!["Level"]!.GetValue<string>());

        // An edit without a key keeps the stored one; a wrong key is named as such.
        await admin.PostJsonAsync(Base + "Arr/sonarr", new { Id = id, Name = "TV", Url = sonarr, ApiKey = "" });
        Assert.True((await admin.PostJsonAsync(Base + $"Arr/sonarr/{id}/Test"))["ok"]!.GetValue<bool>());
        // This edit also omits Name; only the key is wrong, which the next Test call must report.
        await admin.PostJsonAsync(Base + "Arr/sonarr", new { Id = id, Url = sonarr, ApiKey = "wrong" });
        Assert.Contains("API-Schlüssel", (await admin.PostJsonAsync(Base + $"Arr/sonarr/{id}/Test"))["message"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync(Base + $"Arr/sonarr/{id}")).StatusCode);
        // After the delete, the sonarr list is present but empty rather than missing.
        Assert.Empty((await admin.GetJsonAsync(Base + "Arr"))["sonarr"]!.AsArray());

        // SABnzbd servers are keyed by the name in the route ("main") rather than by a generated
        // id.
        await admin.PostJsonAsync(Base + "Sabnzbd/main", new { Url = sab, ApiKey = "sabnzbd-key" });
        var test = await admin.PostJsonAsync(Base + "Sabnzbd/main/Test");
        Assert.Equal("4.3.2", test["version"]!.GetValue<string>());
        Assert.DoesNotContain("sabnzbd-key", await File.ReadAllTextAsync(Path.Combine(host.DataPath, "plugins", "configurations", "BetterJellyfin", "sabnzbd.json")));
        using var http = new HttpClient();
        // Queues A and then B directly on the SABnzbd API, so B takes queue slot 1.
        foreach (var name in new[] { "A", "B" })
            await http.GetAsync(sab + $"/api?mode=addurl&name=http://x/{name}.nzb&nzbname={name}&apikey=sabnzbd-key&output=json");
        var last = (await http.GetFromJsonAsync<JsonNode>(sab + "/api?mode=queue&apikey=sabnzbd-key&output=json"))!["queue"]!["slots"]![1]!["nzo_id"]!.GetValue<string>();
        // Moves B to the top through the plugin; the next line confirms that B now occupies slot
        // 0.
        Assert.True((await admin.PostJsonAsync(Base + "Sabnzbd/Move", new { Instance = "main", Id = last, Direction = "top" }))["ok"]!.GetValue<bool>());
        Assert.Equal("B", (await http.GetFromJsonAsync<JsonNode>(sab + "/api?mode=queue&apikey=sabnzbd-key&output=json"))!["queue"]!["slots"]![0]!["filename"]!.GetValue<string>());
        await admin.DeleteAsync(Base + "Sabnzbd/main");
        // The same name is used for the delete, after which the servers array is empty.
        Assert.Empty((await admin.GetJsonAsync(Base + "Sabnzbd"))["servers"]!.AsArray());
    }

    /// <summary>
    /// Surrounding spaces and the trailing slash are removed while a path is kept; a non-http
    /// scheme, a missing scheme or null each yield an empty string.
    /// </summary>
    [Theory]
    [InlineData(" http://nas:7878/ ", "http://nas:7878")]
    [InlineData("https://nas/radarr", "https://nas/radarr")]
    [InlineData("ftp://nas", "")]
    [InlineData("nas:7878", "")]
    [InlineData(null, "")]
    public void CleanUrl_AcceptsOnlyHttpAddresses(string? url, string expected)
        => Assert.Equal(expected, ArrController.CleanUrl(url, "radarr"));

    [Fact]
    public async Task MediaManagement_SwitchSettingsServicesProwlarrAndTest()
    {
        // A one-slot array receives the Radarr app from CenterAsync.
        var keep = new WebApplication[1];
        var (host, admin, radarr, id) = await CenterAsync(keep);
        await using var _ = host;
        await using var __ = keep[0];
        var (prowlarrApp, prowlarr) = await StandInAsync("prowlarr");
        await using var ___ = prowlarrApp;
        // One enabled indexer and one application give the Prowlarr test its "1 von 1 Indexern
        // aktiv" detail.
        await Arr(prowlarr, "prowlarr-key", "/api/v1/indexer", new { name = "Geek", enable = true });
        await Arr(prowlarr, "prowlarr-key", "/api/v1/applications", new { name = "Radarr" });

        Assert.True((await admin.GetJsonAsync(Base + "Media/State"))["enabled"]!.GetValue<bool>());
        // 5 seconds is below the 10 to 600 second range checked by MediaStore.Check, so ok is
        // false.
        var bad = await admin.PostJsonAsync(Base + "Media/Settings", new { pollOpenSeconds = 5 });
        Assert.False(bad["ok"]!.GetValue<bool>());
        // 30 minutes lies within the 1 to 120 range, and reading the settings back returns exactly
        // 30.
        await admin.PostJsonAsync(Base + "Media/Settings", new { pollIdleMinutes = 30 });
        Assert.Equal(30, (await admin.GetJsonAsync(Base + "Media/Settings"))["pollIdleMinutes"]!.GetValue<int>());

        var pid = (await admin.PostJsonAsync(Base + "Media/Prowlarr", new { Name = "Indexer", Url = prowlarr, ApiKey = "prowlarr-key" }))["id"]!.GetValue<string>();
        var services = (await admin.GetJsonAsync(Base + "Media/Services"))["services"]!.AsArray();
        // Services are listed with the Radarr server first and Prowlarr second, each keyed as
        // "kind:id".
        Assert.Equal(new[] { "radarr:" + id, "prowlarr:" + pid }, services.Select(s => s!["key"]!.GetValue<string>()));
        Assert.True(services.All(s => s!["configured"]!.GetValue<bool>()));

        var tested = await admin.PostJsonAsync(Base + $"Media/tools/test/prowlarr/{pid}");
        Assert.True(tested["ok"]!.GetValue<bool>(), tested.ToJsonString());
        Assert.Contains("1 von 1 Indexern aktiv", tested["details"]![0]!.GetValue<string>());
        tested = await admin.PostJsonAsync(Base + $"Media/tools/test/radarr/{id}");
        // The root folder detail reports 50 GB free, the same figure that the search options
        // return as freeGb.
        Assert.Contains("Stammordner /data/movie · 50 GB frei", tested["details"]!.AsArray().Select(d => d!.GetValue<string>()));

        // Toggling a server off removes it from the Services list altogether, rather than only
        // marking it.
        await admin.PostJsonAsync(Base + $"Media/Services/radarr/{id}/Toggle", new { on = false });
        services = (await admin.GetJsonAsync(Base + "Media/Services"))["services"]!.AsArray();
        Assert.DoesNotContain(services, s => s!["kind"]!.GetValue<string>() == "radarr");
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync(Base + $"Media/Prowlarr/{pid}")).StatusCode);
        // A second delete of the same id returns NotFound, so the status shows whether anything
        // was removed.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync(Base + $"Media/Prowlarr/{pid}")).StatusCode);
        var log = (await admin.GetJsonAsync(Base + "Media/Activity"))["items"]!.AsArray();
        // The activity log is newest first: item 0 is the Prowlarr removal just made.
        Assert.Equal("Prowlarr entfernt", log[0]!["result"]!.GetValue<string>());

        // The switch off: the monitor answers nothing but that.
        await admin.PostJsonAsync(Base + "Media/Settings", new { enabled = false });
        Assert.False((await admin.GetJsonAsync(Base + "Media/Monitor"))["enabled"]!.GetValue<bool>());
    }

    [Fact]
    public async Task ReleaseMonitor_AddHoldCheckDelete()
    {
        var keep = new WebApplication[1];
        var (host, admin, radarr, id) = await CenterAsync(keep);
        await using var _ = host;
        await using var __ = keep[0];
        // The film is added directly in Radarr; its numeric id ties the monitor entry to that
        // film.
        var movie = await Arr(radarr, "radarr-key", "/api/v3/movie", new { tmdbId = 603, title = "The Matrix", year = 1999, status = "released", monitored = true });
        var arrId = movie["id"]!.GetValue<int>();

        var added = await admin.PostJsonAsync(Base + "Media/Monitor", new { App = "radarr", Id = arrId, Type = "movie", Title = "The Matrix", Year = 1999, Tmdb = "603" });
        var entry = added["id"]!.GetValue<string>();
        // A second add for the same Radarr id returns an "already" message instead of creating a
        // second entry.
        Assert.Contains("schon", (await admin.PostJsonAsync(Base + "Media/Monitor", new { App = "radarr", Id = arrId, Type = "movie", Title = "The Matrix" }))["message"]!.GetValue<string>());

        // The first search (started with the entry) and the check find one acceptable release, and
        // Radarr grabs it once.
        Assert.True((await admin.PostJsonAsync(Base + $"Media/Monitor/{entry}/Check"))["ok"]!.GetValue<bool>());
        // Even though both the first search and the check ran, exactly one queue record shows that
        // the release was grabbed once.
        Assert.Single((await Arr(radarr, "radarr-key", "/api/v3/queue"))["records"]!.AsArray());
        // Either state passes, because the entry may already have moved on to downloading.
        Assert.Contains((await admin.GetJsonAsync(Base + "Media/Monitor"))["entries"]![0]!["state"]!.GetValue<string>(), new[] { "found", "downloading" });

        await admin.PostJsonAsync(Base + $"Media/Monitor/{entry}/State", new { action = "end" });
        var view = (await admin.GetJsonAsync(Base + "Media/Monitor"))["entries"]![0]!;
        // Ending the entry clears nextSearch, so no further search is scheduled.
        Assert.Null(view["nextSearch"]);
        await admin.PostJsonAsync(Base + $"Media/Monitor/{entry}/State", new { action = "resume" });

        // The delete answers with JSON ok, and the monitor list is empty afterwards.
        Assert.True((await (await admin.DeleteAsync(Base + $"Media/Monitor/{entry}")).JsonAsync())["ok"]!.GetValue<bool>());
        Assert.Empty((await admin.GetJsonAsync(Base + "Media/Monitor"))["entries"]!.AsArray());
    }

    [Fact]
    public async Task DownloadsBoard_QueueRowsProfilesReleasesAndTitleActions()
    {
        var keep = new WebApplication[1];
        var (host, admin, radarr, id) = await CenterAsync(keep);
        await using var _ = host;
        await using var __ = keep[0];
        var (sabApp, sab) = await StandInAsync("sabnzbd");
        await using var ___ = sabApp;
        await admin.PostJsonAsync(Base + "Sabnzbd/main", new { Url = sab, ApiKey = "sabnzbd-key" });
        // A download named "Other" that Radarr does not know about must show up under the board's
        // sab section, not as a title item.
        await new HttpClient().GetAsync(sab + "/api?mode=addurl&name=http://x/a.nzb&nzbname=Other&apikey=sabnzbd-key&output=json");
        // searchForMovie makes Radarr grab on add, so the board holds exactly one title, headed
        // "Wird geladen".
        await Arr(radarr, "radarr-key", "/api/v3/movie", new { tmdbId = 603, title = "The Matrix", year = 1999, status = "released", monitored = true, addOptions = new { searchForMovie = true } });

        var board = await admin.GetJsonAsync(Base + "Arr/Board");
        var item = board["items"]!.AsArray().Single()!;
        Assert.Equal("Wird geladen", item["Headline"]!.GetValue<string>());
        Assert.Equal("Other", board["sab"]![0]!["Items"]![0]!["Name"]!.GetValue<string>());
        // The key is opaque and is escaped below because it travels as a path segment.
        var key = item["Key"]!.GetValue<string>();

        var profiles = await admin.GetJsonAsync(Base + $"Media/Profiles/{Uri.EscapeDataString(key)}");
        Assert.Equal(new[] { "HD-1080p", "Ultra-HD" }, profiles["profiles"]!.AsArray().Select(p => p!["name"]!.GetValue<string>()));
        // Profile id 2 is set through the downloads route; the response text is the assertion
        // message if ok is false.
        var set = await admin.PostJsonAsync(Base + "Media/downloads/profile", new { Key = key, ProfileId = 2 });
        Assert.True(set["ok"]!.GetValue<bool>(), set.ToJsonString());

        var releases = await admin.GetJsonAsync(Base + $"Media/Releases/{Uri.EscapeDataString(key)}");
        var release = releases["releases"]![0]!;
        // The grab is identified by guid and indexerId, and Title only appears in the returned
        // message, "R".
        var grabbed = await admin.PostJsonAsync(Base + "Media/Queue", new { Key = key, Guid = release["guid"]!.GetValue<string>(), IndexerId = release["indexerId"]!.GetValue<int>(), Title = "R" });
        Assert.Equal("Release wird geladen: R.", grabbed["message"]!.GetValue<string>());

        // A title known only from the queue is keyed by its first row, so each action reads the board anew.
        key = (await admin.GetJsonAsync(Base + "Arr/Board"))["items"]![0]!["Key"]!.GetValue<string>();
        var cancel = await admin.PostJsonAsync(Base + "Media/Titles/Act", new { Key = key, Action = "cancel" });
        Assert.True(cancel["ok"]!.GetValue<bool>(), cancel.ToJsonString());
        key = (await admin.GetJsonAsync(Base + "Arr/Board"))["items"]![0]!["Key"]!.GetValue<string>();
        var retry = await admin.PostJsonAsync(Base + "Media/Titles/Act", new { Key = key, Action = "retry" });
        Assert.True(retry["ok"]!.GetValue<bool>(), retry.ToJsonString());
        key = (await admin.GetJsonAsync(Base + "Arr/Board"))["items"]![0]!["Key"]!.GetValue<string>();
        Assert.Equal("Radarr sucht automatisch.", (await admin.PostJsonAsync(Base + "Media/Titles/Act", new { Key = key, Action = "search" }))["message"]!.GetValue<string>());
        // The cancel and the retry leave downloadIgnored and downloadFailed events in Radarr's
        // history.
        var history = (await Arr(radarr, "radarr-key", "/api/v3/history"))["records"]!.AsArray().Select(h => h!["eventType"]!.GetValue<string>()).ToList();
        Assert.Contains("downloadIgnored", history);
        Assert.Contains("downloadFailed", history);
        // An action the route does not handle, such as "delete", is answered with BadRequest
        // rather than a JSON ok of false.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(Base + "Media/Titles/Act", new { Key = key, Action = "delete" })).StatusCode);
    }

    [Fact]
    public async Task ArrSearch_OptionsAndActions()
    {
        var keep = new WebApplication[1];
        var (host, admin, radarr, id) = await CenterAsync(keep);
        await using var _ = host;
        await using var __ = keep[0];

        // Options come from the instance chosen by app and id; the first root folder reports 50 GB
        // free.
        var options = await admin.GetJsonAsync(Base + "Media/search/options?app=radarr&instance=" + id);
        Assert.Equal(50, options["roots"]![0]!["freeGb"]!.GetValue<double>());
        // The add names no instance, and the single registered Radarr takes it; ProfileId 2 is
        // stored as qualityProfileId 2, and Search false leaves the queue empty.
        var add = await admin.PostJsonAsync(Base + "Media/search/act", new { Action = "add", Type = "movie", Title = "The Matrix", Tmdb = "603", ProfileId = 2, Search = false });
        Assert.Equal("In Radarr aufgenommen, ohne Suche.", add["message"]!.GetValue<string>());
        var movie = (await Arr(radarr, "radarr-key", "/api/v3/movie?tmdbId=603")).AsArray().Single()!;
        Assert.Equal(2, movie["qualityProfileId"]!.GetValue<int>());
        var arrId = movie["id"]!.GetValue<int>();

        // Only the final "search" grabs, which is why the queue then holds exactly one record.
        foreach (var action in new[] { "unmonitor", "monitor", "search" })
            Assert.True((await admin.PostJsonAsync(Base + "Media/search/act", new { Action = action, Type = "movie", Id = arrId, Title = "The Matrix" }))["ok"]!.GetValue<bool>());
        Assert.Single((await Arr(radarr, "radarr-key", "/api/v3/queue"))["records"]!.AsArray());
        // Adding a film Radarr already has is refused with a message rather than a second movie.
        var again = await admin.PostJsonAsync(Base + "Media/search/act", new { Action = "add", Type = "movie", Title = "The Matrix", Tmdb = "603" });
        Assert.Equal("Dieser Titel ist schon in Radarr.", again["message"]!.GetValue<string>());
        // "book" is not a type the route handles, so the request gets BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(Base + "Media/search/act", new { Action = "add", Type = "book" })).StatusCode);
    }

    [Fact]
    public async Task MonitorTask_ChecksDueEntriesAndMailsAReleaseLongMissing()
    {
        using var smtp = new SmtpSink();
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        // Mail goes to the local SmtpSink with no encryption, so that the monitor's notice can be
        // read back.
        await admin.PostJsonAsync("/BetterJellyfin/Mail/Settings", new { Host = "127.0.0.1", smtp.Port, Encryption = "none", FromAddress = "jf@example.com", AdminAddress = "boss@example.com" });
        var (app, radarr) = await StandInAsync("radarr");
        await using var _ = app;
        // This Radarr has no indexer, so the first search finds nothing and the entry stays
        // without a release.
        await admin.PostJsonAsync(Base + "Arr/radarr", new { Url = radarr, ApiKey = "radarr-key" });
        await admin.PostJsonAsync(Base + "Media/Settings", new { enabled = true });
        var movie = await Arr(radarr, "radarr-key", "/api/v3/movie", new { tmdbId = 11, title = "Star Wars", year = 1977, status = "released", monitored = true });
        var entry = (await admin.PostJsonAsync(Base + "Media/Monitor", new { App = "radarr", Id = movie["id"]!.GetValue<int>(), Type = "movie", Title = "Star Wars" }))["id"]!.GetValue<string>();

        // The first search (no indexer: nothing found) has run; then thirty days pass without a release.
        JsonNode? view = null;
        // Polls up to 50 times, 100 ms apart (about 5 s), until searches exceeds 0; `is not > 0`
        // also matches null, so a missing entry or field keeps the loop going.
        for (var i = 0; i < 50 && view?["searches"]?.GetValue<int>() is not > 0; i++, await Task.Delay(100))
            view = (await admin.GetJsonAsync(Base + "Media/Monitor"))["entries"]![0];
        // The stored entry is rewritten so that it started 30 days ago and its next search was due
        // a minute ago; the test relies on the task reading this file when it runs.
        var file = Path.Combine(host.DataPath, "plugins", "configurations", "BetterJellyfin", "media-monitor.json");
        var stored = JsonNode.Parse(await File.ReadAllTextAsync(file))!;
        stored[0]!["since"] = DateTime.UtcNow.AddDays(-30).ToString("o");
        stored[0]!["nextSearch"] = DateTime.UtcNow.AddMinutes(-1).ToString("o");
        await File.WriteAllTextAsync(file, stored.ToJsonString());

        // Starts the plugin's scheduled task by its key through Jellyfin's API, which answers
        // NoContent.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync("/ScheduledTasks/Running/BetterJellyfinReleaseMonitor", null)).StatusCode);
        // WaitAsync returns the mail sent to the admin address about "Star Wars", which must name
        // the 30 days without a release.
        Assert.Contains("Seit 30 Tagen kein Release über Radarr", await smtp.WaitAsync("boss@example.com", "Star Wars"));
        view = (await admin.GetJsonAsync(Base + "Media/Monitor"))["entries"]![0]!;
        // 30 days without a release gives "longterm", matching the (30, null, "longterm", "long")
        // row of the AfterSearch theory, and the entry keeps its id.
        Assert.Equal("longterm", view["state"]!.GetValue<string>());
        Assert.Equal(entry, view["id"]!.GetValue<string>());
    }

    [Fact]
    public async Task ItemReleases_ImportThenReplaceTheFileWithAChosenRelease()
    {
        var keep = new WebApplication[1];
        var (host, admin, radarr, id) = await CenterAsync(keep);
        await using var _ = host;
        await using var __ = keep[0];
        // The folder name carries the tmdbid tag in brackets, which Jellyfin's naming convention
        // reads as the film's provider id.
        var media = Directory.CreateDirectory(Path.Combine(host.DataPath, "media", "The Matrix (1999) [tmdbid-603]")).FullName;
        // Sixteen zero bytes are enough for the library scan to create a movie item; the content
        // is never read.
        await File.WriteAllBytesAsync(Path.Combine(media, "The Matrix (1999).mkv"), new byte[16]);
        (await admin.PostAsync("/Library/VirtualFolders?name=Filme&collectionType=movies&refreshLibrary=true&paths=" + Uri.EscapeDataString(Path.GetDirectoryName(media)!), null)).EnsureSuccessStatusCode();
        // The single movie item's id is formatted "N" (no dashes), as the Media routes take it.
        var itemId = host.Services.GetRequiredService<MediaBrowser.Controller.Library.ILibraryManager>()
            .GetItemList(new MediaBrowser.Controller.Entities.InternalItemsQuery { IncludeItemTypes = [Jellyfin.Data.Enums.BaseItemKind.Movie], Recursive = true }).Single().Id.ToString("N");

        // Radarr does not know the film yet: it can be added from the item, without a download.
        Assert.True((await admin.GetJsonAsync(Base + "Media/Releases?itemId=" + itemId))["canAdd"]!.GetValue<bool>());
        var added = await admin.PostJsonAsync(Base + "Media/Add?itemId=" + itemId);
        Assert.Equal("The Matrix ist jetzt in Radarr. Es wurde nichts heruntergeladen.", added["message"]!.GetValue<string>());

        // Radarr loads a release; the stuck download is imported by hand, and Radarr has the file.
        var movieId = (await Arr(radarr, "radarr-key", "/api/v3/movie?tmdbId=603"))[0]!["id"]!.GetValue<int>();
        // The search command makes Radarr grab a release, and the queue's downloadId then names
        // that download.
        await Arr(radarr, "radarr-key", "/api/v3/command", new { name = "MoviesSearch", movieIds = new[] { movieId } });
        var download = (await Arr(radarr, "radarr-key", "/api/v3/queue"))["records"]![0]!["downloadId"]!.GetValue<string>();
        // Without Paths, Import only lists the download's files; the second call passes one path
        // and gets imported = 1.
        var files = await admin.PostJsonAsync(Base + "Arr/Import", new { Kind = "radarr", Instance = id, DownloadId = download });
        var path = files["files"]![0]!["path"]!.GetValue<string>();
        Assert.Equal(1, (await admin.PostJsonAsync(Base + "Arr/Import", new { Kind = "radarr", Instance = id, DownloadId = download, Paths = new[] { path } }))["imported"]!.GetValue<int>());

        // A release that only fails as "no upgrade" is offered all the same.
        var listed = await admin.GetJsonAsync(Base + "Media/Releases?itemId=" + itemId);
        Assert.True(listed["hasFile"]!.GetValue<bool>());
        var release = listed["releases"]![0]!;
        // The release is offered unrejected even though a file now exists, as ReleaseUnblock below
        // shows for cutoff rejections.
        Assert.False(release["rejected"]!.GetValue<bool>());
        var replaced = await admin.PostJsonAsync(Base + $"Media/Release/{itemId}", new { Guid = release["guid"]!.GetValue<string>(), IndexerId = release["indexerId"]!.GetValue<int>(), Title = "Neu" });
        Assert.Equal("Neues Release wird geladen: Neu.", replaced["message"]!.GetValue<string>());
        var history = (await Arr(radarr, "radarr-key", "/api/v3/history"))["records"]!.AsArray().Select(h => h!["eventType"]!.GetValue<string>()).ToList();
        // The first three history records must come in exactly this order: the file deletion and
        // the new grab from the replace, then the earlier import.
        Assert.Equal(new[] { "movieFileDeleted", "grabbed", "downloadFolderImported" }, history.Take(3));
        // A random item id the server does not have gets a message rather than an error status.
        Assert.Equal("Diesen Titel gibt es auf dem Server nicht mehr.", (await admin.GetJsonAsync(Base + "Media/Releases?itemId=" + Guid.NewGuid().ToString("N")))["message"]!.GetValue<string>());
    }

    [Theory]
    [InlineData("sonarr", "series", """[{"tvdbId":81189,"title":"Breaking Bad","year":2008,"status":"ended","episodes":[{"seasonNumber":1,"episodeNumber":1,"title":"Pilot"}]}]""")]
    [InlineData("lidarr", "artist", """[{"foreignArtistId":"a1","artistName":"Nirvana"},{"foreignAlbumId":"b1","title":"Nevermind","artist":{"foreignArtistId":"a1","artistName":"Nirvana"}}]""")]
    public async Task ArrSearch_AddsWithSearchInSonarrAndLidarr(string app, string type, string catalog)
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        var (standIn, url) = await StandInAsync(app);
        await using var _ = standIn;
        // Lidarr is addressed on API v1, the others on v3.
        var api = app == "lidarr" ? "/api/v1/" : "/api/v3/";
        (await new HttpClient().PostAsync(url + "/catalog", new StringContent(catalog, System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        await Arr(url, app + "-key", api + "indexer", new { name = "Geek" });
        await admin.PostJsonAsync(Base + "Arr/" + app, new { Url = url, ApiKey = app + "-key" });
        await admin.PostJsonAsync(Base + "Media/Settings", new { enabled = true });

        // One body serves both apps: Tvdb for the series and Mbid "a1" for the artist, which
        // matches foreignArtistId in the Lidarr catalog.
        var add = await admin.PostJsonAsync(Base + "Media/search/act", new { Action = "add", Type = type, Title = "x", Tvdb = "81189", Mbid = "a1", Search = true });
        // Skips the first three characters of the message and expects the app name capitalised,
        // e.g. "sonarr" gives "Sonarr aufgenommen, Suche läuft.".
        Assert.Equal(char.ToUpperInvariant(app[0]) + app[1..] + " aufgenommen, Suche läuft.", add["message"]!.GetValue<string>()[3..]);
        Assert.Single((await Arr(url, app + "-key", api + "queue"))["records"]!.AsArray());
    }

    /// <summary>
    /// Check returns null when the values are valid, otherwise one message; the rows show open 10
    /// to 600 s, idle 1 to 120 min, and deadlines that must not descend. Example: warn 20 with long
    /// 14 breaks the order.
    /// </summary>
    [Theory]
    [InlineData(60, 5, 3, 7, 14, null)]
    [InlineData(5, 5, 3, 7, 14, "Die Abfrage bei offener Seite muss zwischen 10 und 600 Sekunden liegen.")]
    [InlineData(60, 0, 3, 7, 14, "Die Abfrage im Hintergrund muss zwischen 1 und 120 Minuten liegen.")]
    [InlineData(60, 5, 0, 7, 14, "Eine Frist des Release-Monitors liegt außerhalb der erlaubten Werte.")]
    [InlineData(60, 5, 3, 20, 14, "Die Fristen müssen aufeinander folgen: Status ≤ Warnung ≤ langfristig nicht verfügbar.")]
    public void SettingsCheck_BoundsAndOrderOfTheDeadlines(int open, int idle, int status, int warn, int longDays, string? expected)
        => Assert.Equal(expected, MediaStore.Check(open, idle, new MonitorDeadlines { StatusDays = status, WarnDays = warn, LongDays = longDays }));

    /// <summary>
    /// With default deadlines and no find, 2 days gives "notfound", 5 "watching", 8 "watching" plus
    /// "warn", and 30 "longterm" plus "long"; a find of 2 gives "found" with no notice even at 30
    /// days.
    /// </summary>
    [Theory]
    [InlineData(2, null, "notfound", null)]
    [InlineData(5, null, "watching", null)]
    [InlineData(8, null, "watching", "warn")]
    [InlineData(30, null, "longterm", "long")]
    [InlineData(30, 2, "found", null)]
    public void MonitorAfterSearch_StateAndNoticeByDaysWithoutRelease(int days, int? found, string state, string? notice)
    {
        // One now is passed to AfterSearch so that NextSearch can be compared exactly: 7 days
        // later for longterm, 24 hours otherwise.
        var now = DateTime.UtcNow;
        var entry = new MonitorEntry { Since = now.AddDays(-days), State = "searching" };
        Assert.Equal(notice, MediaMonitor.AfterSearch(entry, found, new MonitorDeadlines(), now, "Radarr"));
        Assert.Equal(state, entry.State);
        Assert.Equal(state == "longterm" ? now.AddDays(7) : now.AddHours(24), entry.NextSearch);
    }

    /// <summary>
    /// Only "Existing file meets cutoff" is lifted; the release stays rejected while any other
    /// rejection is left. Example: two rejections leave one, and the release is still rejected.
    /// </summary>
    [Theory]
    [InlineData(new[] { "Existing file meets cutoff" }, false, 0)]
    [InlineData(new[] { "Existing file meets cutoff", "Size too large" }, true, 1)]
    [InlineData(new[] { "Not English" }, true, 1)]
    public void ReleaseUnblock_LiftsOnlyUpgradeRejections(string[] rejections, bool rejected, int left)
    {
        // The eighth argument, true, marks the release as rejected before Unblock runs.
        var release = MediaReleases.Unblock(new ArrRelease("g", 1, "t", "i", 1, "q", [], true, rejections, 1, null, "usenet", 0));
        Assert.Equal(rejected, release.Rejected);
        Assert.Equal(left, release.Rejections.Count);
    }
}
