/*
 * Runs the plugin's external sign-in end to end against a started host, then checks the rules
 * beneath it directly. Each flow test saves provider settings through the admin endpoint. A
 * browser that never follows redirects then goes from Start to the provider and back to the
 * callback, redeems the one-time code after "#bjsso=" in the final redirect, and reads /Users/Me
 * with the session it got. The bj_extauth binder cookie from Start must go along on the callback
 * and on Redeem, because state and codes are tied to it. The last tests call token validation,
 * account mapping and state handling directly, and a nested class runs a throwaway LDAP directory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.BetterJellyfin.Services;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>External sign-in through the host: the identity-provider stand-in (OIDC, OAuth2, SAML), Debian's
/// slapd on loopback (LDAP) and proxy headers, each ending in a server session; then the rules beneath.</summary>
public class ExternalTests
{
    /// <summary>
    /// Prefix of every external-auth route; tests append the provider kind and the step, such as
    /// "oidc/Start".
    /// </summary>
    private const string Root = "/BetterJellyfin/ExternalAuth/";

    // A browser that follows no redirects; the binder cookie goes by hand (for SAML it is Secure, over http here).
    private static HttpClient Browser(Uri address) => new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = address };

    /// <summary>
    /// Takes the first Set-Cookie header starting with "bj_extauth=" and keeps only the name=value
    /// part before the first ';'. Both GetValues and First throw if the response sets no such
    /// cookie, so a missing binder cookie fails the test at once.
    /// </summary>
    private static string Cookie(HttpResponseMessage r) => r.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("bj_extauth=")).Split(';')[0];

    /// <summary>
    /// With UseCookies off, the handler never sends cookies, so the binder cookie is added to each
    /// request here; the body is optional and only set for POSTs.
    /// </summary>
    private static Task<HttpResponseMessage> Send(HttpClient c, HttpMethod method, string url, string cookie, HttpContent? body = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = body };
        request.Headers.Add("Cookie", cookie);
        return c.SendAsync(request);
    }

    /// <summary>
    /// Starts the "idp" app, registers client "jf" with its secret, and sets the identity the next
    /// login reports: the user name, an email built from it, and the given groups. The base URL
    /// comes back without its trailing slash so callers can append "/authorize" or "/saml/metadata"
    /// without a double slash.
    /// </summary>
    private static async Task<(WebApplication App, string Url, HttpClient Client)> IdpAsync(string user, params string[] groups)
    {
        var (app, uri) = await StandIns.StartAsync("idp");
        // Redirects are not followed here either, because FlowAsync needs the provider's redirect
        // back to the callback as a Location header rather than its target.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = uri };
        (await client.PostAsJsonAsync("/clients", new { clientId = "jf", secret = "s3cret" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/login", new { username = user, email = user + "@example.org", groups })).EnsureSuccessStatusCode();
        return (app, uri.ToString().TrimEnd('/'), client);
    }

    /// <summary>
    /// Every settings save goes through here and must answer ok; clear sets ClearOidcSecret so the
    /// stored OIDC secret can be dropped on purpose.
    /// </summary>
    private static async Task Save(HttpClient admin, object settings, bool clear = false)
        => Assert.True((await admin.PostJsonAsync(Root + "Admin/Settings", new { ClearOidcSecret = clear, Settings = settings }))["ok"]!.GetValue<bool>());

    // Start → provider → callback: the provider's address, the final redirect and the binder cookie.
    private static async Task<(string To, string Done, string Cookie)> FlowAsync(HttpClient web, HttpClient idp, string kind, Func<string, string>? alter = null)
    {
        // The Start response sets the binder cookie and redirects to the provider's authorization
        // address.
        var start = await web.GetAsync(Root + kind + "/Start");
        // The provider answers its authorization address with a redirect to the plugin's callback,
        // which carries the code and the state.
        var back = (await idp.GetAsync(start.Headers.Location)).Headers.Location!.ToString();
        // alter lets a test tamper with the callback address before it is sent, for example to
        // forge the state; without it the address goes unchanged.
        var done = await Send(web, HttpMethod.Get, alter?.Invoke(back) ?? back, Cookie(start));
        // Returns the provider address (so tests can check its query), the plugin's final redirect
        // and the binder cookie, which Redeem also needs.
        return (start.Headers.Location!.ToString(), done.Headers.Location!.ToString(), Cookie(start));
    }

    /// <summary>
    /// The code is everything after "#bjsso=" up to the end of the redirect; on an error redirect
    /// the match fails and an empty code is sent. A second-factor code is added only when given.
    /// </summary>
    private static async Task<JsonNode> RedeemAsync(HttpClient web, string done, string cookie, string? second = null)
        => await (await Send(web, HttpMethod.Post, Root + "Redeem", cookie, JsonContent.Create(new { Code = Regex.Match(done, "#bjsso=(.+)$").Groups[1].Value, TwoFactorCode = second }))).JsonAsync();

    // The user the host's session of a redeemed code belongs to.
    private static async Task<JsonNode> MeAsync(TestHost host, JsonNode redeemed)
    {
        // The failed JSON is the assertion message, so a refused redemption shows its reason.
        Assert.True(redeemed["ok"]!.GetValue<bool>(), redeemed.ToJsonString());
        var client = new HttpClient { BaseAddress = host.Address };
        // The redeemed AccessToken is used as the host's own session token, so /Users/Me shows
        // which local account the sign-in produced.
        client.DefaultRequestHeaders.Add("X-Emby-Token", redeemed["result"]!["AccessToken"]!.GetValue<string>());
        return await client.GetJsonAsync("/Users/Me");
    }

    [Fact]
    public async Task AdminSettingsKeepSecretsProtectedProvidersListEnabledKindsAndLinksComeAndGo()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        object Oidc(string secret) => new { Enabled = true, Issuer = "https://idp.example", ClientId = "jf", ClientSecret = secret };
        await Save(admin, new { Oidc = Oidc("s3cret") });
        // The secret must not be written in clear text to the external-auth settings file.
        Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(host.DataPath, "plugins", "configurations", "BetterJellyfin", "externalauth.json")));
        // Saving with an empty secret keeps the stored one: hasOidcSecret stays true, while the
        // settings read back never show the secret itself.
        await Save(admin, new { Oidc = Oidc(string.Empty) });
        var got = await admin.GetJsonAsync(Root + "Admin/Settings");
        Assert.True(got["hasOidcSecret"]!.GetValue<bool>());
        Assert.Equal(string.Empty, got["settings"]!["Oidc"]!["ClientSecret"]!.GetValue<string>());
        // Only enabled providers are offered anonymously, so just "oidc" is listed.
        var providers = await host.Anonymous().GetJsonAsync(Root + "Providers");
        Assert.Equal(["oidc"], providers["available"]!.AsArray().Select(p => p!["kind"]!.GetValue<string>()));
        // Only the explicit clear flag removes the stored secret.
        await Save(admin, new { Oidc = Oidc(string.Empty) }, clear: true);
        Assert.False((await admin.GetJsonAsync(Root + "Admin/Settings"))["hasOidcSecret"]!.GetValue<bool>());
        // Enabling LDAP with no connection details is refused.
        Assert.False((await admin.PostJsonAsync(Root + "Admin/Settings", new { Settings = new { Ldap = new { Enabled = true } } }))["ok"]!.GetValue<bool>());

        var (bob, _) = await host.UserAsync("bob");
        var link = new { Provider = "oidc", ExternalName = "Bob.B", UserId = bob.ToString() };
        Assert.True((await admin.PostJsonAsync(Root + "Admin/Links", link))["ok"]!.GetValue<bool>());
        // A second link of the same provider and external name is refused.
        Assert.False((await admin.PostJsonAsync(Root + "Admin/Links", link))["ok"]!.GetValue<bool>());
        var listed = (await admin.GetJsonAsync(Root + "Admin/Settings"))["links"]!.AsArray().Single()!;
        Assert.Equal("bob", listed["user"]!.GetValue<string>());
        // The link is deleted by the id from the settings listing; the listing is then empty.
        Assert.True((await (await admin.DeleteAsync(Root + "Admin/Links/" + listed["id"])).JsonAsync())["ok"]!.GetValue<bool>());
        Assert.Empty((await admin.GetJsonAsync(Root + "Admin/Settings"))["links"]!.AsArray());

        // A damaged settings file is not replaced by a save.
        var file = Path.Combine(host.DataPath, "plugins", "configurations", "BetterJellyfin", "externalauth.json");
        // Cutting the last two characters breaks the file, so the save below must fail and leave
        // the damaged text as it was.
        File.WriteAllText(file, File.ReadAllText(file)[..^2]);
        var damaged = File.ReadAllText(file);
        Assert.False((await admin.PostAsJsonAsync(Root + "Admin/Links", link)).IsSuccessStatusCode);
        Assert.Equal(damaged, File.ReadAllText(file));
    }

    [Fact]
    public async Task OidcSignInCreatesAnAdminByGroupAndItsCodeRedeemsOnce()
    {
        await using var host = await TestHost.StartAsync();
        // The provider reports the user in group "jf-admins", and AdminGroup turns that group into
        // administrator rights on the account that is created.
        var (app, idpUrl, idp) = await IdpAsync("alice", "jf-admins");
        await using var _ = app;
        await Save(await host.SignInAsync(), new { PublicUrl = host.Address.ToString(), Oidc = new { Enabled = true, Issuer = idpUrl, ClientId = "jf", ClientSecret = "s3cret", AutoCreate = true, AdminGroup = "jf-admins" } });
        var web = Browser(host.Address);

        var (to, done, cookie) = await FlowAsync(web, idp, "oidc");
        // The authorization address must carry state, nonce and a PKCE challenge with method S256,
        // in this order.
        Assert.Matches("state=.+&nonce=.+&code_challenge=.+&code_challenge_method=S256", to);
        // On success the browser is sent to the web client with the one-time code in the fragment.
        Assert.StartsWith(host.Address + "web/#bjsso=", done);
        var redeemed = await RedeemAsync(web, done, cookie);
        var me = await MeAsync(host, redeemed);
        Assert.Equal("alice", me["Name"]!.GetValue<string>());
        Assert.True(me["Policy"]!["IsAdministrator"]!.GetValue<bool>());
        // A code redeems only once; the second attempt with the same code and cookie is refused.
        Assert.False((await RedeemAsync(web, done, cookie))["ok"]!.GetValue<bool>());

        // A fresh flow whose callback state is replaced is not accepted: the redirect carries the
        // expired-or-unknown message.
        var (_, forged, _) = await FlowAsync(web, idp, "oidc", back => Regex.Replace(back, "state=[^&]+", "state=forged"));
        Assert.Contains("abgelaufen", Uri.UnescapeDataString(forged));
    }

    [Fact]
    public async Task OAuth2SignInRefusesAnUnknownPersonThenSignsInThePreLinkedAccount()
    {
        await using var host = await TestHost.StartAsync();
        var (app, idpUrl, idp) = await IdpAsync("carol");
        await using var _ = app;
        var admin = await host.SignInAsync();
        await Save(admin, new { PublicUrl = host.Address.ToString(), OAuth2 = new { Enabled = true, AuthorizeUrl = idpUrl + "/authorize", TokenUrl = idpUrl + "/token", UserInfoUrl = idpUrl + "/userinfo", ClientId = "jf", ClientSecret = "s3cret", UsernameClaim = "login" } });
        var web = Browser(host.Address);
        // No local account matches and AutoCreate is off, so the first flow ends with the "no
        // account yet" refusal in the redirect.
        Assert.Contains("noch kein Konto", Uri.UnescapeDataString((await FlowAsync(web, idp, "oauth2")).Done));

        var (bob, _) = await host.UserAsync("bob");
        // Linking the provider's login name (UsernameClaim "login") to an existing local user
        // makes the next flow sign in as that user.
        await admin.PostJsonAsync(Root + "Admin/Links", new { Provider = "oauth2", ExternalName = "carol", UserId = bob.ToString() });
        var (_, done, cookie) = await FlowAsync(web, idp, "oauth2");
        Assert.Equal("bob", (await MeAsync(host, await RedeemAsync(web, done, cookie)))["Name"]!.GetValue<string>());
    }

    [Fact]
    public async Task SamlServesMetadataRefusesATamperedResponseAndSignsInWithTheSignedOne()
    {
        await using var host = await TestHost.StartAsync();
        var (app, idpUrl, idp) = await IdpAsync("dave", "staff");
        await using var _ = app;
        await Save(await host.SignInAsync(), new { PublicUrl = host.Address.ToString(), Saml = new { Enabled = true, MetadataUrl = idpUrl + "/saml/metadata", AutoCreate = true } });
        var web = Browser(host.Address);
        // The service-provider metadata must name the ACS endpoint that the provider posts back
        // to.
        Assert.Contains("saml/Acs", await web.GetStringAsync(Root + "saml/Metadata"));

        // Runs one SAML round: Start must redirect with a SAMLRequest, the provider page is a form
        // holding SAMLResponse and RelayState, and the decoded response XML is passed through
        // alter. It is then re-encoded and posted with RelayState and the binder cookie to the
        // ACS.
        async Task<(string Done, FormUrlEncodedContent Form, string Cookie)> Post(Func<string, string> alter)
        {
            var start = await web.GetAsync(Root + "saml/Start");
            Assert.Contains("SAMLRequest=", start.Headers.Location!.Query);
            var page = await idp.GetStringAsync(start.Headers.Location);
            // Reads a hidden field's value from the form by its name and HTML-decodes it, since
            // the attribute value is entity-encoded.
            string Field(string name) => WebUtility.HtmlDecode(Regex.Match(page, $"name=\"{name}\" value=\"([^\"]*)\"").Groups[1].Value);
            var xml = alter(Encoding.UTF8.GetString(Convert.FromBase64String(Field("SAMLResponse"))));
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)), ["RelayState"] = Field("RelayState") });
            var done = await Send(web, HttpMethod.Post, Root + "saml/Acs", Cookie(start), form);
            return (done.Headers.Location!.ToString(), form, Cookie(start));
        }

        // Swapping the user name inside the signed response breaks the XML signature, so the
        // sign-in is refused with the signature message.
        Assert.Contains("Signatur", Uri.UnescapeDataString((await Post(x => x.Replace(">dave<", ">root<"))).Done));
        var (signedIn, used, cookie) = await Post(x => x);
        Assert.Equal("dave", (await MeAsync(host, await RedeemAsync(web, signedIn, cookie)))["Name"]!.GetValue<string>());
        // Posting the same response again with the same cookie is refused with an error fragment,
        // so a response cannot be replayed.
        Assert.Contains("#bjssoerror=", (await Send(web, HttpMethod.Post, Root + "saml/Acs", cookie, used)).Headers.Location!.ToString());
    }

    [Fact]
    public async Task LdapSignsInWithTheDirectoryPasswordRefusesAWrongOneAndTheTestReportsTheConnection()
    {
        using var slapd = new Slapd();
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        // Binds as the directory's root account without TLS ("none") to the local server, and
        // searches below the base so the user is found by uid.
        await Save(admin, new { Ldap = new { Enabled = true, Host = "127.0.0.1", Port = slapd.Port, Security = "none", BindDn = "cn=admin,dc=example,dc=org", BindPassword = "secret", SearchBase = "dc=example,dc=org", AutoCreate = true } });
        var web = Browser(host.Address);

        // A wrong password gets the generic refusal, which does not say whether the name exists.
        var wrong = await (await web.PostAsJsonAsync(Root + "ldap/Login", new { Username = "lena", Password = "nope" })).JsonAsync();
        Assert.Equal("Benutzername oder Passwort stimmt nicht.", wrong["error"]!.GetValue<string>());
        var login = await web.PostAsJsonAsync(Root + "ldap/Login", new { Username = "lena", Password = "lena-pw" });
        var code = (await login.JsonAsync())["code"]!.GetValue<string>();
        // The LDAP login answers with JSON holding the code instead of a redirect; "#bjsso=" is
        // put in front so RedeemAsync's pattern finds it, and the binder cookie comes from the
        // login response.
        Assert.Equal("lena", (await MeAsync(host, await RedeemAsync(web, "#bjsso=" + code, Cookie(login))))["Name"]!.GetValue<string>());
        // The admin connection test searches for the user and reports the distinguished name it
        // found.
        Assert.StartsWith("Gefunden: uid=lena,dc=example,dc=org", (await admin.PostJsonAsync(Root + "Admin/LdapTest", new { Username = "lena" }))["message"]!.GetValue<string>());
    }

    [Fact]
    public async Task ProxyHeadersSignInFromATrustedProxyKeepTheSecondFactorAndAreIgnoredFromAnotherPeer()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        var web = Browser(host.Address);
        // The user-name header goes on every request, including the later one from an untrusted
        // peer.
        web.DefaultRequestHeaders.Add("Remote-User", "frank");
        await Save(admin, new { PublicUrl = host.Address.ToString(), Proxy = new { Enabled = true, AutoCreate = true, TrustedProxies = new[] { "127.0.0.1" } } });
        var start = await web.GetAsync(Root + "proxy/Start");
        var me = await MeAsync(host, await RedeemAsync(web, start.Headers.Location!.ToString(), Cookie(start)));
        Assert.Equal("frank", me["Name"]!.GetValue<string>());

        // Gives the signed-in account a TOTP second factor; the store keys users by their Guid in
        // "N" form (32 hex digits, no hyphens).
        var secret = Totp.NewSecret();
        TwoFactorStore.Update(host.Services.GetRequiredService<MediaBrowser.Common.Configuration.IApplicationPaths>(),
            d => d.Users[Guid.Parse(me["Id"]!.GetValue<string>()).ToString("N")] = new TwoFactorUser { Method = "totp", Secret = secret });
        start = await web.GetAsync(Root + "proxy/Start");
        // With the second factor set, a proxy sign-in does not skip it: redeeming without a code
        // answers twoFactor "totp" instead of a session.
        Assert.Equal("totp", (await RedeemAsync(web, start.Headers.Location!.ToString(), Cookie(start)))["twoFactor"]!.GetValue<string>());
        // The current TOTP code is computed from the same secret for the present time step.
        var code = Totp.Code(Totp.FromBase32(secret), Totp.Step(DateTime.UtcNow));
        // The same one-time code is redeemed again, now with the TOTP code, and yields the
        // session, so asking for the second factor did not spend the code.
        Assert.Equal("frank", (await MeAsync(host, await RedeemAsync(web, start.Headers.Location!.ToString(), Cookie(start), code)))["Name"]!.GetValue<string>());

        await Save(admin, new { PublicUrl = host.Address.ToString(), Proxy = new { Enabled = true, AutoCreate = true, TrustedProxies = new[] { "10.0.0.0/8" } } });
        Assert.Contains("vertrauenswürdigen Proxy", Uri.UnescapeDataString((await web.GetAsync(Root + "proxy/Start")).Headers.Location!.ToString()));
    }

    // ---- the rules beneath ----
    private static readonly RSA Key = RSA.Create(2048);

    /// <summary>
    /// Builds a compact JWS: a base64url header holding only "alg", base64url claims, and an RSA
    /// SHA-256 PKCS#1 v1.5 signature over the ASCII "header.payload". The header says whatever alg
    /// is passed while the signature stays RSA, which the "alg" row uses.
    /// </summary>
    private static string Token(Dictionary<string, object> claims, string alg, RSA key)
    {
        var head = ExternalCrypto.Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg })) + "." + ExternalCrypto.Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
        return head + "." + ExternalCrypto.Base64Url(key.SignData(Encoding.ASCII.GetBytes(head), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// Each row spoils exactly one part of an otherwise valid token and expects the matching German
    /// refusal.
    /// </summary>
    [Theory]
    [InlineData("iss", "anderen Aussteller")]
    [InlineData("aud", "andere Anwendung")]
    [InlineData("nonce", "(Nonce)")]
    [InlineData("exp", "abgelaufen")]
    [InlineData("key", "Signatur")]
    [InlineData("alg", "nicht erlaubtes Signaturverfahren")]
    public void IdTokenIsCheckedForIssuerAudienceNonceExpiryAndSignature(string fault, string refusal)
    {
        var now = DateTime.UtcNow;
        // Token times are Unix seconds: an expired token ends 600 seconds before now, a valid one
        // 300 seconds after.
        var t = new DateTimeOffset(now).ToUnixTimeSeconds();
        var claims = new Dictionary<string, object>
        {
            ["iss"] = fault == "iss" ? "https://other" : "https://idp", ["aud"] = fault == "aud" ? "other" : "jf", ["sub"] = "s1",
            ["nonce"] = fault == "nonce" ? "n2" : "n1", ["exp"] = fault == "exp" ? t - 600 : t + 300,
        };
        // Only the public parameters are exported; modulus and exponent become the "n" and "e" of
        // the only JWKS key.
        var k = Key.ExportParameters(false);
        var jwks = JsonSerializer.SerializeToElement(new { keys = new[] { new { kty = "RSA", n = ExternalCrypto.Base64Url(k.Modulus!), e = ExternalCrypto.Base64Url(k.Exponent!) } } });
        var error = ExternalJwt.Validate(Token(claims, fault == "alg" ? "HS256" : "RS256", fault == "key" ? RSA.Create(2048) : Key), jwks, "https://idp", "jf", "n1", now, out _);
        Assert.Contains(refusal, error);
    }

    [Theory]
    [InlineData("name", false, "", "link")]
    [InlineData("name", false, "admin", "refuse")]
    [InlineData("none", true, "outsider", "refuse")]
    public void MapperLinksCreatesOrRefuses(string linkBy, bool autoCreate, string who, string action)
    {
        // One local account whose name equals the external name, marked administrator only in the
        // "admin" row.
        var accounts = new List<LocalAccount> { new(Guid.NewGuid(), "gina", "", who == "admin", false) };
        var m = new OidcSettings { LinkBy = linkBy, AutoCreate = autoCreate, AllowedGroups = who == "outsider" ? ["staff"] : [] };
        // The identity has no groups. Linking by name to an ordinary account links it; linking to
        // an administrator is refused; with linking off and AutoCreate on, an identity outside the
        // allowed groups is refused.
        var decision = ExternalMapper.Decide(new ExternalIdentity("oidc", "s1", "gina", "", []), m, [], accounts);
        Assert.Equal(action, decision.Action);
    }

    [Fact]
    public void StateIsBoundToTheBrowserAndSpentOnceCodesExpire()
    {
        var now = DateTime.UtcNow;
        // The state is bound to the binder "binder"; the other arguments are stored values that
        // are not checked here.
        var state = ExternalAuthRuntime.Begin("oidc", "binder", "n", "v", "r", string.Empty, now);
        // Taking it with a different binder fails.
        Assert.Null(ExternalAuthRuntime.Take(state, "oidc", "other", now));
        // Even the correct binder then gets nothing, so the failed attempt above already spent the
        // state.
        Assert.Null(ExternalAuthRuntime.Take(state, "oidc", "binder", now));
        var code = ExternalAuthRuntime.Issue(Guid.NewGuid(), "oidc", "binder", now);
        // A code peeked one second after CodeSeconds have passed is not returned; the check at now
        // still finds it, so the expired peek did not remove it.
        Assert.Null(ExternalAuthRuntime.Peek(code, "binder", now.AddSeconds(ExternalAuthRuntime.CodeSeconds + 1)));
        Assert.NotNull(ExternalAuthRuntime.Peek(code, "binder", now));
    }

    /// <summary>Debian's slapd on a free loopback port with a fresh directory: dc=example,dc=org, the
    /// service account cn=admin (secret) and uid=lena (lena-pw).</summary>
    private sealed class Slapd : IDisposable
    {
        /// <summary>
        /// A fresh directory under the temp folder per instance holds the config, the LDIF and the
        /// database.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "bj-slapd-" + Guid.NewGuid().ToString("N"));
        private readonly System.Diagnostics.Process _process;

        public Slapd()
        {
            // Binding port 0 lets the system choose a free loopback port, which is read and
            // released for slapd to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Path.Combine(_dir, "db"));
            var conf = Path.Combine(_dir, "slapd.conf");
            // The config loads the schemas that inetOrgPerson entries need and an mdb database for
            // the suffix, with a root DN and password that can bind without an entry of their own.
            File.WriteAllText(conf, string.Join('\n', "include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema",
                "include /etc/ldap/schema/inetorgperson.schema", "modulepath /usr/lib/ldap", "moduleload back_mdb", "database mdb",
                "suffix \"dc=example,dc=org\"", "rootdn \"cn=admin,dc=example,dc=org\"", "rootpw secret", "directory " + Path.Combine(_dir, "db")));
            // The base entry and one person whose userPassword is stored in clear text, which
            // slapd compares on a simple bind.
            File.WriteAllText(Path.Combine(_dir, "data.ldif"), "dn: dc=example,dc=org\nobjectClass: dcObject\nobjectClass: organization\no: Example\ndc: example\n\n"
                + "dn: uid=lena,dc=example,dc=org\nobjectClass: inetOrgPerson\nuid: lena\ncn: Lena\nsn: L\nmail: lena@example.org\nuserPassword: lena-pw\n");
            // slapadd fills the database offline, so it must finish before slapd opens it.
            System.Diagnostics.Process.Start("/usr/sbin/slapadd", ["-f", conf, "-l", Path.Combine(_dir, "data.ldif")])!.WaitForExit();
            // slapd listens on the chosen loopback port only; "-d" keeps it in the foreground, so
            // this process handle is the server itself and Kill stops it.
            _process = System.Diagnostics.Process.Start("/usr/sbin/slapd", ["-f", conf, "-h", $"ldap://127.0.0.1:{Port}/", "-d", "0"])!;
            // Tries to connect up to 100 times, 100 ms apart (about ten seconds), and returns once
            // the server accepts; if it never does, the constructor still returns and the tests
            // fail on connection.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using var probe = new TcpClient("127.0.0.1", Port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public int Port { get; }

        public void Dispose()
        {
            // Stops the server before deleting its directory, because the database files are in
            // use while it runs.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }
}
