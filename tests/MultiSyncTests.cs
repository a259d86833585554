/*
 * Tests cross-server features on a paired A and B from the PairedHosts fixture: share requests,
 * wishes relayed between servers, the all-users view with locks and blocks, progress and favorite
 * sync, live TV import and source blocks on mirrored libraries. Many steps are carried out by
 * background rounds on the hosts. The tests force those rounds through Sync endpoints or poll with
 * Until until the result appears. Several assertions read the plugin stores straight from a host's
 * data folder with MultiStore or WishlistStore, rather than going through the API. One test checks
 * MultiSyncEngine.Merge directly, without any host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Host;
using Jellyfin.Plugin.BetterJellyfin.Services;
using static Jellyfin.Plugin.BetterJellyfin.Tests.JsonExtensions;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Multi part 3 on two paired hosts: share requests, wishes between servers, the all-users view and blocks.</summary>
public class MultiSyncTests : IClassFixture<PairedHosts>
{
    private const string Admin = "/BetterJellyfin/Multi/Admin/";
    private readonly PairedHosts _hosts;

    public MultiSyncTests(PairedHosts hosts) => _hosts = hosts;

    /// <summary>A asks B for a share; B's admin decides; the request's state as A sees it.</summary>
    private async Task<string> AskAsync(string kind, string target, bool approve)
    {
        Assert.True((await _hosts.AdminA.PostJsonAsync(Admin + "ShareRequests/Send/" + _hosts.IdB, new { Kind = kind, Target = target, Note = "Bitte" }))["ok"]!.GetValue<bool>());
        // Single implies that B's incoming list holds only the one undecided request from A at
        // this point.
        var incoming = (await _hosts.AdminB.GetJsonAsync(Admin + "ShareRequests"))["incoming"]!.AsArray().Single(r => r!["instanceId"]!.GetValue<string>() == _hosts.IdA)!;
        Assert.Equal("Bitte", incoming["note"]!.GetValue<string>());
        var id = incoming["id"]!.GetValue<string>();
        Assert.True((await _hosts.AdminB.PostJsonAsync($"{Admin}ShareRequests/Decide/{_hosts.IdA}/{id}", new { Approve = approve }))["ok"]!.GetValue<bool>());
        // A has exactly one peer, B, so Single picks B's entry.
        var peer = (await _hosts.AdminA.GetJsonAsync(Admin + "ShareRequests"))["peers"]!.AsArray().Single()!;
        return peer["requests"]!.AsArray().Single(r => r!["id"]!.GetValue<string>() == id)!["status"]!.GetValue<string>();
    }

    [Fact]
    public async Task ShareRequestsAreSentDecidedAndCanBeSwitchedOff()
    {
        // The rejection and then the approval both come back to A; once approved, "stats" is no
        // longer offered, while the "wishlist" target still is.
        Assert.Equal("rejected", await AskAsync("stats", string.Empty, false));
        Assert.Equal("approved", await AskAsync("stats", string.Empty, true));
        var options = (await _hosts.AdminA.GetJsonAsync(Admin + "ShareRequests"))["peers"]![0]!["options"]!.AsArray();
        Assert.DoesNotContain(options, o => o!["kind"]!.GetValue<string>() == "stats");
        Assert.Contains(options, o => o!["target"]!.GetValue<string>() == "wishlist");

        // With requests from A switched off on B, A's send fails; they are switched on again for
        // other tests.
        Assert.True((await _hosts.AdminB.PostJsonAsync(Admin + "ShareRequests/Allow/" + _hosts.IdA, new { Allow = false }))["ok"]!.GetValue<bool>());
        Assert.False((await _hosts.AdminA.PostJsonAsync(Admin + "ShareRequests/Send/" + _hosts.IdB, new { Kind = "feature", Target = "wishlist" }))["ok"]!.GetValue<bool>());
        Assert.True((await _hosts.AdminB.PostJsonAsync(Admin + "ShareRequests/Allow/" + _hosts.IdA, new { Allow = true }))["ok"]!.GetValue<bool>());
    }

    [Fact]
    public async Task AWishGoesToThePeerAndItsStatusComesBack()
    {
        var (radarrApp, radarr) = await StandIns.StartAsync("radarr");
        await using var _ = radarrApp;
        await _hosts.AdminB.PostJsonAsync("/BetterJellyfin/Arr/radarr", new { Name = "Filme", Url = radarr.ToString().TrimEnd('/'), ApiKey = "radarr-key" });
        // Both features have to be approved before B offers them.
        Assert.Equal("approved", await AskAsync("feature", "wishlist", true));
        Assert.Equal("approved", await AskAsync("feature", "downloads", true));
        // A Test refresh brings B's features to A, in the exact order wishlist, then downloads.
        var features = (await _hosts.AdminA.PostJsonAsync(Admin + "Instances/" + _hosts.IdB + "/Test"))["instance"]!["Features"]!.AsArray().Select(f => f!.GetValue<string>());
        Assert.Equal(["wishlist", "downloads"], features);

        // The wish is made on A with TargetInstance B, so it goes to B rather than staying local.
        var wish = (await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Wishlist/Seerr", new { Type = "Movie", Title = "Ronin", Year = 1998, Tmdb = "8195", TargetInstance = _hosts.IdB }))["wish"]!;
        var id = wish["Id"]!.GetValue<string>();
        // A changed note nudges the round: the wish goes to B with its note.
        Assert.Equal(HttpStatusCode.NoContent, (await _hosts.AdminA.PostAsJsonAsync($"/BetterJellyfin/Wishlist/{id}/Note", new { Note = "In 4K" })).StatusCode);
        var pathsB = new ServerPaths(_hosts.B.DataPath);
        // Polls B's store until a wish with OriginWishId equal to A's wish id appears.
        var arrived = await Until(() => Task.FromResult(WishlistStore.Read(pathsB).Items.Find(w => w.OriginWishId == id)), w => w != null);
        // On B the wish carries A's admin name followed by A's display name in parentheses,
        // together with the note set after it was made.
        Assert.Equal(("Ronin", "In 4K", "admin (Alpha)", "8195"), (arrived!.Title, arrived.Note, arrived.UserName, arrived.Tmdb));

        // B's admin finishes it; A's message nudges A's next round, which carries the message to B's list and
        // takes the status and reply back.
        await _hosts.AdminB.PostJsonAsync($"/BetterJellyfin/Wishlist/{arrived.Id}/Status", new { Status = "done", Reply = "Ist da" });
        await _hosts.AdminA.PostJsonAsync($"/BetterJellyfin/Wishlist/{id}/Message", new { Text = "Danke dir" });
        var pathsA = new ServerPaths(_hosts.A.DataPath);
        // Polls A's store until the wish shows "done"; A's copy also carries its own id as
        // RemoteId.
        var back = await Until(() => Task.FromResult(WishlistStore.Read(pathsA).Items.Single(w => w.Id == id)), w => w.Status == "done");
        Assert.Equal(("done", "Ist da", id), (back.Status, back.Reply, back.RemoteId));
        // B's API lists the message under lower-case keys; polling stops once a message is there.
        var onB = await Until(async () => (await _hosts.AdminB.GetJsonAsync("/BetterJellyfin/Wishlist"))["items"]!.AsArray().Single(i => i!["id"]!.GetValue<string>() == arrived.Id)!["messages"]!.AsArray(), m => m.Count > 0);
        Assert.Equal(("admin", "Danke dir"), (onB.Single()!["author"]!.GetValue<string>(), onB.Single()!["text"]!.GetValue<string>()));
        await _hosts.AdminA.PostAsJsonAsync($"/BetterJellyfin/Wishlist/{id}/Note", new { Note = "Danke" });
        // A later note on A also reaches B's copy, and polling stops when it shows "Danke".
        Assert.Equal("Danke", (await Until(() => Task.FromResult(WishlistStore.Read(pathsB).Items.Single(w => w.Id == arrived.Id)), w => w.Note == "Danke")).Note);
    }

    [Fact]
    public async Task AllUsersListsPeerAccountsLocksThemAndSendsBlocks()
    {
        var bob = await _hosts.AdminB.PostJsonAsync("/Users/New", new { Name = "bob", Password = "bob-pw" });
        var bobId = bob["Id"]!.GetValue<string>();
        // A small body that B stores as the user's image; it is sent base64-encoded with an
        // image/png content type.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        var image = new StringContent(Convert.ToBase64String(png));
        image.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
        (await _hosts.AdminB.PostAsync("/UserImage?userId=" + bobId, image)).EnsureSuccessStatusCode();
        // Before B shares its users, A's all-users view reports exactly one problem.
        Assert.Single((await _hosts.AdminA.GetJsonAsync(Admin + "AllUsers"))["problems"]!.AsArray());
        // B lets A view, lock and unlock its accounts.
        Assert.True((await _hosts.AdminB.PostJsonAsync(Admin + "AllUsers/Share/" + _hosts.IdA, new { Actions = new[] { "view", "lock", "unlock" } }))["ok"]!.GetValue<bool>());

        var all = await _hosts.AdminA.GetJsonAsync(Admin + "AllUsers");
        var row = all["central"]!.AsArray().Single(u => u!["name"]!.GetValue<string>() == "bob")!;
        Assert.Equal(_hosts.IdB, row["instance"]!.GetValue<string>());
        // The row lists only the actions that change an account, lock and unlock, even though view
        // was shared as well.
        Assert.Equal(["lock", "unlock"], row["actions"]!.AsArray().Select(a => a!.GetValue<string>()));
        Assert.NotEmpty(row["image"]!.GetValue<string>());
        // Through A, the image fetched from B comes back as the exact bytes that were uploaded.
        Assert.Equal(png, await _hosts.AdminA.GetByteArrayAsync($"{Admin}AllUsers/Image/{_hosts.IdB}/{bobId}"));

        var addressB = "https://127.0.0.1:" + _hosts.PortB;
        Assert.True((await _hosts.AdminA.PostJsonAsync(Admin + "AllUsers/Action", new { InstanceId = _hosts.IdB, UserId = bobId, Action = "lock" }))["ok"]!.GetValue<bool>());
        // Once locked through A, the account can no longer sign in on B, and A's view shows it as
        // Disabled.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _hosts.Client(addressB).PostAsJsonAsync("/Users/AuthenticateByName", new { Username = "bob", Pw = "bob-pw" })).StatusCode);
        Assert.True((await _hosts.AdminA.GetJsonAsync(Admin + "AllUsers"))["central"]!.AsArray().Single(u => u!["name"]!.GetValue<string>() == "bob")!["Disabled"]!.GetValue<bool>());
        // Locking B's own admin, found through Users/Me on B, is refused.
        Assert.False((await _hosts.AdminA.PostJsonAsync(Admin + "AllUsers/Action", new { InstanceId = _hosts.IdB, UserId = (await _hosts.AdminB.GetJsonAsync("/Users/Me"))["Id"]!.GetValue<string>(), Action = "lock" }))["ok"]!.GetValue<bool>());
        Assert.True((await _hosts.AdminA.PostJsonAsync(Admin + "AllUsers/Action", new { InstanceId = _hosts.IdB, UserId = bobId, Action = "unlock" }))["ok"]!.GetValue<bool>());
        // After the unlock, SignInAsync succeeds again; it would throw if B still refused the
        // account.
        await _hosts.SignInAsync(addressB, "bob", "bob-pw");

        var block = new { InstanceId = _hosts.IdB, UserId = bobId, Name = "bob", Blocked = true, Titles = new[] { new { Id = Guid.NewGuid().ToString("N"), Title = "Heat" } }, LiveAll = true };
        // The block carries titles and LiveAll, and delivered reports that B accepted it.
        Assert.True((await _hosts.AdminA.PostJsonAsync(Admin + "AllUsers/Block", block))["delivered"]!.GetValue<bool>());
        // B keeps the block under its record for A, with the user id and the LiveAll flag.
        var received = MultiStore.Read(new ServerPaths(_hosts.B.DataPath)).Instances.Single(i => i.Id == _hosts.IdA).ReceivedBlocks.Single();
        Assert.Equal((bobId, true), (received.Id, received.LiveAll));
    }

    [Fact]
    public async Task PlayedStateAndPositionReachTheSameTitleForTheMappedUserOnThePeer()
    {
        var central = Guid.NewGuid().ToString("N");
        var found = new List<(string User, string Item)>();
        // Each host gets the same film, a library for it and an account, so both sides have a
        // matching item and user.
        foreach (var (host, admin, port) in new[] { (_hosts.A, _hosts.AdminA, _hosts.PortA), (_hosts.B, _hosts.AdminB, _hosts.PortB) })
        {
            var media = Path.Combine(host.DataPath, "sync");
            // The tmdbid in the folder name gives both hosts the same key for the film.
            AdminTests.Video(media, "Heat (1995) [tmdbid-949]/Heat.mkv");
            (await admin.PostAsync($"/Library/VirtualFolders?name=Sync&collectionType=movies&refreshLibrary=true&paths={Uri.EscapeDataString(media)}", null)).EnsureSuccessStatusCode();
            var user = (await admin.PostJsonAsync("/Users/New", new { Name = "cara", Password = "cara-pw" }))["Id"]!.GetValue<string>();
            // The same central user has an account on each side (as a directory push leaves it).
            MultiStore.Update(new ServerPaths(host.DataPath), d => { d.Shadows.Add(new MultiShadow { LocalId = user, CentralId = central, Name = "cara", Allowed = true, Permissions = [MultiAccess.ProgressSync, MultiAccess.RightOfArea("favorites")] }); return 0; });
            var items = await admin.GetJsonAsync("/Items?recursive=true");
            // Records the local user and item ids; index 0 is A and index 1 is B.
            found.Add((user, items["Items"]!.AsArray().Single(i => i!["Name"]!.GetValue<string>() == "Heat" && i["Type"]!.GetValue<string>() == "Movie")!["Id"]!.GetValue<string>()));
        }

        // A sends progress and favorites out to B, and B takes them in from A.
        Assert.True((await _hosts.AdminA.PostJsonAsync(Admin + "Sync/Instances/" + _hosts.IdB, new Dictionary<string, string> { ["progress"] = "out", ["favorites"] = "out" }))["ok"]!.GetValue<bool>());
        Assert.True((await _hosts.AdminB.PostJsonAsync(Admin + "Sync/Instances/" + _hosts.IdA, new Dictionary<string, string> { ["progress"] = "in", ["favorites"] = "in" }))["ok"]!.GetValue<bool>());
        var cara = await _hosts.SignInAsync("https://127.0.0.1:" + _hosts.PortA, "cara", "cara-pw");
        var onB = $"/UserItems/{found[1].Item}/UserData?userId={found[1].User}";
        // The first stop at 5,000,000 ticks should reach B as a position of 5,000,000 with Played
        // false; the second, at 20,000,000, should reach B as played with the position reset to 0.
        foreach (var (position, played) in new[] { (5_000_000L, false), (20_000_000L, true) })
        {
            (await cara.PostAsJsonAsync("/Sessions/Playing/Stopped", new { ItemId = Guid.Parse(found[0].Item), PositionTicks = position })).EnsureSuccessStatusCode();
            // Sync/Run forces a round at once, so the change reaches B before the check.
            await _hosts.AdminA.PostJsonAsync(Admin + "Sync/Run");
            var data = await _hosts.AdminB.GetJsonAsync(onB);
            Assert.Equal((played ? 0 : position, played), (data["PlaybackPositionTicks"]!.GetValue<long>(), data["Played"]!.GetValue<bool>()));
        }

        (await cara.PostAsync($"/UserFavoriteItems/{found[0].Item}", null)).EnsureSuccessStatusCode();
        await _hosts.AdminA.PostJsonAsync(Admin + "Sync/Run");
        Assert.True((await _hosts.AdminB.GetJsonAsync(onB))["IsFavorite"]!.GetValue<bool>());

        // B only takes in: what cara does there stays on B.
        var caraB = await _hosts.SignInAsync("https://127.0.0.1:" + _hosts.PortB, "cara", "cara-pw");
        (await caraB.PostAsJsonAsync("/Sessions/Playing/Stopped", new { ItemId = Guid.Parse(found[1].Item), PositionTicks = 7_000_000L })).EnsureSuccessStatusCode();
        await _hosts.AdminB.PostJsonAsync(Admin + "Sync/Run");
        // A's position stays 0 from the earlier played mark.
        Assert.Equal(0, (await _hosts.AdminA.GetJsonAsync($"/UserItems/{found[0].Item}/UserData?userId={found[0].User}"))["PlaybackPositionTicks"]!.GetValue<long>());
        var state = await _hosts.AdminA.GetJsonAsync(Admin + "Sync");
        // A's queue for B has nothing waiting, since nothing from B was queued for A.
        Assert.Equal(0, state["queues"]!.AsArray().Single(q => q!["id"]!.GetValue<string>() == _hosts.IdB)!["waiting"]!.GetValue<int>());
    }

    [Fact]
    public void ARecordIsAppliedOnceAndAnOlderOneNotAtAll()
    {
        // Checks MultiSyncEngine on its own, with empty sync data and no host.
        var engine = new MultiSyncEngine(new MultiSyncData());
        var now = DateTime.UtcNow;
        // Every event is the same except for UpdatedAt, so only the time decides the outcome.
        MultiSyncEvent Event(DateTime at) => new() { UserId = new string('a', 32), Keys = ["movie/tmdb:949"], Area = "progress", Position = 5, Origin = new string('b', 32), UpdatedAt = at };
        Assert.Equal(MultiSyncOutcome.Applied, engine.Merge(Event(now), now).Outcome);
        // The same event a second time counts as Duplicate; one a minute older counts as Stale;
        // one a day in the future is rejected as Invalid.
        Assert.Equal(MultiSyncOutcome.Duplicate, engine.Merge(Event(now), now).Outcome);
        Assert.Equal(MultiSyncOutcome.Stale, engine.Merge(Event(now.AddMinutes(-1)), now).Outcome);
        Assert.Equal(MultiSyncOutcome.Invalid, engine.Merge(Event(now.AddDays(1)), now).Outcome);
    }

    [Fact]
    public async Task APeersSharedChannelsAreImportedAsTunerAndGuideAndPlayThroughItsStream()
    {
        // B has an M3U tuner with three channels, their logos and their guide; it shares its live TV with A, channel "Zwei" excepted.
        var tv = Directory.CreateDirectory(Path.Combine(_hosts.B.DataPath, "tv")).FullName;
        // 5000 bytes whose values count up and wrap, so comparing the stream later checks both the
        // order and the length.
        var eins = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(tv, "eins.ts"), eins);
        File.WriteAllBytes(Path.Combine(tv, "zwei.ts"), new byte[100]);
        byte[] logo = [0x89, 0x50, 0x4E, 0x47, 1], news = [0x89, 0x50, 0x4E, 0x47, 2], drei = [0x89, 0x50, 0x4E, 0x47, 3];
        File.WriteAllBytes(Path.Combine(tv, "logo.png"), logo);
        File.WriteAllBytes(Path.Combine(tv, "news.png"), news);
        File.WriteAllBytes(Path.Combine(tv, "drei.png"), drei);
        // The playlist gives Eins and Zwei the same logo and Drei its own.
        File.WriteAllText(Path.Combine(tv, "b.m3u"), $"#EXTM3U\n#EXTINF:-1 tvg-chno=\"1\" tvg-logo=\"{tv}/logo.png\",Eins\n{tv}/eins.ts\n#EXTINF:-1 tvg-chno=\"2\" tvg-logo=\"{tv}/logo.png\",Zwei\n{tv}/zwei.ts\n#EXTINF:-1 tvg-chno=\"3\" tvg-logo=\"{tv}/drei.png\",Drei\n{tv}/drei.ts\n");
        await _hosts.AdminB.PostJsonAsync("/LiveTv/TunerHosts", new { Type = "m3u", Url = Path.Combine(tv, "b.m3u") });
        var now = DateTime.UtcNow;
        // Times use the XMLTV form, for example "20240101120000 +0000", formatted with the
        // invariant culture.
        string At(int hours) => now.AddHours(hours).ToString("yyyyMMddHHmmss +0000", System.Globalization.CultureInfo.InvariantCulture);
        // Channel 1 gets two programmes, Nachrichten (with an icon) and Wetter, and channel 2 gets
        // Sport.
        File.WriteAllText(Path.Combine(tv, "guide.xml"), $"<tv><programme start=\"{At(-1)}\" stop=\"{At(1)}\" channel=\"1\"><title>Nachrichten</title><icon src=\"{tv}/news.png\" /></programme><programme start=\"{At(1)}\" stop=\"{At(2)}\" channel=\"1\"><title>Wetter</title></programme><programme start=\"{At(0)}\" stop=\"{At(1)}\" channel=\"2\"><title>Sport</title></programme></tv>");
        await _hosts.AdminB.PostJsonAsync("/LiveTv/ListingProviders", new { Type = "xmltv", Path = Path.Combine(tv, "guide.xml") });
        // Maps B's channel names to their item ids, for the exclusion and the image request below.
        var channels = (await _hosts.AdminB.GetJsonAsync("/Items?recursive=true"))["Items"]!.AsArray().Where(i => i!["Type"]!.GetValue<string>() == "TvChannel").ToDictionary(i => i!["Name"]!.GetValue<string>(), i => i!["Id"]!.GetValue<string>());
        Assert.True((await _hosts.AdminB.PostJsonAsync($"{Admin}Instances/{_hosts.IdA}/Share", new { ShareLiveTv = true }))["ok"]!.GetValue<bool>());
        // The outgoing exclusion keeps Zwei out of what B shares with A.
        await _hosts.AdminB.PostJsonAsync($"{Admin}Instances/{_hosts.IdA}/Exclude", new { Side = "out", Tokens = new[] { MultiLiveTv.Token(channels["Zwei"]) } });

        // A imports B's live TV: the watcher's next minute runs the catalog and with it the import.
        async Task<List<JsonNode?>> ItemsOfA(string type) => (await _hosts.AdminA.GetJsonAsync("/Items?recursive=true"))["Items"]!.AsArray().Where(i => i!["Type"]!.GetValue<string>() == type).ToList();
        Assert.True((await _hosts.AdminA.PostJsonAsync($"{Admin}Instances/{_hosts.IdB}/Share", new { ImportLiveTv = true }))["ok"]!.GetValue<bool>());
        // Polls A's store until its record for B shows imported guide programmes.
        var multi = await Until(() => Task.FromResult(MultiStore.Read(new ServerPaths(_hosts.A.DataPath)).Instances.Single(i => i.Id == _hosts.IdB)), m => m.LiveGuideCount > 0, 1800);
        var imported = await ItemsOfA("TvChannel");
        // Only Drei and Eins are imported, because Zwei is excluded.
        Assert.Equal(["Drei", "Eins"], imported.Select(i => i!["Name"]!.GetValue<string>()).Order());
        // Two channels and two programmes, since Sport belongs to the excluded channel; there is
        // no error, and both a tuner id and a guide id were set.
        Assert.Equal((2, 2, string.Empty, true, true), (multi.LiveCount, multi.LiveGuideCount, multi.LiveError, multi.LiveTunerId.Length > 0, multi.LiveGuideId.Length > 0));
        // B's programmes on the shared channel become programmes of A's imported channel.
        Assert.Equal(["Nachrichten", "Wetter"], (await ItemsOfA("Program")).Select(i => i!["Name"]!.GetValue<string>()).Order());

        // A's guide names the channel's logo and the programme's image, fetched from B's Peer/LiveImage; B refuses the unshared channel's logo.
        var guide = File.ReadAllText(Directory.GetFiles(Path.Combine(_hosts.A.DataPath, "plugins", "configurations", "BetterJellyfin"), "livetv-*.xml").Single());
        // A's guide file names three images, the Eins logo, the news icon and the Drei logo;
        // sorted by last byte (1, 2, 3), they match B's files.
        Assert.Equal([logo, news, drei], System.Text.RegularExpressions.Regex.Matches(guide, "<icon src=\"([^\"]+)\"").Select(m => File.ReadAllBytes(m.Groups[1].Value)).OrderBy(b => b[^1]));
        // Even a correctly signed request from A gets 404 for the excluded channel's image.
        Assert.Equal(HttpStatusCode.NotFound, (await _hosts.AsAAsync("/BetterJellyfin/Multi/Peer/LiveImage/" + channels["Zwei"])).StatusCode);

        // Each logo address in A's playlist answers on A with B's bytes.
        var playlist = Directory.GetFiles(Path.Combine(_hosts.A.DataPath, "plugins", "configurations", "BetterJellyfin"), "livetv-*.m3u").Single();
        // Only the path and query of each logo URL are kept, so they can be fetched through A's
        // admin client.
        var logos = System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(playlist), "tvg-logo=\"([^\"]+)\"").Select(m => new Uri(m.Groups[1].Value).PathAndQuery);
        Assert.Equal([logo, drei], (await Task.WhenAll(logos.Select(l => _hosts.AdminA.GetByteArrayAsync(l)))).OrderBy(b => b[^1]));

        // The imported channel plays from B through A's live stream address.
        var lines = File.ReadAllLines(playlist);
        // The stream URL is the line that follows Eins's EXTINF entry.
        var url = new Uri(lines[Array.FindIndex(lines, l => l.EndsWith(",Eins", StringComparison.Ordinal)) + 1]);
        // A HEAD request reports 200 and video/mp2t without reading the stream.
        var head = await _hosts.AdminA.SendAsync(new HttpRequestMessage(HttpMethod.Head, url.PathAndQuery));
        Assert.Equal((HttpStatusCode.OK, "video/mp2t"), (head.StatusCode, head.Content.Headers.ContentType?.MediaType));

        // A live stream has no end: the first bytes are read, then the client goes.
        using var live = await _hosts.AdminA.GetAsync(url.PathAndQuery, HttpCompletionOption.ResponseHeadersRead);
        var got = new byte[eins.Length];
        await (await live.Content.ReadAsStreamAsync()).ReadExactlyAsync(got);
        Assert.Equal(eins, got);

        // B blocks A's user from its channels: the block goes to A, which keeps her from the channel.
        var dora = (await _hosts.AdminA.PostJsonAsync("/Users/New", new { Name = "dora", Password = "dora-pw" }))["Id"]!.GetValue<string>();
        var doraA = await _hosts.SignInAsync("https://127.0.0.1:" + _hosts.PortA, "dora", "dora-pw");
        var info = $"/Items/{imported[0]!["Id"]!.GetValue<string>()}/PlaybackInfo";
        // Before the block, the new user on A may get playback info for the imported channel.
        Assert.Equal(HttpStatusCode.OK, (await doraA.PostAsync(info, null)).StatusCode);
        Assert.True((await _hosts.AdminB.PostJsonAsync(Admin + "AllUsers/Block", new { InstanceId = _hosts.IdA, UserId = dora, Name = "dora", Blocked = true, LiveAll = true }))["delivered"]!.GetValue<bool>());
        // After B's block with LiveAll, A refuses that user with 403, while A's admin still gets
        // 200.
        Assert.Equal(HttpStatusCode.Forbidden, (await doraA.PostAsync(info, null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _hosts.AdminA.PostAsync(info, null)).StatusCode);

        // Import turned off: the next catalog run removes B's channels from A.
        Assert.True((await _hosts.AdminA.PostJsonAsync($"{Admin}Instances/{_hosts.IdB}/Share", new { ImportLiveTv = false }))["ok"]!.GetValue<bool>());
        // The Media/Multi/Sync call runs the catalog at once, and with the import off, B's
        // channels are removed from A.
        await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Media/Multi/Sync");
        Assert.Empty(await ItemsOfA("TvChannel"));
    }

    [Fact]
    public async Task ABlockFromTheSourceKeepsTheUserFromItsSharedLibraryAndTitle()
    {
        // B shares a library with A, which mirrors it; A's user emil may play the film.
        var media = Path.Combine(_hosts.B.DataPath, "blocked", "Film (2020)");
        Directory.CreateDirectory(media);
        File.WriteAllBytes(Path.Combine(media, "Film (2020).mkv"), new byte[2048]);
        // The nfo gives the film its title, year and an IMDb id.
        File.WriteAllText(Path.Combine(media, "Film (2020).nfo"), "<movie><title>Film</title><year>2020</year><uniqueid type=\"imdb\">tt0000042</uniqueid></movie>");
        (await _hosts.AdminB.PostAsync($"/Library/VirtualFolders?name=Filme&collectionType=movies&refreshLibrary=true&paths={Uri.EscapeDataString(Path.GetDirectoryName(media)!)}", null)).EnsureSuccessStatusCode();
        // Reads B's library id from B's merged view; it is used for the share and the library
        // block.
        var library = (await _hosts.AdminB.GetJsonAsync(Admin + "Merged"))["local"]!.AsArray().Single(l => l!["name"]!.GetValue<string>() == "Filme")!["id"]!.GetValue<string>();
        var film = (await _hosts.AdminB.GetJsonAsync("/Items?recursive=true&searchTerm=Film"))["Items"]!.AsArray().Single(i => i!["Name"]!.GetValue<string>() == "Film")!["Id"]!.GetValue<string>();
        await _hosts.AdminA.PostJsonAsync($"{Admin}Instances/{_hosts.IdB}/Share", new { Import = true });
        // A turns the import on and B shares the library out; the sync that follows on A writes
        // the mirror folder.
        await _hosts.AdminB.PostJsonAsync($"{Admin}Instances/{_hosts.IdA}/Share", new { ShareOut = new[] { library } });
        await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Media/Multi/Sync");
        var mirror = Path.Combine(_hosts.A.DataPath, "data", "betterjellyfin-shared", "Movies");
        (await _hosts.AdminA.PostAsync($"/Library/VirtualFolders?name=Geteilt&collectionType=movies&refreshLibrary=true&paths={Uri.EscapeDataString(mirror)}", null)).EnsureSuccessStatusCode();
        var mirrored = (await _hosts.AdminA.GetJsonAsync("/Items?recursive=true&searchTerm=Film"))["Items"]!.AsArray().Single(i => i!["Name"]!.GetValue<string>() == "Film")!["Id"]!.GetValue<string>();
        var emil = (await _hosts.AdminA.PostJsonAsync("/Users/New", new { Name = "emil", Password = "emil-pw" }))["Id"]!.GetValue<string>();
        var client = await _hosts.SignInAsync("https://127.0.0.1:" + _hosts.PortA, "emil", "emil-pw");
        var info = $"/Items/{mirrored}/PlaybackInfo";
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync(info, null)).StatusCode);
        // The token is the last path segment of the URL stored in the mirror's single .strm file.
        var token = File.ReadAllText(Directory.GetFiles(mirror, "*.strm", SearchOption.AllDirectories).Single()).Trim().Split('/')[^1];
        var ranged = new HttpRequestMessage(HttpMethod.Get, "/BetterJellyfin/Multi/Stream/" + token) { Headers = { Range = new System.Net.Http.Headers.RangeHeaderValue(0, 99) } };
        // A ranged request for bytes 0 to 99 through A's stream address returns 206.
        Assert.Equal(HttpStatusCode.PartialContent, (await client.SendAsync(ranged)).StatusCode);

        // B's all-users view shows what emil took, and finds the title to block.
        var seen = (await _hosts.AdminB.GetJsonAsync(Admin + "AllUsers/History"))!.AsArray().Single()!;
        Assert.Equal((_hosts.IdA, "Film", "emil"), (seen["instance"]!.GetValue<string>(), seen["Title"]!.GetValue<string>(), seen["Name"]!.GetValue<string>()));
        // A search for "Fil" finds the film's title, so it can be blocked.
        Assert.Contains("Film", (await _hosts.AdminB.GetJsonAsync(Admin + "AllUsers/Titles?q=Fil")).ToJsonString());

        // B blocks emil from the library, then from the title alone, then not at all.
        async Task Expect(object block, HttpStatusCode status)
        {
            Assert.True((await _hosts.AdminB.PostJsonAsync(Admin + "AllUsers/Block", block))["delivered"]!.GetValue<bool>());
            Assert.Equal(status, (await client.PostAsync(info, null)).StatusCode);
        }

        // Blocking the library, and then only the title, both give 403; Blocked false gives 200
        // again.
        await Expect(new { InstanceId = _hosts.IdA, UserId = emil, Blocked = true, Libraries = new[] { library } }, HttpStatusCode.Forbidden);
        await Expect(new { InstanceId = _hosts.IdA, UserId = emil, Blocked = true, Titles = new[] { new { Id = film, Title = "Film" } } }, HttpStatusCode.Forbidden);
        await Expect(new { InstanceId = _hosts.IdA, UserId = emil, Blocked = false }, HttpStatusCode.OK);
    }
}

