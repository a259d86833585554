/*
 * Tests for linking several server instances: which titles count as offline, the firewall on
 * signed peer calls, secret rotation, the on-disk store and secret protection, central login and
 * its lease, outage notices, and the admin, directory and watcher endpoints on a running host. The
 * unit tests build one paired loopback peer with Paired and requests from it with Signed, all
 * against the fixed Now, then call MultiFirewall.Evaluate with a nonce cache and limiter. Sharing
 * those two objects across calls is what lets replay, lockout and rate limits build up. The host
 * tests sign in an admin, save settings through the Settings payload, edit the store directly with
 * MultiStore.Update, and then trigger the service being tested.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Multi part 1 on one host and its rules: settings, the store and secrets, the peer firewall, the directory.</summary>
public class MultiTests
{
    /// <summary>
    /// Fixed clock handed to every time-dependent call, so signature times, expiries and grace
    /// windows give the same result on every run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a paired peer whose ResolvedIps and AllowLoopback admit the default request address
    /// 127.0.0.1. LastDnsOk at Now and SecretExpires a day later keep the peer current. The
    /// Evaluate calls get an opener lambda that returns the 64-character string in place of
    /// whatever is stored in Secret, so that returned string both signs and verifies.
    /// </summary>
    private static (MultiData Data, MultiInstance Peer, string Secret) Paired()
    {
        var peer = new MultiInstance
        {
            Id = "peer1", Name = "B", Domain = "localhost", Paired = true, AllowLoopback = true, Secret = "stored",
            ResolvedIps = ["127.0.0.1"], LastDnsOk = Now, SecretExpires = Now.AddDays(1),
        };
        // FailLimit 3 is what the lockout test counts against, and InstanceId "self" is the value
        // a request's Target must match.
        var data = new MultiData { Enabled = true, InstanceId = "self", FailLimit = 3, Instances = [peer] };
        return (data, peer, new string('s', 64));
    }

    /// <summary>
    /// Builds a request from peer1 with an empty body, and each optional parameter lets a test
    /// break exactly one field. A null signature means sign correctly, while an explicit empty
    /// string produces an unsigned request.
    /// </summary>
    private static MultiPeerRequest Signed(string secret, string method = "GET", string path = "/BetterJellyfin/Multi/Peer/Hello",
        long? time = null, string nonce = "n1", string target = "self", string? signature = null, string ip = "127.0.0.1")
    {
        // Without an explicit time the request is stamped with the same Now that Evaluate
        // receives, so the clock skew is zero.
        var t = time ?? new DateTimeOffset(Now).ToUnixTimeSeconds();
        // The hash of the empty body goes both into BodyHash and into the signed text, so the
        // signature covers exactly the hash the firewall reads.
        var hash = MultiSigning.BodyHash([]);
        return new MultiPeerRequest
        {
            Ip = IPAddress.Parse(ip), IpReliable = true, Sender = "peer1", Target = target, Method = method, Path = path,
            Time = t.ToString(), Nonce = nonce, BodyHash = hash,
            Signature = signature ?? MultiSigning.Sign(secret, method, path, string.Empty, t, nonce, "peer1", target, hash),
        };
    }

    /// <summary>
    /// Each item is an id, a type, an origin tag and an optional parent id, and the map lists
    /// origins that are down. "t" comes from the down origin c, but its version "tb" comes from b,
    /// so "t" only becomes partial. "tc" (a version from c) and "u" (a plain file from c) have no
    /// working copy, so they are offline.
    /// </summary>
    [Fact]
    public void ATitleIsOfflineOnlyWhenAllItsVersionsAreDown()
    {
        // The plain file "t" carries its first source's tag; that source down, its version on B still plays: partial.
        var state = MultiOffline.Compute(
            [new("t", "Movie", "bj-origin-c"), new("tb", "Movie", "bj-origin-b", "t"), new("tc", "Movie", "bj-origin-c", "t"), new("u", "Movie", "bj-origin-c")],
            new Dictionary<string, string> { ["bj-origin-c"] = "Gamma" });
        // Order() sorts the keys so the assertion does not depend on the order of the dictionary.
        Assert.Equal(["tc", "u"], state.Offline.Keys.Order());
        Assert.Equal("Gamma", state.Partial["t"]);
    }

    /// <summary>
    /// Broken signatures, times and targets are expected to give 401, while a wrong source address
    /// or a path not open to peers gives 403.
    /// </summary>
    [Theory]
    [InlineData("ok", 200)]
    [InlineData("unsigned", 401)]
    [InlineData("wrong", 401)]
    [InlineData("stale", 401)]
    [InlineData("target", 401)]
    [InlineData("source", 403)]
    [InlineData("endpoint", 403)]
    public void FirewallRefusesUnsignedWrongStaleForeignAndUnknownCalls(string kind, int status)
    {
        var (data, _, secret) = Paired();
        var request = kind switch
        {
            "unsigned" => Signed(secret, signature: string.Empty),
            "wrong" => Signed(new string('x', 64)),
            "stale" => Signed(secret, time: new DateTimeOffset(Now).ToUnixTimeSeconds() - 121),
            "target" => Signed(secret, target: "other"),
            "source" => Signed(secret, ip: "127.0.0.2"),
            "endpoint" => Signed(secret, path: "/BetterJellyfin/Multi/Admin/State"),
            _ => Signed(secret),
        };
        // Each case gets a new nonce cache and limiter, so no nonce or failure count carries over
        // from another case.
        var decision = MultiFirewall.Evaluate(request, data, new MultiNonceCache(), new MultiLimiter(), Now, _ => secret);
        Assert.Equal(status, decision.Status);
        // Allowed must be true exactly when the status is 200.
        Assert.Equal(status == 200, decision.Allowed);
    }

    [Fact]
    public void FirewallRefusesAReplayLocksTheAddressAfterFailuresAndLimitsTheRate()
    {
        var (data, _, secret) = Paired();
        // The same cache and limiter are used for every call below, so failures, nonces and locks
        // add up across them.
        var nonces = new MultiNonceCache();
        var limiter = new MultiLimiter();
        Assert.True(MultiFirewall.Evaluate(Signed(secret), data, nonces, limiter, Now, _ => secret).Allowed);
        // This is the first request again with the same nonce "n1" and the same time, so it is
        // refused as a repeat and counts as the first failure.
        var replay = MultiFirewall.Evaluate(Signed(secret), data, nonces, limiter, Now, _ => secret);
        Assert.Equal("Wiederholte Anfrage", replay.Reason);

        // FailLimit 3: the replay was the first failure, two wrong signatures lock the address.
        MultiFirewall.Evaluate(Signed("bad"), data, nonces, limiter, Now, _ => secret);
        // The second bad signature is the third failure overall, which reaches FailLimit 3, so
        // this refusal carries the lock suffix.
        Assert.EndsWith("(Adresse gesperrt)", MultiFirewall.Evaluate(Signed("bad"), data, nonces, limiter, Now, _ => secret).Reason);
        // Even a correctly signed request with an unused nonce is now refused, and the lock text
        // is the whole reason.
        Assert.Equal("Adresse gesperrt", MultiFirewall.Evaluate(Signed(secret, nonce: "n2"), data, nonces, limiter, Now, _ => secret).Reason);

        // The nonce cache and data are still the shared ones, yet a new limiter lets calls pass
        // again, so the lock is kept in the limiter. The nonces r0 to r2 avoid any replay refusal.
        data.PeerIpPerMinute = 2;
        var fresh = new MultiLimiter();
        var statuses = Enumerable.Range(0, 3).Select(i => MultiFirewall.Evaluate(Signed(secret, nonce: "r" + i), data, nonces, fresh, Now, _ => secret).Status).ToList();
        // With two calls allowed per address and minute, the third call at the same Now is
        // answered with 429.
        Assert.Equal([200, 200, 429], statuses);
    }

    [Fact]
    public void RotationKeepsTheOldSecretForItsGraceOnly()
    {
        // The request is signed with the secret that only PreviousSecret opens to, while the
        // current Secret opens to a different one. Success therefore proves the firewall falls
        // back to the previous secret.
        var (data, peer, secret) = Paired();
        peer.Secret = "new";
        peer.PreviousSecret = "old";
        peer.PreviousUntil = Now.AddMinutes(10);
        string Open(string s) => s == "old" ? secret : new string('n', 64);
        Assert.True(MultiFirewall.Evaluate(Signed(secret), data, new MultiNonceCache(), new MultiLimiter(), Now, Open).Allowed);
        // When PreviousUntil equals Now the grace has already ended, so the boundary itself counts
        // as expired.
        peer.PreviousUntil = Now;
        Assert.Equal(401, MultiFirewall.Evaluate(Signed(secret), data, new MultiNonceCache(), new MultiLimiter(), Now, Open).Status);
    }

    [Fact]
    public void StoreKeepsItsIdMarksAnUnreadableFileAndSecretsRefuseTampering()
    {
        // A unique temporary root keeps runs apart, and the finally block removes it even if an
        // assertion fails.
        var root = Path.Combine(Path.GetTempPath(), "bj-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            IApplicationPaths paths = new Host.ServerPaths(root);
            // The first Read yields a 32-character id, and the Update that follows must not
            // replace it.
            var id = MultiStore.Read(paths).InstanceId;
            Assert.Equal(32, id.Length);
            MultiStore.Update(paths, d => d.DisplayName = "A");
            Assert.Equal(id, MultiStore.Read(paths).InstanceId);

            // The protected form must not contain the plain text. Replacing its last four
            // characters makes Unprotect return null rather than throw.
            var stored = MultiSecrets.Protect(paths, "geheim");
            Assert.DoesNotContain("geheim", stored);
            Assert.Equal("geheim", MultiSecrets.Unprotect(paths, stored));
            Assert.Null(MultiSecrets.Unprotect(paths, stored[..^4] + "AAAA"));
            // The hash of a password verifies, and a password differing in its last character does
            // not.
            Assert.True(MultiPassword.Verify(MultiPassword.Hash("pw-12345"), "pw-12345"));
            Assert.False(MultiPassword.Verify(MultiPassword.Hash("pw-12345"), "pw-12346"));

            var file = Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "multi.json");
            File.WriteAllText(file, "{ kaputt");
            // Read reports a broken file through Unreadable instead of throwing. Update refuses
            // with InvalidOperationException and leaves the file's bytes unchanged, so a damaged
            // store is never overwritten with defaults.
            Assert.True(MultiStore.Read(paths).Unreadable);
            Assert.Throws<InvalidOperationException>(() => MultiStore.Update(paths, d => 0));
            Assert.Equal("{ kaputt", File.ReadAllText(file));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void CentralLoginNeedsTheRightPasswordLoginRightAndNoLockAndTheLeaseRuns()
    {
        // The user holds the builtin role "user" and a grant to every library on peer1. With
        // LeaseHours 2 the lease is measured from LastDirectoryAt.
        var d = new MultiData { InstanceId = "self", Roles = MultiAccess.BuiltinRoles(), LeaseHours = 2 };
        var user = new MultiCentralUser { Id = "u1", Name = "anna", PasswordHash = MultiPassword.Hash("pw-12345"), RoleIds = ["user"], Grants = [new MultiGrant { InstanceId = "peer1", AllLibraries = true }] };
        d.Users.Add(user);
        d.Instances.Add(new MultiInstance { Id = "peer1" });
        var limiter = new MultiLimiter();
        // One limiter is shared, so the failed attempts below add up on it.
        Assert.True(MultiAccess.CheckLogin(d, "peer1", "u1", "pw-12345", limiter, Now));
        Assert.False(MultiAccess.CheckLogin(d, "peer1", "u1", "falsch", limiter, Now));
        // The right password still fails for an instance the user holds no grant on.
        Assert.False(MultiAccess.CheckLogin(d, "other", "u1", "pw-12345", limiter, Now));
        Assert.Single(MultiAccess.EntriesFor(d, "peer1"));
        // An instance-scoped lock on peer1 blocks login with the right password and drops the
        // user's entry for that instance.
        user.Locks.Add(new MultiLock { Scope = "instance", Target = "peer1" });
        Assert.False(MultiAccess.CheckLogin(d, "peer1", "u1", "pw-12345", limiter, Now));
        Assert.Empty(MultiAccess.EntriesFor(d, "peer1"));

        // With LastDirectoryAt unset the lease counts as expired. Set one hour back it is valid,
        // and two hours later that push is three hours old against a two-hour lease, so it has
        // expired.
        Assert.True(MultiAccess.LeaseExpired(d, Now));
        d.LastDirectoryAt = Now.AddHours(-1);
        Assert.False(MultiAccess.LeaseExpired(d, Now));
        Assert.True(MultiAccess.LeaseExpired(d, Now.AddHours(2)));
    }

    [Fact]
    public void AnOutageIsReportedOnceAfterItsMinutesAndTheReturnOnce()
    {
        // Decide is called again and again on the same instance object, so what it has already
        // reported must be kept on that object. With AlertMinutes 10 the notice comes at minute
        // ten, not nine, ends with LastError, and is not repeated at minute thirty.
        var inst = new MultiInstance { Status = "offline", AlertMinutes = 10, LastError = "weg" };
        Assert.Null(MultiAlerts.Decide(inst, Now));
        Assert.Null(MultiAlerts.Decide(inst, Now.AddMinutes(9)));
        Assert.EndsWith("weg", MultiAlerts.Decide(inst, Now.AddMinutes(10)));
        Assert.Null(MultiAlerts.Decide(inst, Now.AddMinutes(30)));
        inst.Status = "online";
        // After the status turns online, the return is reported once and then nothing more.
        Assert.Equal("Die Instanz ist wieder erreichbar.", MultiAlerts.Decide(inst, Now.AddMinutes(31)));
        Assert.Null(MultiAlerts.Decide(inst, Now.AddMinutes(32)));
    }

    [Fact]
    public async Task TheCheckResolvesAPeerAndMarksItOfflineWhenItDoesNotAnswer()
    {
        await using var host = await TestHost.StartAsync();
        var paths = host.Services.GetRequiredService<IApplicationPaths>();
        var admin = await host.SignInAsync();
        await admin.PostJsonAsync("/BetterJellyfin/Multi/Admin/Settings", Settings());
        MultiStore.Update(paths, d =>
        {
            // Port 1 is expected to refuse connections, and localhost resolves to loopback, which
            // AllowLoopback admits. The secret is protected with the host's own paths so the
            // service can open it.
            d.Instances.Add(new MultiInstance { Id = "peer1", Name = "B", Domain = "localhost", Port = 1, Paired = true, AllowLoopback = true, Secret = MultiSecrets.Protect(paths, new string('s', 64)) });
            return 0;
        });
        // One check resolves the name, records LastCheck, and marks the peer offline with an error
        // text when the call fails.
        await MultiService.CheckAsync(paths, "peer1", Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, CancellationToken.None);
        var peer = MultiStore.Read(paths).Instances.Single();
        Assert.Contains("127.0.0.1", peer.ResolvedIps);
        Assert.NotNull(peer.LastCheck);
        Assert.Equal("offline", peer.Status);
        Assert.Equal("Die Gegenseite ist nicht erreichbar.", peer.LastError);
    }

    /// <summary>
    /// Builds a valid settings payload, and each parameter lets a test change one field. An empty
    /// authority is the default.
    /// </summary>
    private static object Settings(bool enabled = true, string mode = "shared", string[]? admins = null, int failLimit = 10, string authority = "") => new
    {
        Enabled = enabled, Mode = mode, DisplayName = "Alpha", OwnUrl = "https://alpha.example", SyncPort = 0,
        TrustedProxies = Array.Empty<string>(), AdminIps = admins ?? Array.Empty<string>(), DnsMinutes = 15, DnsStaleHours = 24,
        TokenDays = 30, BlockMinutes = 5, FailLimit = failLimit, AuthorityId = authority, LeaseHours = 12,
    };

    [Fact]
    public async Task AdminSavesSettingsAndReadsTheState()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        var state = await admin.GetJsonAsync("/BetterJellyfin/Multi/Admin/State");
        Assert.False(state["Enabled"]!.GetValue<bool>());
        Assert.Equal(32, state["InstanceId"]!.GetValue<string>().Length);

        // An unknown mode is refused with ok false.
        var refused = await admin.PostJsonAsync("/BetterJellyfin/Multi/Admin/Settings", Settings(mode: "nope"));
        Assert.False(refused["ok"]!.GetValue<bool>());
        Assert.Contains("aussperren", (await admin.PostJsonAsync("/BetterJellyfin/Multi/Admin/Settings", Settings(admins: ["10.9.9.0/24"])))["error"]!.GetValue<string>());
        Assert.True((await admin.PostJsonAsync("/BetterJellyfin/Multi/Admin/Settings", Settings(admins: ["127.0.0.1"], failLimit: 4)))["ok"]!.GetValue<bool>());

        state = await admin.GetJsonAsync("/BetterJellyfin/Multi/Admin/State");
        Assert.True(state["Enabled"]!.GetValue<bool>());
        Assert.Equal("Alpha", state["DisplayName"]!.GetValue<string>());
        Assert.Equal("https://alpha.example", state["OwnUrl"]!.GetValue<string>());
        Assert.Equal(4, state["FailLimit"]!.GetValue<int>());
        Assert.Equal(12, state["LeaseHours"]!.GetValue<int>());
        Assert.Equal("127.0.0.1", state["AdminIps"]![0]!.GetValue<string>());
        // A non-admin user is answered with Forbidden on the admin state.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await host.UserAsync("viewer")).Client.GetAsync("/BetterJellyfin/Multi/Admin/State")).StatusCode);
        // The refusal counted as a failed admin sign-in of 127.0.0.1 in this process; unblocking forgets it.
        await admin.PostJsonAsync("/BetterJellyfin/Multi/Admin/Unblock", new { Ip = "127.0.0.1" });
    }

    [Fact]
    public async Task AuthorityKeepsUsersRolesGroupsAndLocks()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        await admin.PostJsonAsync("/BetterJellyfin/Multi/Admin/Settings", Settings());
        const string root = "/BetterJellyfin/Multi/Admin/";

        // New roles and groups only return success, so their ids are read back from Directory by
        // name.
        var role = await admin.PostJsonAsync(root + "Roles", new { Name = "Gäste", Permissions = new[] { MultiAccess.Login, MultiAccess.Browse } });
        Assert.True(role["success"]!.GetValue<bool>());
        var group = await admin.PostJsonAsync(root + "Groups", new { Name = "Familie" });
        Assert.True(group["success"]!.GetValue<bool>());
        var dir = await admin.GetJsonAsync(root + "Directory");
        Assert.True(dir["isAuthority"]!.GetValue<bool>());
        var roleId = dir["roles"]!.AsArray().First(r => r!["name"]!.GetValue<string>() == "Gäste")!["id"]!.GetValue<string>();
        var groupId = dir["groups"]!.AsArray().Single()!["id"]!.GetValue<string>();
        // The builtin basic role is always listed and flagged as builtin.
        Assert.Contains(dir["roles"]!.AsArray(), r => r!["id"]!.GetValue<string>() == MultiAccess.BasicId && r["builtin"]!.GetValue<bool>());

        var user = new { Name = "anna", Password = "Sehr-geheim-123", Email = "anna@example.org", RoleIds = new[] { roleId }, GroupIds = new[] { groupId } };
        Assert.True((await admin.PostJsonAsync(root + "Users", user))["success"]!.GetValue<bool>());
        // Posting the same user a second time fails, so names must be unique.
        Assert.False((await admin.PostJsonAsync(root + "Users", user))["success"]!.GetValue<bool>());
        var id = (await admin.GetJsonAsync(root + "Directory"))["users"]![0]!["id"]!.GetValue<string>();

        // This `with` expression copies the anonymous object with one field changed. The update is
        // sent to Users/{id}.
        Assert.True((await admin.PostJsonAsync(root + "Users/" + id, user with { Email = "a@example.org" }))["success"]!.GetValue<bool>());
        Assert.True((await admin.PostJsonAsync(root + "Users/" + id + "/Lock", new { Scope = "global", Reason = "Test" }))["success"]!.GetValue<bool>());
        var listed = (await admin.GetJsonAsync(root + "Directory"))["users"]![0]!;
        Assert.Equal("a@example.org", listed["email"]!.GetValue<string>());
        Assert.True(listed["access"]![0]!["locked"]!.GetValue<bool>());
        // The lock's id is read from the listing and used to lift exactly that lock.
        var lockId = listed["locks"]![0]!["Id"]!.GetValue<string>();
        Assert.True((await admin.PostJsonAsync(root + "Users/" + id + "/Unlock/" + lockId))["success"]!.GetValue<bool>());

        Assert.True((await (await admin.DeleteAsync(root + "Roles/" + roleId)).JsonAsync())["success"]!.GetValue<bool>());
        Assert.True((await (await admin.DeleteAsync(root + "Groups/" + groupId)).JsonAsync())["success"]!.GetValue<bool>());
        Assert.True((await (await admin.DeleteAsync(root + "Users/" + id)).JsonAsync())["success"]!.GetValue<bool>());
        dir = await admin.GetJsonAsync(root + "Directory");
        Assert.Empty(dir["users"]!.AsArray());
        Assert.Empty(dir["groups"]!.AsArray());
        // This is a lower bound, because nine successful changes came before it.
        Assert.True(dir["version"]!.GetValue<long>() >= 8);
    }

    [Fact]
    public async Task AFollowerWithoutAPushForLeaseHoursLocksCentralUsersOut()
    {
        await using var host = await TestHost.StartAsync();
        var paths = host.Services.GetRequiredService<IApplicationPaths>();
        // The store makes this host a follower of "auth" and links the local user to central user
        // c1 through a shadow. The last push was 11 hours ago against a 12-hour lease, so
        // enforcing the lease must still allow sign-in.
        var (id, _) = await host.UserAsync("anna", "anna-pw");
        MultiStore.Update(paths, d =>
        {
            d.Enabled = true;
            d.AuthorityId = "auth";
            d.LeaseHours = 12;
            d.LastDirectoryAt = DateTime.UtcNow.AddHours(-11);
            d.Instances.Add(new MultiInstance { Id = "auth", Paired = true });
            d.Shadows.Add(new MultiShadow { LocalId = id.ToString("N"), CentralId = "c1", Name = "anna", Allowed = true });
            return 0;
        });
        var directory = host.Services.GetRequiredService<MultiDirectoryService>();
        await directory.EnforceLeaseAsync();
        await host.SignInAsync("anna", "anna-pw", "d2");

        // After 13 hours the lease has run out: the shadow loses Allowed and sign-in by name fails
        // with 401.
        MultiStore.Update(paths, d => d.LastDirectoryAt = DateTime.UtcNow.AddHours(-13));
        await directory.EnforceLeaseAsync();
        Assert.False(MultiStore.Read(paths).Shadows.Single().Allowed);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Anonymous().PostAsJsonAsync("/Users/AuthenticateByName", new { Username = "anna", Pw = "anna-pw" })).StatusCode);
    }
    [Fact]
    public async Task TheWatchersMinuteChecksDuePeersReportsAnOutageOnceAndRefreshesAnEndingGuide()
    {
        // The SMTP sink captures every mail, and the mail settings point at its port so that
        // notices can be counted.
        using var smtp = new SmtpSink();
        await using var host = await TestHost.StartAsync();
        var paths = host.Services.GetRequiredService<IApplicationPaths>();
        var admin = await host.SignInAsync();
        await admin.PostJsonAsync("/BetterJellyfin/Mail/Settings", new { Host = "127.0.0.1", smtp.Port, Encryption = "none", FromAddress = "jf@example.com", AdminAddress = "boss@example.com", ServerName = "Kino" });
        await admin.PostJsonAsync("/BetterJellyfin/Multi/Admin/Settings", Settings());
        MultiStore.Update(paths, d =>
        {
            // The peer has been offline for 20 minutes against AlertMinutes 10, so the first run
            // is due to send the outage notice.
            d.Instances.Add(new MultiInstance
            {
                Id = "peer1", Name = "B", Domain = "localhost", Port = 1, Paired = true, AllowLoopback = true, AlertMinutes = 10,
                Secret = MultiSecrets.Protect(paths, new string('s', 64)), Status = "offline", OfflineSince = DateTime.UtcNow.AddMinutes(-20),
            });
            return 0;
        });
        // The own channel's XMLTV guide ends within the reserve.
        var tv = Directory.CreateDirectory(Path.Combine(host.DataPath, "tv")).FullName;
        File.WriteAllText(Path.Combine(tv, "a.m3u"), $"#EXTM3U\n#EXTINF:-1 tvg-chno=\"1\",Eins\n{tv}/eins.ts\n");
        File.WriteAllText(Path.Combine(tv, "guide.xml"), $"<tv><programme start=\"{DateTime.UtcNow:yyyyMMddHHmmss} +0000\" stop=\"{DateTime.UtcNow.AddHours(1):yyyyMMddHHmmss} +0000\" channel=\"1\"><title>Nachrichten</title></programme></tv>");
        await admin.PostJsonAsync("/LiveTv/TunerHosts", new { Type = "m3u", Url = Path.Combine(tv, "a.m3u") });
        await admin.PostJsonAsync("/LiveTv/ListingProviders", new { Type = "xmltv", Path = Path.Combine(tv, "guide.xml") });
        var watcher = host.Services.GetServices<Microsoft.Extensions.Hosting.IHostedService>().OfType<MultiWatcher>().Single();
        // RunAsync and HealthAsync are not public, so the test calls them through reflection and
        // awaits the Task returned.
        var minute = typeof(MultiWatcher).GetMethod("RunAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        await (Task)minute.Invoke(watcher, null)!;
        var peer = MultiStore.Read(paths).Instances.Single();
        Assert.Equal("offline", peer.Status);
        Assert.True(peer.OutageMailed);
        // The health ping (every HealthSeconds) asks the peer's Hello without a new DNS lookup.
        await (Task)typeof(MultiWatcher).GetMethod("HealthAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(watcher, null)!;
        Assert.NotNull(MultiStore.Read(paths).Instances.Single().LastHealth);

        // Due again (its check is older than DnsMinutes): still offline, no second notice.
        MultiStore.Update(paths, d => d.Instances[0].LastCheck = DateTime.UtcNow.AddHours(-1));
        await (Task)minute.Invoke(watcher, null)!;
        // A LastCheck within the last minute shows the second run really checked the peer again.
        Assert.True(MultiStore.Read(paths).Instances.Single().LastCheck > DateTime.UtcNow.AddMinutes(-1));
        var audit = await admin.GetJsonAsync("/BetterJellyfin/Multi/Admin/Audit");
        // The audit log holds exactly one alert and one guide refresh after both runs, so neither
        // is repeated.
        Assert.Single(audit.AsArray(), e => e!["Type"]!.GetValue<string>() == "instance.alert");
        Assert.Contains(audit.AsArray(), e => e!["Type"]!.GetValue<string>() == "startup.check");
        Assert.Single(audit.AsArray(), e => e!["Type"]!.GetValue<string>() == "livetv.guide");
        Assert.Contains("nicht erreichbar", await smtp.WaitAsync("boss@example.com"));
        // The pause gives any second mail time to arrive before the test asserts there is only
        // one.
        await Task.Delay(500);
        Assert.Single(smtp.Mails);
    }
}
