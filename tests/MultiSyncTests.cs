using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Host;
using Jellyfin.Plugin.BetterJellyfin.Services;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Multi part 3 on two paired hosts: share requests, wishes between servers, the all-users view and blocks.</summary>
public class MultiSyncTests : IClassFixture<PairedHosts>
{
    private const string Admin = "/BetterJellyfin/Multi/Admin/";
    private readonly PairedHosts _hosts;

    public MultiSyncTests(PairedHosts hosts) => _hosts = hosts;

    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var value = await read();
            if (done(value) || i == 100)
            {
                return value;
            }

            await Task.Delay(100);
        }
    }

    /// <summary>A asks B for a share; B's admin decides; the request's state as A sees it.</summary>
    private async Task<string> AskAsync(string kind, string target, bool approve)
    {
        Assert.True((await _hosts.AdminA.PostJsonAsync(Admin + "ShareRequests/Send/" + _hosts.IdB, new { Kind = kind, Target = target, Note = "Bitte" }))["ok"]!.GetValue<bool>());
        var incoming = (await _hosts.AdminB.GetJsonAsync(Admin + "ShareRequests"))["incoming"]!.AsArray().Single(r => r!["instanceId"]!.GetValue<string>() == _hosts.IdA)!;
        Assert.Equal("Bitte", incoming["note"]!.GetValue<string>());
        var id = incoming["id"]!.GetValue<string>();
        Assert.True((await _hosts.AdminB.PostJsonAsync($"{Admin}ShareRequests/Decide/{_hosts.IdA}/{id}", new { Approve = approve }))["ok"]!.GetValue<bool>());
        var peer = (await _hosts.AdminA.GetJsonAsync(Admin + "ShareRequests"))["peers"]!.AsArray().Single()!;
        return peer["requests"]!.AsArray().Single(r => r!["id"]!.GetValue<string>() == id)!["status"]!.GetValue<string>();
    }

    [Fact]
    public async Task ShareRequestsAreSentDecidedAndCanBeSwitchedOff()
    {
        Assert.Equal("rejected", await AskAsync("stats", string.Empty, false));
        Assert.Equal("approved", await AskAsync("stats", string.Empty, true));
        var options = (await _hosts.AdminA.GetJsonAsync(Admin + "ShareRequests"))["peers"]![0]!["options"]!.AsArray();
        Assert.DoesNotContain(options, o => o!["kind"]!.GetValue<string>() == "stats");
        Assert.Contains(options, o => o!["target"]!.GetValue<string>() == "wishlist");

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
        Assert.Equal("approved", await AskAsync("feature", "wishlist", true));
        Assert.Equal("approved", await AskAsync("feature", "downloads", true));
        var features = (await _hosts.AdminA.PostJsonAsync(Admin + "Instances/" + _hosts.IdB + "/Test"))["instance"]!["Features"]!.AsArray().Select(f => f!.GetValue<string>());
        Assert.Equal(["wishlist", "downloads"], features);

        var wish = (await _hosts.AdminA.PostJsonAsync("/BetterJellyfin/Wishlist/Seerr", new { Type = "Movie", Title = "Heat", Year = 1995, Tmdb = "949", TargetInstance = _hosts.IdB }))["wish"]!;
        var id = wish["Id"]!.GetValue<string>();
        // A changed note nudges the round: the wish goes to B with its note.
        Assert.Equal(HttpStatusCode.NoContent, (await _hosts.AdminA.PostAsJsonAsync($"/BetterJellyfin/Wishlist/{id}/Note", new { Note = "In 4K" })).StatusCode);
        var pathsB = new ServerPaths(_hosts.B.DataPath);
        var arrived = await Until(() => Task.FromResult(WishlistStore.Read(pathsB).Items.Find(w => w.OriginWishId == id)), w => w != null);
        Assert.Equal(("Heat", "In 4K", "admin (Alpha)", "949"), (arrived!.Title, arrived.Note, arrived.UserName, arrived.Tmdb));

        // B's admin finishes it; A's next round takes the status and reply back.
        WishlistStore.Update(pathsB, d => (d.Items.Find(w => w.Id == arrived.Id)!.Status, d.Items.Find(w => w.Id == arrived.Id)!.Reply) = ("done", "Ist da"));
        await _hosts.AdminA.PostAsJsonAsync($"/BetterJellyfin/Wishlist/{id}/Note", new { Note = "Danke" });
        var pathsA = new ServerPaths(_hosts.A.DataPath);
        var back = await Until(() => Task.FromResult(WishlistStore.Read(pathsA).Items.Single(w => w.Id == id)), w => w.Status == "done");
        Assert.Equal(("done", "Ist da", id), (back.Status, back.Reply, back.RemoteId));
        Assert.Equal("Danke", (await Until(() => Task.FromResult(WishlistStore.Read(pathsB).Items.Single(w => w.Id == arrived.Id)), w => w.Note == "Danke")).Note);
    }

    [Fact]
    public async Task AllUsersListsPeerAccountsLocksThemAndSendsBlocks()
    {
        var bob = await _hosts.AdminB.PostJsonAsync("/Users/New", new { Name = "bob", Password = "bob-pw" });
        var bobId = bob["Id"]!.GetValue<string>();
        Assert.Single((await _hosts.AdminA.GetJsonAsync(Admin + "AllUsers"))["problems"]!.AsArray());
        Assert.True((await _hosts.AdminB.PostJsonAsync(Admin + "AllUsers/Share/" + _hosts.IdA, new { Actions = new[] { "view", "lock", "unlock" } }))["ok"]!.GetValue<bool>());

        var all = await _hosts.AdminA.GetJsonAsync(Admin + "AllUsers");
        var row = all["central"]!.AsArray().Single(u => u!["name"]!.GetValue<string>() == "bob")!;
        Assert.Equal(_hosts.IdB, row["instance"]!.GetValue<string>());
        Assert.Equal(["lock", "unlock"], row["actions"]!.AsArray().Select(a => a!.GetValue<string>()));

        var addressB = "https://127.0.0.1:" + _hosts.PortB;
        Assert.True((await _hosts.AdminA.PostJsonAsync(Admin + "AllUsers/Action", new { InstanceId = _hosts.IdB, UserId = bobId, Action = "lock" }))["ok"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.Unauthorized, (await _hosts.Client(addressB).PostAsJsonAsync("/Users/AuthenticateByName", new { Username = "bob", Pw = "bob-pw" })).StatusCode);
        Assert.False((await _hosts.AdminA.PostJsonAsync(Admin + "AllUsers/Action", new { InstanceId = _hosts.IdB, UserId = (await _hosts.AdminB.GetJsonAsync("/Users/Me"))["Id"]!.GetValue<string>(), Action = "lock" }))["ok"]!.GetValue<bool>());
        Assert.True((await _hosts.AdminA.PostJsonAsync(Admin + "AllUsers/Action", new { InstanceId = _hosts.IdB, UserId = bobId, Action = "unlock" }))["ok"]!.GetValue<bool>());
        await _hosts.SignInAsync(addressB, "bob", "bob-pw");

        var block = new { InstanceId = _hosts.IdB, UserId = bobId, Name = "bob", Blocked = true, Titles = new[] { new { Id = Guid.NewGuid().ToString("N"), Title = "Heat" } }, LiveAll = true };
        Assert.True((await _hosts.AdminA.PostJsonAsync(Admin + "AllUsers/Block", block))["delivered"]!.GetValue<bool>());
        var received = MultiStore.Read(new ServerPaths(_hosts.B.DataPath)).Instances.Single(i => i.Id == _hosts.IdA).ReceivedBlocks.Single();
        Assert.Equal((bobId, true), (received.Id, received.LiveAll));
        Assert.True(MultiUserRules.LiveBlocked(MultiStore.Read(new ServerPaths(_hosts.B.DataPath)), _hosts.IdA, Guid.NewGuid().ToString("N"), bobId));
    }
}
