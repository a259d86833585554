/*
 * Calls peer routes on B, signed as A, through the fixture's AsAAsync, and checks B's answers. One
 * test forwards a wish from A to B after B approves the wishlist and downloads features. Another
 * checks that a library image is served only once the library is shared. A third test starts a
 * third host, Gamma, pairs it with A and mirrors one episode offered by two peers. Once Gamma
 * stops, A's origin status marks episodes offline or partial.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Peer routes of the paired hosts that no plugin path calls in the tests elsewhere: B answers a call signed as A.</summary>
public class MultiLeftoverTests : IClassFixture<PairedHosts>
{
    /// <summary>
    /// The prefix for every admin route of the Multi feature.
    /// </summary>
    private const string Admin = "/BetterJellyfin/Multi/Admin/";
    private readonly PairedHosts _hosts;

    public MultiLeftoverTests(PairedHosts hosts) => _hosts = hosts;

    [Fact]
    public async Task AWishForwardedToThePeerIsListedThereForItsSender()
    {
        // StandIns.StartAsync returns a running app, disposed at the end of the test, and the base
        // URI it listens on. B registers it as its radarr server.
        var (radarrApp, radarr) = await StandIns.StartAsync("radarr");
        await using var _ = radarrApp;
        await _hosts.AdminB.PostJsonAsync("/BetterJellyfin/Arr/radarr", new { Name = "Filme", Url = radarr.ToString().TrimEnd('/'), ApiKey = "radarr-key" });
        // For each feature, A sends a share request to B, and B approves the most recent incoming
        // request. Last() assumes that request is the one just sent.
        foreach (var target in new[] { "wishlist", "downloads" })
        {
            Assert.True((await _hosts.AdminA.PostJsonAsync(Admin + "ShareRequests/Send/" + _hosts.IdB, new { Kind = "feature", Target = target }))["ok"]!.GetValue<bool>());
            var request = (await _hosts.AdminB.GetJsonAsync(Admin + "ShareRequests"))["incoming"]!.AsArray().Last()!["id"]!.GetValue<string>();
            Assert.True((await _hosts.AdminB.PostJsonAsync($"{Admin}ShareRequests/Decide/{_hosts.IdA}/{request}", new { Approve = true }))["ok"]!.GetValue<bool>());
        }

        // A runs its connection test against B before filing a wish aimed at B.
        await _hosts.AdminA.PostJsonAsync(Admin + "Instances/" + _hosts.IdB + "/Test");
        // TargetInstance set to B's id sends the wish to B. The id returned here is the one the
        // note is attached to.
        var id = (await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Wishlist/Seerr", new { Type = "Movie", Title = "Ronin", Year = 1998, Tmdb = "8195", TargetInstance = _hosts.IdB }))["wish"]!["Id"]!.GetValue<string>();
        await _hosts.AdminA.PostAsJsonAsync($"/BetterJellyfin/Wishlist/{id}/Note", new { Note = "In 4K" });

        JsonNode? wishes = null;
        // The loop polls up to 100 times, 100 ms apart, until B returns a non-empty array. The
        // pause sits in the iterator part, so it runs after each try.
        for (var i = 0; i < 100 && wishes is not JsonArray { Count: > 0 }; i++, await Task.Delay(100))
        {
            wishes = JsonNode.Parse(await (await _hosts.AsAAsync("/BetterJellyfin/Multi/Peer/Wishes")).Content.ReadAsStringAsync());
        }

        var row = wishes!.AsArray().Single()!;
        // The forwarded wish must show up on B as one open Movie titled Ronin.
        Assert.Equal(("Movie", "Ronin", "open"), (row["Type"]!.GetValue<string>(), row["Title"]!.GetValue<string>(), row["Status"]!.GetValue<string>()));
    }

    [Fact]
    public async Task TheProfileListsTheImageOfASharedLibraryAndThePeerGetsIt()
    {
        var media = Directory.CreateDirectory(Path.Combine(_hosts.B.DataPath, "bilder")).FullName;
        // These bytes are written as folder.jpg and must come back unchanged from the peer route.
        byte[] jpg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        File.WriteAllBytes(Path.Combine(media, "folder.jpg"), jpg);
        (await _hosts.AdminB.PostAsync($"/Library/VirtualFolders?name=Bilder&collectionType=movies&refreshLibrary=true&paths={Uri.EscapeDataString(media)}", null)).EnsureSuccessStatusCode();
        var library = (await _hosts.AdminB.GetJsonAsync(Admin + "Merged"))["local"]!.AsArray().Single(l => l!["name"]!.GetValue<string>() == "Bilder")!["id"]!.GetValue<string>();
        var image = "/BetterJellyfin/Multi/Peer/LibraryImage/" + library;
        // Before B shares the library, the image route gives A 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _hosts.AsAAsync(image)).StatusCode);

        await _hosts.AdminB.PostJsonAsync($"{Admin}Instances/{_hosts.IdA}/Share", new { ShareOut = new[] { library } });
        var profile = JsonNode.Parse(await (await _hosts.AsAAsync("/BetterJellyfin/Multi/Peer/Profile")).Content.ReadAsStringAsync())!;
        // After sharing, B's profile for A lists exactly one image, keyed by the library id.
        Assert.Equal(library, profile["Images"]!.AsArray().Single()!["Id"]!.GetValue<string>());
        Assert.Equal(jpg, await (await _hosts.AsAAsync(image)).Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ASeriesEpisodeFromTwoPeersOffersBothAsSourcesAndIsPartialWhenOneIsDown()
    {
        // A third host, Gamma, pairs with A; B and Gamma each share the same episode, Gamma a second one too.
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
        var dir = (string)typeof(PairedHosts).GetField("_dir", flags)!.GetValue(_hosts)!;
        var port = (int)typeof(PairedHosts).GetMethod("FreePort", flags)!.Invoke(null, null)!;
        // SSL_CERT_FILE points Gamma at the fixture's ca.pem, and Kestrel serves the fixture's
        // localhost.pfx.
        using var c = await HostProcess.StartAsync("https://localhost:" + port, new Dictionary<string, string> { ["SSL_CERT_FILE"] = Path.Combine(dir, "ca.pem") }, "--Kestrel:Certificates:Default:Path", Path.Combine(dir, "localhost.pfx"), "--Kestrel:Certificates:Default:Password", "pw");
        var adminC = await _hosts.SignInAsync("https://127.0.0.1:" + port);
        await adminC.PostJsonAsync(Admin + "Settings", PairedHosts.Settings("Gamma", port));
        var idC = (await adminC.GetJsonAsync(Admin + "State"))["InstanceId"]!.GetValue<string>();
        // A registers Gamma and gets a pairing code; Gamma imports it, and both sides allow
        // loopback addresses.
        var code = (await _hosts.AdminA.PostJsonAsync(Admin + "Instances", new { Name = "Gamma", Url = "https://localhost:" + port, AllowLoopback = true, TrustDnsIps = true }))["code"]!.GetValue<string>();
        Assert.True((await adminC.PostJsonAsync(Admin + "Instances/Import", new { Code = code, AllowLoopback = true }))["ok"]!.GetValue<bool>());
        // B and Gamma each get a Serien library with episode 1 of the same show. Each shares it
        // with A, and A turns on import from each.
        foreach (var (host, admin, id) in new[] { (_hosts.B, _hosts.AdminB, _hosts.IdB), (c, adminC, idC) })
        {
            var media = Path.Combine(host.DataPath, "serien");
            AdminTests.Video(media, "Show (2020)/Season 01/Show S01E01.mkv");
            // Only Gamma also holds episode 2, so that episode has a single source.
            if (host == c)
            {
                AdminTests.Video(media, "Show (2020)/Season 01/Show S01E02.mkv");
            }

            // The tvshow.nfo gives both copies the same tvdb id.
            File.WriteAllText(Path.Combine(media, "Show (2020)", "tvshow.nfo"), "<tvshow><title>Show</title><year>2020</year><uniqueid type=\"tvdb\">4711</uniqueid></tvshow>");
            (await admin.PostAsync($"/Library/VirtualFolders?name=Serien&collectionType=tvshows&refreshLibrary=true&paths={Uri.EscapeDataString(media)}", null)).EnsureSuccessStatusCode();
            var library = (await admin.GetJsonAsync(Admin + "Merged"))["local"]!.AsArray().Single(l => l!["name"]!.GetValue<string>() == "Serien")!["id"]!.GetValue<string>();
            await admin.PostJsonAsync($"{Admin}Instances/{_hosts.IdA}/Share", new { ShareOut = new[] { library } });
            await _hosts.AdminA.PostJsonAsync($"{Admin}Instances/{id}/Share", new { Import = true });
        }

        // A mirrors the episode with a version pinned to each source and scans the mirror.
        Assert.True((await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Media/Multi/Sync"))["ok"]!.GetValue<bool>());
        var mirror = Path.Combine(_hosts.A.DataPath, "data", "betterjellyfin-shared", "Shows");
        (await _hosts.AdminA.PostAsync($"/Library/VirtualFolders?name=Geteilt&collectionType=tvshows&refreshLibrary=true&paths={Uri.EscapeDataString(mirror)}", null)).EnsureSuccessStatusCode();
        var series = (await _hosts.AdminA.GetJsonAsync("/Items?recursive=true"))["Items"]!.AsArray().Single(i => i!["Type"]!.GetValue<string>() == "Series")!["Id"]!.GetValue<string>();
        var sources = await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/SeriesSources/" + series);
        // The whole JSON is compared as text, so key order and values must match exactly. Both
        // peers are listed as sources, and the show is not held locally.
        Assert.Equal("{\"choices\":true,\"local\":false,\"instances\":[\"Beta\",\"Gamma\"],\"episodes\":1}", sources.ToJsonString());

        // Gamma stops: the episode only it offers is offline, the one Beta offers too is partial.
        c.Dispose();
        foreach (var id in new[] { _hosts.IdB, idC })
        {
            // A's connection test runs against each peer so A records which one is down.
            await _hosts.AdminA.PostJsonAsync(Admin + "Instances/" + id + "/Test");
        }

        // Episodes are keyed by name, which must be unique among A's episodes.
        var episodes = (await _hosts.AdminA.GetJsonAsync("/Items?recursive=true"))["Items"]!.AsArray().Where(i => i!["Type"]!.GetValue<string>() == "Episode").ToDictionary(i => i!["Name"]!.GetValue<string>(), i => i!["Id"]!.GetValue<string>());
        var status = await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/OriginStatus");
        // Episode 2 exists only on Gamma and is offline. Episode 1 is also on Beta, so it is only
        // partial, with Gamma named in both maps.
        Assert.Equal(("Gamma", "Gamma"), (status["offline"]![episodes["Show S01E02"]]!.GetValue<string>(), status["partial"]![episodes["Show S01E01"]]!.GetValue<string>()));
        Assert.Null(status["offline"]![episodes["Show S01E01"]]);
    }
}
