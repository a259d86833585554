/*
 * Starts two plugin hosts as separate processes that serve HTTPS on localhost with a certificate
 * from a freshly made test CA. It signs an admin in on each and puts both into shared mode. It
 * then pairs A with B by having A make a code that B imports. The certificates must exist before
 * the hosts start, because the PFX path and the CA file are handed to them as arguments and
 * environment. The settings must be posted before pairing. As an xUnit class fixture, one pair is
 * shared by every test in a class, so whatever a test changes on a host stays there for the tests
 * that run after it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Jellyfin.Plugin.BetterJellyfin.Host;
using Jellyfin.Plugin.BetterJellyfin.Services;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Two example hosts over HTTPS on localhost with a certificate from a test CA; A pairs with B.</summary>
public sealed class PairedHosts : IAsyncLifetime
{
    /// <summary>
    /// A fresh temporary folder per fixture holds the PFX and the CA PEM; DisposeAsync deletes it
    /// with everything in it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bj-ca-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Assigned in Certificates and read by the validation callback in Client, so Certificates must
    /// run before any client is made.
    /// </summary>
    private X509Certificate2 _ca = null!;

    public HostProcess A { get; private set; } = null!;

    public HostProcess B { get; private set; } = null!;

    public HttpClient AdminA { get; private set; } = null!;

    public HttpClient AdminB { get; private set; } = null!;

    public string IdA { get; private set; } = string.Empty;

    public string IdB { get; private set; } = string.Empty;

    public int PortA { get; private set; }

    public int PortB { get; private set; }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick an unused loopback port; the listener is stopped
        // again at once so a host can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A CA and a server certificate for localhost, 127.0.0.1 and ::1 signed by it.</summary>
    private (string Pfx, string CaFile) Certificates()
    {
        // The folder must exist before the PFX and PEM files are written into it.
        Directory.CreateDirectory(_dir);
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Better-Jellyfin Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a CA (no path length limit, critical), so chains that end in it
        // can be built.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        // The subject key identifier lets the leaf's authority key identifier point back to this
        // CA when the chain is built.
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        // Validity begins a day in the past, so a small clock difference between processes does
        // not make the CA not yet valid; it ends after 30 days.
        _ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        // A non-CA leaf, so it can't sign other certificates under this root.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        // Copies the CA's key identifier into the leaf, which ties the leaf to its issuer during
        // chain building.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        // The leaf is signed by _ca, with validity inside the CA's 30 days and a random 8-byte
        // serial.
        using var leaf = request.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(20), RandomNumberGenerator.GetBytes(8));
        // The certificate from Create carries no private key; Kestrel needs the key to serve TLS,
        // so the pair is joined here before export.
        using var withKey = leaf.CopyWithPrivateKey(key);
        var pfx = Path.Combine(_dir, "localhost.pfx");
        // The password "pw" must match the Kestrel password argument built in InitializeAsync.
        File.WriteAllBytes(pfx, withKey.Export(X509ContentType.Pfx, "pw"));
        var caFile = Path.Combine(_dir, "ca.pem");
        // Only the CA's public certificate goes into the PEM; InitializeAsync points the hosts'
        // outgoing TLS trust at this file through SSL_CERT_FILE.
        File.WriteAllText(caFile, _ca.ExportCertificatePem());
        return (pfx, caFile);
    }

    /// <summary>A client that trusts the test CA only, to the host at the given address.</summary>
    public HttpClient Client(string address)
    {
        // The callback builds the server chain with _ca as the only custom root and with
        // revocation off, because the test CA publishes no revocation list; the result of
        // chain.Build alone accepts or refuses the server.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, chain, _) =>
            {
                chain!.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(_ca);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(certificate!);
            },
        };
        var client = new HttpClient(handler) { BaseAddress = new Uri(address) };
        // The header carries client and device fields but no token; AuthenticateByName is sent
        // with it. TryAddWithoutValidation lets the MediaBrowser scheme value pass unparsed.
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "MediaBrowser Client=\"Jellyfin Web\", Device=\"Firefox\", DeviceId=\"multi\", Version=\"12.1.0\"");
        return client;
    }

    /// <summary>
    /// Signs in by name and password and returns a client whose header carries the returned
    /// AccessToken. A response without AccessToken makes the null-forgiving access throw, so a
    /// refused sign-in fails the caller.
    /// </summary>
    public async Task<HttpClient> SignInAsync(string address, string name = TestHost.AdminName, string password = TestHost.AdminPassword)
    {
        var client = Client(address);
        var token = (await (await client.PostAsJsonAsync("/Users/AuthenticateByName", new { Username = name, Pw = password })).JsonAsync())["AccessToken"]!.GetValue<string>();
        // The old header is removed first, so the client sends one Authorization value rather than
        // two.
        client.DefaultRequestHeaders.Remove("Authorization");
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"MediaBrowser Client=\"Jellyfin Web\", Device=\"Firefox\", DeviceId=\"multi\", Version=\"12.1.0\", Token=\"{token}\"");
        return client;
    }

    /// <summary>
    /// Builds the body for Admin/Settings: shared mode, OwnUrl on localhost so it matches the
    /// certificate, an empty authority (follow no one) and an empty admin list unless given. Tests
    /// post it again with these defaults to undo a change they made.
    /// </summary>
    public static object Settings(string name, int port, int failLimit = 10, string authority = "", string[]? admins = null) => new
    {
        Enabled = true, Mode = "shared", DisplayName = name, OwnUrl = "https://localhost:" + port, SyncPort = 0,
        TrustedProxies = Array.Empty<string>(), AdminIps = admins ?? Array.Empty<string>(), DnsMinutes = 15, DnsStaleHours = 24,
        TokenDays = 30, BlockMinutes = 5, FailLimit = failLimit, AuthorityId = authority, LeaseHours = 12,
    };

    public async Task InitializeAsync()
    {
        // Certificates runs first, because its PFX and CA file feed the host arguments and
        // environment below.
        var (pfx, caFile) = Certificates();
        PortA = FreePort();
        PortB = FreePort();
        // Applied to both host processes, so their calls to each other trust the test CA.
        var environment = new Dictionary<string, string> { ["SSL_CERT_FILE"] = caFile };
        // Gives Kestrel the leaf PFX and its password as the default certificate.
        string[] kestrel = ["--Kestrel:Certificates:Default:Path", pfx, "--Kestrel:Certificates:Default:Password", "pw"];
        // A also listens on loopback HTTP, as the server does, for the stream addresses of its mirror.
        A = await HostProcess.StartAsync("https://localhost:" + PortA, environment, [.. kestrel, "--urls", $"https://localhost:{PortA};http://127.0.0.1:{FreePort()}"]);
        // B serves only the single HTTPS address from its start URL.
        B = await HostProcess.StartAsync("https://localhost:" + PortB, environment, kestrel);
        AdminA = await SignInAsync("https://127.0.0.1:" + PortA);
        AdminB = await SignInAsync("https://127.0.0.1:" + PortB);
        // A keeps a FailLimit of 10, while B gets 3; the lockout test counts failures against B's
        // limit of 3.
        Assert.True((await AdminA.PostJsonAsync("/BetterJellyfin/Multi/Admin/Settings", Settings("Alpha", PortA)))["ok"]!.GetValue<bool>());
        Assert.True((await AdminB.PostJsonAsync("/BetterJellyfin/Multi/Admin/Settings", Settings("Beta", PortB, failLimit: 3)))["ok"]!.GetValue<bool>());
        // The instance ids are read only after the settings are saved, and the tests use them to
        // find each host in the other's lists.
        IdA = (await AdminA.GetJsonAsync("/BetterJellyfin/Multi/Admin/State"))["InstanceId"]!.GetValue<string>();
        IdB = (await AdminB.GetJsonAsync("/BetterJellyfin/Multi/Admin/State"))["InstanceId"]!.GetValue<string>();

        // A makes a code for B, B imports it and confirms on A.
        var made = await AdminA.PostJsonAsync("/BetterJellyfin/Multi/Admin/Instances", new { Name = "Beta", Url = "https://localhost:" + PortB, AllowLoopback = true, TrustDnsIps = true });
        Assert.True(made["ok"]!.GetValue<bool>(), made.ToJsonString());
        // B imports the code A returned, which completes the pairing; every test then starts from
        // a paired A and B.
        var imported = await AdminB.PostJsonAsync("/BetterJellyfin/Multi/Admin/Instances/Import", new { Code = made["code"]!.GetValue<string>(), AllowLoopback = true });
        Assert.True(imported["ok"]!.GetValue<bool>(), imported.ToJsonString());
    }

    /// <summary>A GET to B signed as A's MultiClient signs it, with A's pair secret from A's data folder.</summary>
    public Task<HttpResponseMessage> AsAAsync(string path)
    {
        // Reads A's store straight from A's data folder on disk, so the request carries the same
        // key, target and secret that A would use.
        var paths = new ServerPaths(A.DataPath);
        var data = MultiStore.Read(paths);
        var b = data.Instances.Single(i => i.Id == IdB);
        // The key is the invite id B was paired with, or A's own instance id when there is none;
        // time is Unix seconds and the nonce is a fresh GUID for each call.
        var (key, time, nonce) = (b.InviteId.Length > 0 ? b.InviteId : data.InstanceId, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Guid.NewGuid().ToString("N"));
        // The signature covers the method, path, an empty string, the time, the nonce, the key,
        // B's id and the hash of an empty body; the stored secret must be unprotected with A's
        // paths first.
        var signature = MultiSigning.Sign(MultiSecrets.Unprotect(paths, b.Secret)!, "GET", path, string.Empty, time, nonce, key, b.Id, MultiSigning.BodyHash(null));
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        // Each value goes out as an X-BJ- header, for example X-BJ-Target with B's id.
        foreach (var (name, value) in new[] { ("Instance", key), ("Target", b.Id), ("Time", time.ToString()), ("Nonce", nonce), ("Signature", signature) })
        {
            request.Headers.Add("X-BJ-" + name, value);
        }

        // The client carries only the anonymous Authorization header, so B lets the call through
        // on the signature alone.
        return Client("https://127.0.0.1:" + PortB).SendAsync(request);
    }

    /// <summary>
    /// Single throws when the id is missing from the state's Instances, or appears there twice.
    /// </summary>
    public static JsonNode Instance(JsonNode state, string id) => state["Instances"]!.AsArray().Single(i => i!["Id"]!.GetValue<string>() == id)!;

    public Task DisposeAsync()
    {
        // Null-conditional calls let disposal go on when InitializeAsync failed before these were
        // set.
        A?.Dispose();
        B?.Dispose();
        _ca?.Dispose();
        Directory.Delete(_dir, true);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Admin API tests on the shared pair: pairing and rotation, codes and IP rules, address lockout,
/// and the authority directory.
/// </summary>
public class MultiPeerTests : IClassFixture<PairedHosts>
{
    private const string Admin = "/BetterJellyfin/Multi/Admin/";
    private readonly PairedHosts _hosts;

    public MultiPeerTests(PairedHosts hosts) => _hosts = hosts;

    /// <summary>
    /// The pair is set up by the fixture, so this test only checks what each side reports and then
    /// rotates the pair secret.
    /// </summary>
    [Fact]
    public async Task PairedHostsSeeEachOtherOnlineAndRotateTheSecret()
    {
        var a = _hosts.AdminA;
        var b = _hosts.AdminB;
        var onA = PairedHosts.Instance(await a.GetJsonAsync(Admin + "State"), _hosts.IdB);
        var onB = PairedHosts.Instance(await b.GetJsonAsync(Admin + "State"), _hosts.IdA);
        Assert.True(onA["Paired"]!.GetValue<bool>());
        Assert.True(onB["Paired"]!.GetValue<bool>());
        // Status and TlsStatus are read from B's view of A.
        Assert.Equal("online", onB["Status"]!.GetValue<string>());
        Assert.Equal("valid", onB["TlsStatus"]!.GetValue<string>());

        // Test probes the peer again, and its reply carries the refreshed instance record.
        var tested = await a.PostJsonAsync(Admin + "Instances/" + _hosts.IdB + "/Test");
        Assert.Equal("online", tested["instance"]!["Status"]!.GetValue<string>());
        Assert.True((await a.PostJsonAsync(Admin + "Instances/" + _hosts.IdB + "/Rotate"))["ok"]!.GetValue<bool>());
        // After A rotates, a Test from B and one from A must both come back online; this shows
        // both sides hold the new secret.
        Assert.Equal("online", (await b.PostJsonAsync(Admin + "Instances/" + _hosts.IdA + "/Test"))["instance"]!["Status"]!.GetValue<string>());
        Assert.Equal("online", (await a.PostJsonAsync(Admin + "Instances/" + _hosts.IdB + "/Test"))["instance"]!["Status"]!.GetValue<string>());
        Assert.NotNull(PairedHosts.Instance(await a.GetJsonAsync(Admin + "State"), _hosts.IdB)["RotatedAt"]);

        // The audit log on A must hold both the pairing and the rotation events.
        var audit = (await a.GetJsonAsync(Admin + "Audit")).AsArray().Select(e => e!["Type"]!.GetValue<string>()).ToList();
        Assert.Contains("instance.paired", audit);
        Assert.Contains("token.rotated", audit);
    }

    [Fact]
    public async Task CodesIpRulesRevokeAndDelete()
    {
        var a = _hosts.AdminA;
        // Gamma points at port 1, where nothing listens, so the code is made without any live
        // peer; the reply holds the new id and code.
        var made = await a.PostJsonAsync(Admin + "Instances", new { Name = "Gamma", Url = "https://localhost:1", AllowLoopback = true });
        var id = made["id"]!.GetValue<string>();
        Assert.StartsWith("BJM1.", made["code"]!.GetValue<string>());
        // The same name and URL without AllowLoopback are refused.
        Assert.False((await a.PostJsonAsync(Admin + "Instances", new { Name = "Gamma", Url = "https://localhost:1" }))["ok"]!.GetValue<bool>());
        // NewCode replaces the entry under a new id, so the later steps must use the id from this
        // reply.
        var renewed = await a.PostJsonAsync(Admin + "Instances/" + id + "/NewCode");
        Assert.NotEqual(id, renewed["id"]!.GetValue<string>());
        id = renewed["id"]!.GetValue<string>();

        // A CIDR network is accepted with a note, while "kein-netz", which is not a network, is
        // refused.
        Assert.True((await a.PostJsonAsync(Admin + "Instances/" + id + "/Ips", new { Value = "10.1.2.0/24", Note = "Büro" }))["ok"]!.GetValue<bool>());
        Assert.False((await a.PostJsonAsync(Admin + "Instances/" + id + "/Ips", new { Value = "kein-netz" }))["ok"]!.GetValue<bool>());
        var rule = PairedHosts.Instance(await a.GetJsonAsync(Admin + "State"), id)["IpRules"]![0]!;
        var ruleId = rule["Id"]!.GetValue<string>();
        Assert.True(rule["Enabled"]!.GetValue<bool>());
        // Toggle flips the rule's Enabled flag from true to false.
        await a.PostJsonAsync(Admin + "Instances/" + id + "/Ips/" + ruleId + "/Toggle");
        Assert.False(PairedHosts.Instance(await a.GetJsonAsync(Admin + "State"), id)["IpRules"]![0]!["Enabled"]!.GetValue<bool>());
        Assert.True((await (await a.DeleteAsync(Admin + "Instances/" + id + "/Ips/" + ruleId)).JsonAsync())["ok"]!.GetValue<bool>());

        // A revoked instance stays listed with Revoked true and status "revoked" until it is
        // deleted.
        Assert.True((await a.PostJsonAsync(Admin + "Instances/" + id + "/Revoke"))["ok"]!.GetValue<bool>());
        var revoked = PairedHosts.Instance(await a.GetJsonAsync(Admin + "State"), id);
        Assert.True(revoked["Revoked"]!.GetValue<bool>());
        Assert.Equal("revoked", revoked["Status"]!.GetValue<string>());
        Assert.True((await (await a.DeleteAsync(Admin + "Instances/" + id)).JsonAsync())["ok"]!.GetValue<bool>());
        Assert.DoesNotContain((await a.GetJsonAsync(Admin + "State"))["Instances"]!.AsArray(), i => i!["Id"]!.GetValue<string>() == id);
    }

    [Fact]
    public async Task PeerCallsWithoutAValidSignatureAndFailedAdminSignInsLockTheAddress()
    {
        var b = _hosts.AdminB;
        var v6 = _hosts.Client($"https://[::1]:{_hosts.PortB}");
        Assert.Equal(HttpStatusCode.NotFound, (await v6.GetAsync("/BetterJellyfin/Multi/Nirgends")).StatusCode);
        var unsigned = new HttpRequestMessage(HttpMethod.Get, "/BetterJellyfin/Multi/Peer/Hello");
        unsigned.Headers.Add("X-BJ-Instance", _hosts.IdA);
        // A peer call with an instance header but no signature is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await v6.SendAsync(unsigned)).StatusCode);

        // FailLimit 3 on B: two more failed admin sign-ins from ::1 lock the address, a right token included.
        var bad = _hosts.Client($"https://[::1]:{_hosts.PortB}");
        // The default header is replaced by one with a token that is not valid.
        bad.DefaultRequestHeaders.Remove("Authorization");
        bad.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "MediaBrowser Token=\"falsch\"");
        Assert.Equal(HttpStatusCode.Unauthorized, (await bad.GetAsync(Admin + "State")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await bad.GetAsync(Admin + "State")).StatusCode);
        var good = await _hosts.SignInAsync($"https://[::1]:{_hosts.PortB}");
        // With the unsigned call counted, the two bad tokens reach B's FailLimit of 3, so even a
        // correct admin token from ::1 now gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await good.GetAsync(Admin + "State")).StatusCode);
        var blocked = (await b.GetJsonAsync(Admin + "State"))["Blocked"]!.AsArray();
        Assert.Contains(blocked, x => x!["Ip"]!.GetValue<string>() == "::1");
        Assert.True((await b.PostJsonAsync(Admin + "Unblock", new { Ip = "::1" }))["ok"]!.GetValue<bool>());
        // Once unblocked, the same signed-in ::1 client gets 200 again.
        Assert.Equal(HttpStatusCode.OK, (await good.GetAsync(Admin + "State")).StatusCode);

        // The admin list lets 127.0.0.1 in and keeps ::1 out.
        Assert.True((await b.PostJsonAsync(Admin + "Settings", PairedHosts.Settings("Beta", _hosts.PortB, failLimit: 3, admins: ["127.0.0.1"])))["ok"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.Forbidden, (await good.GetAsync(Admin + "State")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await b.GetAsync(Admin + "State")).StatusCode);
        // Posting the defaults again clears the admin list for later tests.
        Assert.True((await b.PostJsonAsync(Admin + "Settings", PairedHosts.Settings("Beta", _hosts.PortB, failLimit: 3)))["ok"]!.GetValue<bool>());
        var types = (await b.GetJsonAsync(Admin + "Audit")).AsArray().Select(e => e!["Type"]!.GetValue<string>()).ToList();
        Assert.Contains("api.blocked", types);
        Assert.Contains("admin.blocked", types);
    }

    [Fact]
    public async Task TheAuthorityPushesItsDirectoryAndChecksCentralPasswords()
    {
        var a = _hosts.AdminA;
        var b = _hosts.AdminB;
        var addressB = "https://127.0.0.1:" + _hosts.PortB;
        var anna = new { Name = "anna", Password = "Sehr-geheim-123", Email = "anna@example.org", RoleIds = new[] { "user" },
            Grants = new[] { new { InstanceId = _hosts.IdB, AllLibraries = true } } };
        // Resets B to follow no authority before the test's steps, since xUnit does not fix the
        // order of tests that share the fixture.
        Assert.True((await b.PostJsonAsync(Admin + "Settings", PairedHosts.Settings("Beta", _hosts.PortB, failLimit: 3)))["ok"]!.GetValue<bool>());
        (await b.PostAsync("/Library/VirtualFolders?name=Filme&collectionType=movies&paths=" + Uri.EscapeDataString(_hosts.B.DataPath), null)).EnsureSuccessStatusCode();
        // Creates a central user on A with access to every library on B.
        Assert.True((await a.PostJsonAsync(Admin + "Users", anna))["success"]!.GetValue<bool>());
        // The push itself succeeds even when B refuses; the refusal is recorded on B's entry in
        // A's directory.
        Assert.True((await a.PostJsonAsync(Admin + "Directory/Push"))["success"]!.GetValue<bool>());
        JsonNode OnA(JsonNode dir) => dir["instances"]!.AsArray().Single(i => i!["id"]!.GetValue<string>() == _hosts.IdB)!;

        // B takes a directory only from the instance it follows.
        Assert.Contains("403", OnA(await a.GetJsonAsync(Admin + "Directory"))["error"]!.GetValue<string>());
        Assert.True((await b.PostJsonAsync(Admin + "Settings", PairedHosts.Settings("Beta", _hosts.PortB, failLimit: 3, authority: _hosts.IdA)))["ok"]!.GetValue<bool>());
        // Once B follows A, B refuses to create a local role, with an error that contains "anderen
        // Instanz".
        Assert.Contains("anderen Instanz", (await b.PostJsonAsync(Admin + "Roles", new { Name = "Lokal" }))["error"]!.GetValue<string>());
        Assert.True((await a.PostJsonAsync(Admin + "Directory/Push"))["success"]!.GetValue<bool>());
        var dir = await a.GetJsonAsync(Admin + "Directory");
        var onA = OnA(dir);
        // After the second push, B's entry has an empty error and a lastPush time, and lists B's
        // library "Filme".
        Assert.Equal(string.Empty, onA["error"]!.GetValue<string>());
        Assert.NotNull(onA["lastPush"]);
        Assert.Equal("Filme", onA["libraries"]![0]!["name"]!.GetValue<string>());

        // anna signs in on B with the password that A checks; a wrong one is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _hosts.Client(addressB).PostAsJsonAsync("/Users/AuthenticateByName", new { Username = "anna", Pw = "falsch-123" })).StatusCode);
        await _hosts.SignInAsync(addressB, "anna", "Sehr-geheim-123");

        // Locked on the authority, anna's account on B is shut after the next push.
        var id = dir["users"]!.AsArray().Single(u => u!["name"]!.GetValue<string>() == "anna")!["id"]!.GetValue<string>();
        Assert.True((await a.PostJsonAsync(Admin + "Users/" + id + "/Lock", new { Scope = "global" }))["success"]!.GetValue<bool>());
        Assert.True((await a.PostJsonAsync(Admin + "Directory/Push"))["success"]!.GetValue<bool>());
        // The global lock reaches B only with the next push; after it, even the right password is
        // refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _hosts.Client(addressB).PostAsJsonAsync("/Users/AuthenticateByName", new { Username = "anna", Pw = "Sehr-geheim-123" })).StatusCode);
        // Deleting the central user keeps it out of other tests that share the fixture.
        Assert.True((await (await a.DeleteAsync(Admin + "Users/" + id)).JsonAsync())["success"]!.GetValue<bool>());
    }
}
