/*
 * Runs two paired Jellyfin hosts, A and B, through the catalog side of the Multi feature over
 * HTTP. B shares a film library, A mirrors it as .strm and .nfo files, then scans, plays and
 * probes the mirror before B withdraws it. Other tests cover merged libraries, B's block list and
 * the Media page, and one unit test checks MultiMapping.Build. All tests in the class share one
 * PairedHosts fixture, so libraries, shares and settings made by one test stay on the hosts for
 * the others.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Services;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Multi, part 2: B shares a library with A; A's catalog run mirrors B's titles; merged libraries; B's block list.</summary>
public class MultiCatalogTests : IClassFixture<PairedHosts>
{
    /// <summary>
    /// One PairedHosts instance, built by xUnit for the class, holds both running hosts, their
    /// admin clients and their instance ids.
    /// </summary>
    private readonly PairedHosts _hosts;

    public MultiCatalogTests(PairedHosts hosts) => _hosts = hosts;

    /// <summary>
    /// Creates a movie library from one folder and triggers a refresh, then looks up the new
    /// library's id in the "local" list of the Merged admin route. Single throws if no library or
    /// more than one has that name, so each call needs a name not used before on that host.
    /// </summary>
    private static async Task<string> LibraryAsync(HttpClient admin, string name, string path)
    {
        (await admin.PostAsync($"/Library/VirtualFolders?name={name}&collectionType=movies&paths={Uri.EscapeDataString(path)}&refreshLibrary=true", null)).EnsureSuccessStatusCode();
        var merged = await admin.GetJsonAsync("/BetterJellyfin/Multi/Admin/Merged");
        return merged["local"]!.AsArray().Single(l => l!["name"]!.GetValue<string>() == name)!["id"]!.GetValue<string>();
    }

    [Fact]
    public async Task ASharedLibraryIsMirroredScannedAndWithdrawn()
    {
        // B's media folder is written directly into B's data path, which the host process can
        // read.
        var media = Path.Combine(_hosts.B.DataPath, "media");
        Directory.CreateDirectory(Path.Combine(media, "Film (2020)"));
        var file = Path.Combine(media, "Film (2020)", "Film (2020).mkv");
        // ffmpeg writes a one-second 64x64 test pattern at 5 frames per second, encoded as mpeg4.
        // That codec is what the probe check at the end expects to find on the mirrored item.
        using (var ffmpeg = System.Diagnostics.Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=duration=1:size=64x64:rate=5", "-c:v", "mpeg4", file])!)
        {
            await ffmpeg.WaitForExitAsync();
        }

        // The .nfo gives the film its imdb id, which later names the mirror folder and the
        // mirrored .nfo.
        File.WriteAllText(Path.Combine(media, "Film (2020)", "Film (2020).nfo"), "<movie><title>Film</title><year>2020</year><uniqueid type=\"imdb\">tt0000042</uniqueid></movie>");
        var library = await LibraryAsync(_hosts.AdminB, "Filme", media);

        // A takes B's catalog, B shares the library with A.
        Assert.True((await _hosts.AdminA.PostJsonAsync($"/BetterJellyfin/Multi/Admin/Instances/{_hosts.IdB}/Share", new { Import = true }))["ok"]!.GetValue<bool>());
        // Import is switched on only on A's side, and ShareOut lists B's library. A's catalog run
        // then has both the import permission and a shared library to pull from.
        Assert.True((await _hosts.AdminB.PostJsonAsync($"/BetterJellyfin/Multi/Admin/Instances/{_hosts.IdA}/Share", new { Import = false, ShareOut = new[] { library } }))["ok"]!.GetValue<bool>());
        // This sync is A's catalog run; it writes the mirror under A's data folder before any
        // library points at it.
        Assert.True((await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Media/Multi/Sync"))["ok"]!.GetValue<bool>());

        // The mirror is laid out as data/betterjellyfin-shared/Movies on A, and exactly one .strm
        // file is expected inside it.
        var mirror = Path.Combine(_hosts.A.DataPath, "data", "betterjellyfin-shared", "Movies");
        var strm = Directory.GetFiles(mirror, "*.strm", SearchOption.AllDirectories).Single();
        Assert.Contains("Film (2020) [imdbid-tt0000042]", strm);
        Assert.Contains("/BetterJellyfin/Multi/Stream/", File.ReadAllText(strm));
        Assert.Contains("<uniqueid type=\"imdb\" default=\"true\">tt0000042</uniqueid>", File.ReadAllText(Path.ChangeExtension(strm, ".nfo")));

        // A's library on the mirror folder shows the title after a scan.
        await LibraryAsync(_hosts.AdminA, "Geteilt", mirror);
        var items = await _hosts.AdminA.GetJsonAsync("/Items?recursive=true&includeItemTypes=Movie");
        var film = items["Items"]!.AsArray().Single(i => i!["Name"]!.GetValue<string>() == "Film")!;

        // Playing it: the playback info grants the stream, which A takes from B's file by ranges.
        var token = File.ReadAllText(strm).Trim().Split('/')[^1];
        // Before playback info is requested, the token is refused with 403. The PlaybackInfo call
        // on the next line is what grants it.
        Assert.Equal(HttpStatusCode.Forbidden, (await _hosts.AdminA.GetAsync("/BetterJellyfin/Multi/Stream/" + token)).StatusCode);
        (await _hosts.AdminA.PostAsync($"/Items/{film["Id"]!.GetValue<string>()}/PlaybackInfo", null)).EnsureSuccessStatusCode();
        var ranged = new HttpRequestMessage(HttpMethod.Get, "/BetterJellyfin/Multi/Stream/" + token);
        // A byte range of 0 to 99 must come back as 206 Partial Content with exactly 100 bytes, so
        // A passes the range on to B's file.
        ranged.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 99);
        var stream = await _hosts.AdminA.SendAsync(ranged);
        Assert.Equal(HttpStatusCode.PartialContent, stream.StatusCode);
        Assert.Equal(100, (await stream.Content.ReadAsByteArrayAsync()).Length);
        // Signed-in users see where the title comes from; the admin measures the peer's stream.
        var labels = await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/OriginLabels");
        // OriginLabels keys items by their id with the dashes removed, and maps the film to B's
        // instance name.
        Assert.Equal("Beta", labels["items"]![film["Id"]!.GetValue<string>().Replace("-", string.Empty)]!.GetValue<string>());
        var measured = await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/Multi/Admin/StreamTest/" + _hosts.IdB);
        // The stream test reads B's whole stream and must count exactly as many bytes as the file
        // ffmpeg wrote.
        Assert.Equal(new FileInfo(file).Length, measured["bytes"]!.GetValue<long>());
        // B's history for users of instance A lists the film, so A's playback is recorded on B.
        var history = await _hosts.AdminB.GetJsonAsync("/BetterJellyfin/Multi/Admin/AllUsers/History?instanceId=" + _hosts.IdA);
        Assert.Equal("Film", history[0]!["Title"]!.GetValue<string>());
        // The token is altered in its last character: a trailing '0' becomes '1', anything else
        // becomes '0'. The altered token must give 404, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await _hosts.AdminA.GetAsync("/BetterJellyfin/Multi/Stream/" + token[..^1] + (token[^1] == '0' ? '1' : '0'))).StatusCode);

        // MultiProbeWatcher (first round two minutes after start) gives the mirrored item B's streams.
        JsonNode? streams = null;
        // The loop polls up to 90 times with a 2 s pause, which is about 180 s. That covers the
        // watcher's first round two minutes after start, and it stops as soon as MediaStreams is
        // non-empty.
        for (var i = 0; i < 90 && (streams is null || streams.AsArray().Count == 0); i++)
        {
            await Task.Delay(2000);
            streams = (await (await _hosts.AdminA.PostAsync($"/Items/{film["Id"]!.GetValue<string>()}/PlaybackInfo", null)).JsonAsync())["MediaSources"]![0]!["MediaStreams"];
        }

        Assert.Contains(streams!.AsArray(), s => s!["Codec"]!.GetValue<string>() == "mpeg4");

        // B stops sharing: the next run removes the files.
        Assert.True((await _hosts.AdminB.PostJsonAsync($"/BetterJellyfin/Multi/Admin/Instances/{_hosts.IdA}/Share", new { Import = false, ShareOut = Array.Empty<string>() }))["ok"]!.GetValue<bool>());
        Assert.True((await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Media/Multi/Sync"))["ok"]!.GetValue<bool>());
        // This passes if the mirror folder is gone or holds no .strm files, so either way of
        // removing it is accepted.
        Assert.False(Directory.Exists(mirror) && Directory.GetFiles(mirror, "*.strm", SearchOption.AllDirectories).Length > 0);
    }

    [Fact]
    public async Task MergedLibrariesAreOfferedJoinedAndLeftAndStatsComeWhenShared()
    {
        // B makes a merged library of its film library, A joins it with its own.
        AdminTests.Video(_hosts.B.DataPath, "fremd/Fremd (2022) [imdbid-tt0000077]/Fremd.mkv");
        // AdminTests.Video writes a video under each host's data path; the folder names carry the
        // imdb ids.
        AdminTests.Video(_hosts.A.DataPath, "eigen/Eigen (2021) [imdbid-tt0000078]/Eigen.mkv");
        var theirs = await LibraryAsync(_hosts.AdminB, "Fremde", Path.Combine(_hosts.B.DataPath, "fremd"));
        var mine = await LibraryAsync(_hosts.AdminA, "Meine", Path.Combine(_hosts.A.DataPath, "eigen"));
        var created = await _hosts.AdminB.PostJsonAsync("/BetterJellyfin/Multi/Admin/Merged", new { Name = "Gemeinsam", Type = "movies" });
        Assert.True(created["ok"]!.GetValue<bool>());
        // A must see exactly one offer, the merged library B just created.
        var offer = (await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/Multi/Admin/Merged"))["offers"]!.AsArray().Single()!;
        Assert.Equal("Gemeinsam", offer["name"]!.GetValue<string>());
        var id = offer["id"]!.GetValue<string>();
        // B joins its own merged library without an Owner and contributes its film library. A
        // joins with Owner set to B and contributes its own library.
        Assert.True((await _hosts.AdminB.PostJsonAsync("/BetterJellyfin/Multi/Admin/Merged/Join", new { Id = id, Name = "Gemeinsam", Type = "movies", Libraries = new[] { theirs } }))["ok"]!.GetValue<bool>());
        var joined = await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Multi/Admin/Merged/Join", new { Id = id, Name = "Gemeinsam", Type = "movies", Owner = _hosts.IdB, Libraries = new[] { mine } });
        Assert.True(joined["ok"]!.GetValue<bool>(), joined.ToJsonString());
        Assert.Single((await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/Multi/Admin/Merged"))["joined"]!.AsArray());

        // A's library for it holds A's folder and B's mirrored film; leaving removes it.
        Assert.True((await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Media/Settings", new { enabled = true }))["ok"]!.GetValue<bool>());
        // The Media Multi page on A lists A's libraries under "self". The library named after the
        // merged one must exist and include A's own folder among its locations.
        var library = (await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/Media/Multi"))["self"]!["libraries"]!.AsArray().Single(l => l!["name"]!.GetValue<string>() == "Gemeinsam")!;
        Assert.Contains(Path.Combine(_hosts.A.DataPath, "eigen"), library["locations"]!.AsArray().Select(l => l!.GetValue<string>()));
        // Querying recursively under that library must return exactly one item, named Fremd, which
        // is B's mirrored film.
        var titles = (await _hosts.AdminA.GetJsonAsync($"/Items?parentId={library["id"]!.GetValue<string>()}&recursive=true"))["Items"]!.AsArray();
        Assert.Equal("Fremd", titles.Single()!["Name"]!.GetValue<string>());
        // After leaving, A's joined list is empty and the library named Gemeinsam is no longer
        // among A's local libraries.
        Assert.True((await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Multi/Admin/Merged/Leave/" + id))["ok"]!.GetValue<bool>());
        var after = await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/Multi/Admin/Merged");
        Assert.Empty(after["joined"]!.AsArray());
        Assert.DoesNotContain(after["local"]!.AsArray(), l => l!["name"]!.GetValue<string>() == "Gemeinsam");

        // B's figures reach A only while B shares its stats.
        Assert.Null((await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/Multi/Admin/Profile/" + _hosts.IdB))["profile"]);
        // The pull keeps B's logo (its default icon in B's colours), which anyone may fetch from A.
        var logo = await _hosts.Client(_hosts.A.Address.ToString()).GetAsync("/BetterJellyfin/InstanceLogo/" + _hosts.IdB);
        Assert.Contains("#9b5de5", await logo.Content.ReadAsStringAsync());
        // A's own Stats report still includes Volumes.
        Assert.NotNull((await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/Multi/Admin/Stats"))["Volumes"]);
    }

    [Fact]
    public async Task BsBlockListHidesAFeatureSharesOneChannelOnlyAndOptsOutOfTheDirectory()
    {
        const string Admin = "/BetterJellyfin/Multi/Admin/";
        // B has two channels and shares its live TV with A.
        var tv = Directory.CreateDirectory(Path.Combine(_hosts.B.DataPath, "tv")).FullName;
        // The playlist lists two channels, Drei and Vier, each pointing at a .ts path inside the
        // tv folder.
        File.WriteAllText(Path.Combine(tv, "b.m3u"), $"#EXTM3U\n#EXTINF:-1,Drei\n{tv}/drei.ts\n#EXTINF:-1,Vier\n{tv}/vier.ts\n");
        await _hosts.AdminB.PostJsonAsync("/LiveTv/TunerHosts", new { Type = "m3u", Url = Path.Combine(tv, "b.m3u") });
        // The Id of the first search hit for Drei is the channel id later passed in
        // LiveShareChannels.
        var drei = (await _hosts.AdminB.GetJsonAsync("/Items?recursive=true&searchTerm=Drei"))["Items"]![0]!["Id"]!.GetValue<string>();
        await _hosts.AdminB.PostJsonAsync($"{Admin}Instances/{_hosts.IdA}/Share", new { ShareLiveTv = true });

        // An unknown share mode counts as sharing all; then B blocks the wish list, shares Drei only and leaves the directory.
        Assert.True((await _hosts.AdminB.PostJsonAsync(Admin + "Block", new { LiveShareMode = "manche" }))["ok"]!.GetValue<bool>());
        Assert.Equal("all", (await _hosts.AdminB.GetJsonAsync(Admin + "State"))["LiveShareMode"]!.GetValue<string>());
        // The feature list mixes a known name with an unknown one. Only "wishlist" survives in
        // BlockFeatures, so unknown names are dropped.
        await _hosts.AdminB.PostJsonAsync(Admin + "Block", new { Features = new[] { "wishlist", "gibt-es-nicht" }, LiveShareMode = "only", LiveShareChannels = new[] { drei }, DirectoryOptOut = true });
        var state = await _hosts.AdminB.GetJsonAsync(Admin + "State");
        Assert.Equal(["wishlist"], state["BlockFeatures"]!.AsArray().Select(f => f!.GetValue<string>()));

        // A is no longer offered the wish list, and takes in Drei alone at its next catalog run.
        var options = (await _hosts.AdminA.GetJsonAsync(Admin + "ShareRequests"))["peers"]!.AsArray().Single()!["options"]!.AsArray();
        Assert.DoesNotContain(options, o => o!["target"]!.GetValue<string>() == "wishlist");
        await _hosts.AdminA.PostJsonAsync($"{Admin}Instances/{_hosts.IdB}/Share", new { ImportLiveTv = true });
        // After A turns on live TV import, this catalog run must bring in only the channel B
        // allowed. Vier is filtered out by the "only" mode.
        await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Media/Multi/Sync");
        var imported = (await _hosts.AdminA.GetJsonAsync("/Items?recursive=true"))["Items"]!.AsArray().Where(i => i!["Type"]!.GetValue<string>() == "TvChannel");
        Assert.Equal(["Drei"], imported.Select(i => i!["Name"]!.GetValue<string>()));
        var directory = await _hosts.AdminB.GetJsonAsync(Admin + "Directory");
        // B reports that it has opted out of the directory and is not the directory authority.
        Assert.Equal((true, false), (directory["optedOut"]!.GetValue<bool>(), directory["isAuthority"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task TheMediaPageListsThePeersAndTheStatusIsPolled()
    {
        // Media settings are switched on before the Media Multi page is read.
        Assert.True((await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Media/Settings", new { enabled = true }))["ok"]!.GetValue<bool>());
        var page = await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/Media/Multi");
        // B must appear among A's instances with paired set to true.
        Assert.Contains(page["instances"]!.AsArray(), i => i!["id"]!.GetValue<string>() == _hosts.IdB && i["paired"]!.GetValue<bool>());
        // B keeps its figures to itself until it shares them.
        var stats = await _hosts.AdminA.GetJsonAsync($"/BetterJellyfin/Media/Multi/{_hosts.IdB}/Stats");
        // This German message is the answer while B keeps its stats unshared.
        Assert.Equal("Diese Instanz gibt ihre Kennzahlen nicht frei.", stats["message"]!.GetValue<string>());
        var own = await LibraryAsync(_hosts.AdminA, "Eigene", Directory.CreateDirectory(Path.Combine(_hosts.A.DataPath, "own")).FullName);
        Assert.True((await _hosts.AdminA.PostJsonAsync($"/BetterJellyfin/Media/Library/{own}/Scan"))["ok"]!.GetValue<bool>());
        // A scan of a random, unknown library id answers ok false rather than failing the request.
        Assert.False((await _hosts.AdminA.PostJsonAsync($"/BetterJellyfin/Media/Library/{Guid.NewGuid():N}/Scan"))["ok"]!.GetValue<bool>());
        var status = await _hosts.AdminA.GetJsonAsync("/BetterJellyfin/OriginStatus");
        Assert.True(status["enabled"]!.GetValue<bool>());
        // The origin status reports that it is enabled and a polling interval of 60.
        Assert.Equal(60, status["every"]!.GetValue<int>());
    }

    [Fact]
    public void ThePlanPrefersTheOwnCopyAndPinsEachSource()
    {
        var movie = new MultiCatalogItem { Id = "a1", Type = "movie", Title = "Film", Year = 2020, Imdb = "tt0000042" };
        var other = new MultiCatalogItem { Id = "b1", Type = "movie", Title = "Film", Year = 2020, Tmdb = "99", Imdb = "tt0000042" };
        // Both items share imdb tt0000042 and so merge into one entry with two sources. The second
        // copy is counted as one remote duplicate.
        var plan = MultiMapping.Build(new HashSet<string>(), [("a", new[] { movie }), ("b", new[] { other })], "http://127.0.0.1:8096", k => k + ".x");
        Assert.Single(plan.Entries);
        Assert.Equal(2, plan.Entries[0].Sources.Count);
        Assert.Equal(1, plan.RemoteDuplicates);
        // Two sources: a plain file plus one pinned version each.
        Assert.Equal(3, plan.Files.Keys.Count(f => f.EndsWith(".strm", StringComparison.Ordinal)));

        // The key "movie/imdb:tt0000042" in the own set marks the title as already held locally.
        // The entry is then Local, and no plain .strm is written at the mirror path.
        var own = MultiMapping.Build(new HashSet<string> { "movie/imdb:tt0000042" }, [("a", new[] { movie })], "http://127.0.0.1:8096");
        Assert.True(own.Entries[0].Local);
        Assert.DoesNotContain(own.Files.Keys, f => f == "Movies/Film (2020) [imdbid-tt0000042]/Film (2020) [imdbid-tt0000042].strm");
    }
}
