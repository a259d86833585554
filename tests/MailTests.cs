/*
 * Runs a local SMTP debugging server as a child process and collects each message it prints, with
 * encoded parts made readable, so mail tests can wait for a message by recipient and text. The
 * mail tests point the plugin's settings at that server, use its mail features over HTTP and read
 * the stores directly for what HTTP does not show. Push tests record outgoing calls in a "push"
 * app and read them back from its "/received" endpoint. The pure rules (local addresses,
 * placeholders, rendering, push messages) are checked by calling the static helpers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>Debian's aiosmtpd on a free loopback port; every message it prints, with its base64 parts decoded.</summary>
public sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// _out gathers the printed lines of the message being received and _mails the finished ones;
    /// the output handler runs on another thread, so both are only used under the lock on _mails.
    /// </summary>
    private readonly Process _process;
    private readonly StringBuilder _out = new();
    private readonly List<string> _mails = new();

    public SmtpSink()
    {
        // Binding port 0 lets the system choose a free loopback port, which is released for the
        // server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // "-u" keeps Python's output unbuffered, so each line reaches the handler when printed;
        // standard error is redirected too and read below, so that output cannot fill a pipe and
        // block the server.
        var info = new ProcessStartInfo("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{Port}") { RedirectStandardOutput = true, RedirectStandardError = true };
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_mails)
            {
                // The end-marker line closes a message: the buffer is decoded, added as one mail
                // and cleared; every other line, including the empty one at the end of the stream,
                // goes into the buffer.
                if (e.Data?.StartsWith("------------ END MESSAGE", StringComparison.Ordinal) == true)
                {
                    _mails.Add(Decode(_out.ToString()));
                    _out.Clear();
                }
                else
                {
                    _out.AppendLine(e.Data);
                }
            }
        };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Tries to connect up to 100 times, 100 ms apart, and returns once the server accepts.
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

    public List<string> Mails
    {
        // Returns a copy made under the lock, so callers can search it while new messages keep
        // arriving.
        get { lock (_mails) return _mails.ToList(); }
    }

    private static string Decode(string raw)
    {
        // First replaces encoded words in headers (=?UTF-8?B?...?=, any case) with their decoded
        // text, so a subject such as "Kino Hinweis" can be matched as plain text.
        raw = Regex.Replace(raw, @"=\?UTF-8\?B\?([A-Za-z0-9+/=]*)\?=", m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)), RegexOptions.IgnoreCase);
        // Then decodes every body part marked as base64: the base64 block after the header, with
        // its line breaks removed before decoding, is replaced by its UTF-8 text.
        return Regex.Replace(raw, @"(Content-Transfer-Encoding: base64\s+)([A-Za-z0-9+/=\r\n]+)", m => m.Groups[1].Value + Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[2].Value.Replace("\r", string.Empty).Replace("\n", string.Empty))));
    }

    /// <summary>The first mail to this address that holds the text, waiting a few seconds for it.</summary>
    public async Task<string> WaitAsync(string to, string text = "")
    {
        for (var i = 0; i < 100; i++)
        {
            var hit = Mails.FirstOrDefault(m => m.Contains("To: <" + to + ">", StringComparison.Ordinal) && m.Contains(text, StringComparison.Ordinal));
            if (hit != null)
            {
                return hit;
            }

            await Task.Delay(100);
        }

        throw new Xunit.Sdk.XunitException($"no mail to {to} with '{text}'; got:\n" + string.Join("\n----\n", Mails));
    }

    public void Dispose()
    {
        // Kills the whole process tree so that no server is left running after the test.
        _process.Kill(true);
        _process.WaitForExit();
    }
}

/// <summary>Mail settings, templates, images, invites, addresses and notices, login alerts, the mail events, push targets.</summary>
public class MailTests
{
    /// <summary>
    /// Prefix of the plugin's mail routes.
    /// </summary>
    private const string R = "/BetterJellyfin/Mail/";

    /// <summary>
    /// Points mail at the local server without encryption; AdminAddress is the address the admin
    /// notices go to, and ServerName "Kino" appears in the subjects.
    /// </summary>
    private static async Task<HttpClient> ReadyAsync(TestHost host, SmtpSink smtp)
    {
        var admin = await host.SignInAsync();
        var saved = await admin.PostJsonAsync(R + "Settings", new { Host = "127.0.0.1", smtp.Port, Encryption = "none", FromAddress = "jf@example.com", AdminAddress = "boss@example.com", ServerName = "Kino" });
        Assert.True(saved["ok"]!.GetValue<bool>(), saved.ToJsonString());
        return admin;
    }

    private static IApplicationPaths Paths(TestHost host) => host.Services.GetRequiredService<IApplicationPaths>();

    [Fact]
    public async Task SettingsKeepThePasswordRefuseCleartextLoginAndTheTestMailArrives()
    {
        using var smtp = new SmtpSink();
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        // A user name and password with no encryption are refused, so credentials never go over an
        // unencrypted connection.
        var refused = await admin.PostJsonAsync(R + "Settings", new { Host = "127.0.0.1", smtp.Port, Encryption = "none", UserName = "u", Password = "p", FromAddress = "jf@example.com" });
        Assert.False(refused["ok"]!.GetValue<bool>());
        await admin.PostJsonAsync(R + "Settings", new { Host = "smtp.example.com", Port = 465, Encryption = "ssl", UserName = "u", Password = "secret", FromAddress = "jf@example.com" });
        // A second save with an empty password keeps the stored one: HasPassword stays true and
        // the store still holds it.
        await admin.PostJsonAsync(R + "Settings", new { Host = "smtp.example.com", Port = 465, Encryption = "ssl", UserName = "u", Password = "", FromAddress = "jf@example.com" });
        var settings = await admin.GetJsonAsync(R + "Settings");
        Assert.True(settings["HasPassword"]!.GetValue<bool>());
        Assert.Equal("ssl", settings["Encryption"]!.GetValue<string>());
        Assert.Equal("secret", MailStore.Read(Paths(host)).Password);

        // Only now are the settings switched to the local server, without credentials.
        await ReadyAsync(host, smtp);
        var sent = await admin.PostJsonAsync(R + "Test", new { To = "me@example.com" });
        Assert.True(sent["ok"]!.GetValue<bool>(), sent.ToJsonString());
        Assert.Contains("Der E-Mail-Versand funktioniert.", await smtp.WaitAsync("me@example.com", "Testnachricht"));
        // The test send is logged under key "test" as successful.
        var log = (await admin.GetJsonAsync(R + "Log")).AsArray();
        Assert.Equal("test", log[0]!["Key"]!.GetValue<string>());
        Assert.True(log[0]!["Ok"]!.GetValue<bool>());
    }

    [Fact]
    public async Task TemplatesSaveTestResetAndImagesAreServedAnonymously()
    {
        using var smtp = new SmtpSink();
        await using var host = await TestHost.StartAsync();
        var admin = await ReadyAsync(host, smtp);
        var list = (await admin.GetJsonAsync(R + "Templates")).AsArray();
        // The template list holds the built-in templates, among them "adminReleaseMissing".
        Assert.Contains(list, t => t!["Key"]!.GetValue<string>() == "adminReleaseMissing");

        // The password-reset template is refused without the link it must carry.
        var noLink = await admin.PostJsonAsync(R + "Templates/passwordReset", new { Enabled = true, Subject = "Reset", Body = "kein Link" });
        Assert.False(noLink["ok"]!.GetValue<bool>());
        Assert.True((await admin.PostJsonAsync(R + "Placeholders", new { Values = new Dictionary<string, string> { ["shop"] = "Kiosk" } }))["ok"]!.GetValue<bool>());
        // A custom placeholder may not take the name of a built-in one such as "user".
        Assert.False((await admin.PostJsonAsync(R + "Placeholders", new { Values = new Dictionary<string, string> { ["user"] = "x" } }))["ok"]!.GetValue<bool>());
        await admin.PostJsonAsync(R + "Templates/securityChange", new { Enabled = true, Subject = "{{server}} Hinweis", Body = "Hallo {{user}} von {{shop}}: {{change}}", Html = false });
        // A test send fills the built-in placeholders with example values ("Beispielname" for the
        // user and an example change) and "server" with the saved server name, so the subject
        // reads "Kino Hinweis".
        Assert.True((await admin.PostJsonAsync(R + "Templates/securityChange/Test", new { To = "t@example.com" }))["ok"]!.GetValue<bool>());
        Assert.Contains("Hallo Beispielname von Kiosk: Beispiel für eine Änderung.", await smtp.WaitAsync("t@example.com", "Kino Hinweis"));

        await admin.PostJsonAsync(R + "Templates/securityChange/Reset");
        list = (await admin.GetJsonAsync(R + "Templates")).AsArray();
        // After a reset the template no longer counts as modified.
        Assert.False(list.First(t => t!["Key"]!.GetValue<string>() == "securityChange")!["Modified"]!.GetValue<bool>());

        var png = Convert.ToBase64String(Convert.FromHexString("89504E470D0A1A0A0000000D49484452000000010000000108060000001F15C4890000000D4944415478DA63F8FFFF3F0005FE02FEA7D6A0C10000000049454E44AE426082"));
        // The image is sent as a data URL; the answer gives the stored name under which it is
        // listed and served.
        var name = (await admin.PostJsonAsync(R + "Images", new { Data = "data:image/png;base64," + png }))["name"]!.GetValue<string>();
        Assert.Contains(name, (await admin.GetJsonAsync(R + "Images"))["images"]!.ToJsonString());
        // Images are served without sign-in, so mail clients can load them; after deletion the
        // same address gives 404.
        var image = await host.Anonymous().GetAsync(R + "Images/" + name);
        Assert.Equal("image/png", image.Content.Headers.ContentType!.MediaType);
        await admin.DeleteAsync(R + "Images/" + name);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Anonymous().GetAsync(R + "Images/" + name)).StatusCode);
    }

    [Fact]
    public async Task InvitesMailASignupKeyOrAnAccountWithItsLink()
    {
        using var smtp = new SmtpSink();
        await using var host = await TestHost.StartAsync();
        var admin = await ReadyAsync(host, smtp);
        var paths = Paths(host);
        // The saved public address is what the mails' links are built on.
        await admin.PostJsonAsync(R + "Links", new { Url = "https://kino.example.com" });
        // Sign-up is switched on directly in the store, so a mailed key is one the server accepts.
        SignupStore.Update(paths, d => d.Enabled = true);

        var keyed = await admin.PostJsonAsync(R + "Invite", new { To = "new@example.com", NewKey = true, Hours = 24 });
        Assert.True(keyed["ok"]!.GetValue<bool>(), keyed.ToJsonString());
        var mail = await smtp.WaitAsync("new@example.com", "#bjsignup=");
        // The mailed link carries a key of 29 upper-case letters, digits and hyphens after
        // "#bjsignup=", and that key is found in the sign-up store.
        var key = Regex.Match(mail, @"#bjsignup=([A-Z0-9-]{29})").Groups[1].Value;
        Assert.NotNull(SignupKeys.Peek(SignupStore.Read(paths), key, DateTime.UtcNow));

        // Account invites need exactly one recipient; two addresses are refused.
        Assert.False((await admin.PostJsonAsync(R + "Invite", new { To = "a@example.com b@example.com", Mode = "account", UserName = "neu" }))["ok"]!.GetValue<bool>());
        var account = await admin.PostJsonAsync(R + "Invite", new { To = "neu@example.com", Mode = "account", UserName = "neu" });
        Assert.True(account["ok"]!.GetValue<bool>(), account.ToJsonString());
        var user = host.Services.GetRequiredService<IUserManager>().GetUserByName("neu")!;
        // The account invite mails a 64-hex-digit token after "#bjinvite=", stored as a usable
        // invite for the new user, and the address is saved for that user.
        var token = Regex.Match(await smtp.WaitAsync("neu@example.com", "#bjinvite="), "#bjinvite=([0-9a-f]{64})").Groups[1].Value;
        var entry = ResetTokens.Usable(SecurityStore.Read(paths), token, DateTime.UtcNow)!;
        Assert.True(entry.Invite);
        Assert.Equal(user.Id.ToString("N"), entry.UserId);
        Assert.Equal("neu@example.com", MailStore.Read(paths).UserAddresses[entry.UserId]);
        // The invited account cannot sign in with an empty password before it is set through the
        // invite.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Anonymous().PostAsJsonAsync("/Users/AuthenticateByName", new { Username = "neu", Pw = "" })).StatusCode);
    }

    [Fact]
    public async Task AddressesAndNoticeChoices()
    {
        using var smtp = new SmtpSink();
        await using var host = await TestHost.StartAsync();
        var admin = await ReadyAsync(host, smtp);
        var (id, user) = await host.UserAsync("anna");
        await admin.PostJsonAsync(R + "Users/" + id.ToString("N"), new { Email = "old@example.com" });
        // An invalid address is refused.
        Assert.False((await user.PostJsonAsync(R + "MyAddress", new { Email = "kaputt" }))["ok"]!.GetValue<bool>());
        await user.PostJsonAsync(R + "MyAddress", new { Email = "new@example.com" });
        // Changing the address mails a notice to the old one.
        Assert.Contains("Die E-Mail-Adresse deines Kontos wurde geändert.", await smtp.WaitAsync("old@example.com"));
        Assert.Equal("new@example.com", (await user.GetJsonAsync(R + "MyAddress"))["address"]!.GetValue<string>());
        Assert.Contains((await admin.GetJsonAsync(R + "Users")).AsArray(), u => u!["Address"]!.GetValue<string>() == "new@example.com");

        var mine = (await user.GetJsonAsync(R + "MyNotices"))["all"]!.AsArray();
        // Users are offered only notices that are not admin-only.
        Assert.DoesNotContain(mine, n => n!["AdminOnly"]!.GetValue<bool>());
        // The user opts out of "securityChange" and also sends an admin-only key, which is not
        // stored for that user at all.
        await user.PostJsonAsync(R + "MyNotices", new { Values = new Dictionary<string, bool> { ["securityChange"] = false, ["adminTaskFailed"] = false } });
        var data = MailStore.Read(Paths(host));
        Assert.False(MailNotices.Wants(data, id.ToString("N"), "securityChange"));
        Assert.False(data.Notices[id.ToString("N")].ContainsKey("adminTaskFailed"));

        var forAddress = (await admin.GetJsonAsync(R + "AddressNotices"))["all"]!.AsArray();
        // The admin address is offered only admin-only notices, and its choices are stored under
        // the key "adminAddress".
        Assert.All(forAddress, n => Assert.True(n!["AdminOnly"]!.GetValue<bool>()));
        await admin.PostJsonAsync(R + "AddressNotices", new { Values = new Dictionary<string, bool> { ["adminTaskFailed"] = false } });
        Assert.False(MailNotices.Wants(MailStore.Read(Paths(host)), "adminAddress", "adminTaskFailed"));
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync(R + "AddressNotices")).StatusCode);
    }

    [Fact]
    public async Task SignInFromAnUnknownAddressMailsUserAndAdminsAndForgetClears()
    {
        using var smtp = new SmtpSink();
        await using var host = await TestHost.StartAsync();
        var admin = await ReadyAsync(host, smtp);
        var (id, _) = await host.UserAsync("bert");
        await admin.PostJsonAsync(R + "Users/" + id.ToString("N"), new { Email = "bert@example.com" });
        // Sign-ins are remembered for 30 days, local addresses count as well, and a new device
        // also causes an alert.
        await admin.PostJsonAsync(R + "LoginAlert", new { RememberDays = 30, IgnoreLocal = false, AlsoNewDevice = true });
        // Forgetting first clears addresses remembered from earlier sign-ins, so this loopback
        // sign-in counts as new.
        await admin.PostJsonAsync(R + "LoginAlert/Forget");
        await host.SignInAsync("bert", "user-pw", "device-bert");
        Assert.Contains("Die Adresse war für dein Konto bisher nicht bekannt.", await smtp.WaitAsync("bert@example.com", "Neue Anmeldung"));
        // The admin mail names the address of the sign-in.
        Assert.Contains("IP-Adresse: 127.0.0.1", await smtp.WaitAsync("boss@example.com", "Neue Anmeldung von bert"));

        // Same address, new device: the user gets the unknown-device notice.
        await host.SignInAsync("bert", "user-pw", "another-device");
        Assert.Contains("Das Gerät war für dein Konto bisher nicht bekannt.", await smtp.WaitAsync("bert@example.com", "Das Ger"));
        Assert.True((await admin.GetJsonAsync(R + "LoginAlert"))["RememberedAddresses"]!.GetValue<int>() > 0);
        await admin.PostJsonAsync(R + "LoginAlert/Forget");
        Assert.Equal(0, (await admin.GetJsonAsync(R + "LoginAlert"))["RememberedAddresses"]!.GetValue<int>());
        // Zero remembered days is refused.
        Assert.False((await admin.PostJsonAsync(R + "LoginAlert", new { RememberDays = 0 }))["ok"]!.GetValue<bool>());
    }

    [Theory]
    [InlineData("127.0.0.1", true, "127.0.0.1")]
    [InlineData("192.168.1.7", true, "192.168.1.7")]
    [InlineData("::ffff:10.0.0.1", true, "10.0.0.1")]
    [InlineData("fd00::1", true, "fd00::/64")]
    [InlineData("203.0.113.9", false, "203.0.113.9")]
    [InlineData("2001:db8:1:2:aaaa::1", false, "2001:db8:1:2::/64")]
    [InlineData("kein", false, null)]
    public void AddressesCountAsLocalAndKeyedByTheirNetwork(string ip, bool local, string? key)
    {
        Assert.Equal(local, MailStore.IsLocalIp(ip));
        Assert.Equal(key, MailStore.IpKey(ip));
    }

    [Fact]
    public void AnAddressIsNewAgainAfterTheRememberedDays()
    {
        // With ten remembered days: first seen at -20 days is new; at -15, five days later, it is
        // known; at now, 15 days after the -15 sighting, it is new again.
        var data = new MailSettings { LoginAlert = { RememberDays = 10 } };
        var now = DateTime.UtcNow;
        Assert.True(MailStore.NoteIp(data, "u", "1.2.3.4", now.AddDays(-20)));
        Assert.False(MailStore.NoteIp(data, "u", "1.2.3.4", now.AddDays(-15)));
        Assert.True(MailStore.NoteIp(data, "u", "1.2.3.4", now));
        // Devices carry no time: the first note is new, the repeat is not.
        Assert.True(MailStore.NoteDevice(data, "u", "d"));
        Assert.False(MailStore.NoteDevice(data, "u", "d"));
    }

    [Fact]
    public async Task PasswordChangeAndLockOutAreMailed()
    {
        using var smtp = new SmtpSink();
        await using var host = await TestHost.StartAsync();
        var admin = await ReadyAsync(host, smtp);
        var (id, _) = await host.UserAsync("carl");
        await admin.PostJsonAsync(R + "Users/" + id.ToString("N"), new { Email = "carl@example.com" });

        (await admin.PostAsJsonAsync($"/Users/{id:N}/Password", new { NewPw = "neu-pw" })).EnsureSuccessStatusCode();
        Assert.Contains("Dein Passwort wurde geändert.", await smtp.WaitAsync("carl@example.com"));

        // Three wrong passwords lock the account in this host, which mails both the user and the
        // admin address.
        for (var i = 0; i < 3; i++)
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await host.Anonymous().PostAsJsonAsync("/Users/AuthenticateByName", new { Username = "carl", Pw = "falsch" })).StatusCode);
        }

        Assert.Contains("gesperrt", await smtp.WaitAsync("carl@example.com", "fehlgeschlagenen Anmeldungen"));
        Assert.Contains("Konto carl wurde gesperrt", await smtp.WaitAsync("boss@example.com", "gesperrt"));
    }

    [Fact]
    public async Task AFailedTaskRunIsMailedAndPushedAndASuccessfulOneSendsNothing()
    {
        using var smtp = new SmtpSink();
        var (receiver, address) = await StandIns.StartAsync("push");
        await using var _ = receiver;
        await using var host = await TestHost.StartAsync();
        var admin = await ReadyAsync(host, smtp);
        // The ntfy target only wants failed-task events, so it receives exactly the one failure
        // below.
        await admin.PostJsonAsync("/BetterJellyfin/Push", new { Kind = "ntfy", Url = address + "ntfy/kino", Events = new[] { "adminTaskFailed" } });
        await AdminTests.Configure(admin, c => { c["CinemaYouTubeDownload"] = true; c["CinemaYtDlpPath"] = AdminTests.YtDlp(); });
        (await admin.PostAsync("/ScheduledTasks/Running/BetterJellyfinMergeVersions", null)).EnsureSuccessStatusCode();

        // The trailer folder is taken by a file: the download of the sound trailers fails.
        var folder = Path.Combine(host.DataPath, "data", "BetterJellyfin", "Trailers");
        Directory.CreateDirectory(Path.GetDirectoryName(folder)!);
        // A file with the folder's name stands where the trailer folder belongs, so the download
        // task cannot create it and fails; the failure mail names that path.
        File.WriteAllText(folder, "kein Ordner");
        (await admin.PostAsync("/ScheduledTasks/Running/BetterJellyfinTrailerDownload", null)).EnsureSuccessStatusCode();
        Assert.Contains(folder, await smtp.WaitAsync("boss@example.com", "Aufgabe Kino-Trailer von YouTube laden fehlgeschlagen"));
        var http = new HttpClient { BaseAddress = address };
        JsonArray got = new();
        // The push receiver is polled up to 50 times at 100 ms until something arrived.
        for (var i = 0; i < 50 && got.Count == 0; i++, await Task.Delay(100))
        {
            got = (await http.GetFromJsonAsync<JsonArray>("/received"))!;
        }

        Assert.Contains("Kino-Trailer von YouTube laden", got.Single()!["body"]!.GetValue<string>());
        // Exactly one mail overall: the task run before the failing one sent nothing.
        Assert.Single(smtp.Mails);
    }

    [Fact]
    public async Task PushTargetsAreSavedListedTestedNotifiedOnceAndDeleted()
    {
        var (receiver, address) = await StandIns.StartAsync("push");
        await using var _ = receiver;
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        var http = new HttpClient { BaseAddress = address };
        // A gotify target without its token and a telegram target with only a token are both
        // refused with 400.
        var bad = await admin.PostAsJsonAsync("/BetterJellyfin/Push", new { Kind = "gotify", Url = address + "gotify" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/BetterJellyfin/Push", new { Kind = "telegram", Token = "t" })).StatusCode);
        var ids = new Dictionary<string, string>();
        foreach (var (kind, url, events) in new[] { ("discord", "discord/hook", new[] { "adminTaskFailed" }), ("ntfy", "ntfy/kino", new[] { "adminStorageLow" }), ("gotify", "gotify", Array.Empty<string>()), ("webhook", "hook", new[] { "adminTaskFailed" }) })
        {
            // Saves four targets; gotify gets an empty event list, which means every event, and
            // its token.
            var saved = await admin.PostJsonAsync("/BetterJellyfin/Push", new { Kind = kind, Name = kind, Url = address + url, Token = kind == "gotify" ? "app-token" : null, Events = events });
            ids[kind] = saved["id"]!.GetValue<string>();
        }

        // Saving with an existing Id updates that target. The URL sent is the masked form the
        // listing shows, and the webhook calls later still reach the receiver, so the stored
        // address stays.
        var renamed = await admin.PostJsonAsync("/BetterJellyfin/Push", new { Id = ids["webhook"], Kind = "webhook", Name = "Hook 2", Url = "http://127.0.0.1/…", Events = new[] { "adminTaskFailed" } });
        Assert.Equal("Hook 2", renamed["name"]!.GetValue<string>());
        // The list shows the four targets, the discord and webhook addresses masked, with the kinds and events to choose.
        var listed = await admin.GetJsonAsync("/BetterJellyfin/Push");
        Assert.Equal(4, listed["targets"]!.AsArray().Count);
        Assert.All(listed["targets"]!.AsArray().Where(t => t!["kind"]!.GetValue<string>() is "discord" or "webhook"), t => Assert.Equal("http://127.0.0.1/…", t!["url"]!.GetValue<string>()));
        Assert.Equal(PushCenter.Kinds, listed["kinds"]!.AsArray().Select(k => k!.GetValue<string>()));
        Assert.Contains(listed["events"]!.AsArray(), e => e!["Key"]!.GetValue<string>() == "adminTaskFailed");
        // A test message goes to the gotify target at once, before the three events below.
        Assert.True((await admin.PostJsonAsync($"/BetterJellyfin/Push/{ids["gotify"]}/Test"))["ok"]!.GetValue<bool>());

        var paths = Paths(host);
        var logger = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // One event with a unique change, then the same "repeat" event twice.
        PushCenter.Notify(paths, "adminTaskFailed", "Scan", new Dictionary<string, string> { ["change"] = "kaputt " + Guid.NewGuid() }, logger);
        PushCenter.Notify(paths, "adminTaskFailed", "Scan", new Dictionary<string, string> { ["change"] = "repeat" }, logger);
        PushCenter.Notify(paths, "adminTaskFailed", "Scan", new Dictionary<string, string> { ["change"] = "repeat" }, logger);
        JsonArray got = new();
        for (var i = 0; i < 50 && got.Count < 7; i++)
        {
            await Task.Delay(100);
            got = (await http.GetFromJsonAsync<JsonArray>("/received"))!;
        }

        // The test message, then per event the discord, gotify (all events) and webhook targets; the repeat once.
        Assert.Equal(7, got.Count);
        Assert.DoesNotContain(got, r => r!["path"]!.GetValue<string>() == "/ntfy/kino");
        // gotify messages go to "/gotify/message" with the token in the X-Gotify-Key header.
        Assert.Contains(got, r => r!["path"]!.GetValue<string>() == "/gotify/message" && r["headers"]!["X-Gotify-Key"]!.GetValue<string>() == "app-token");
        Assert.Contains(got, r => r!["path"]!.GetValue<string>() == "/hook" && r["body"]!.GetValue<string>().Contains("\"event\":\"adminTaskFailed\""));

        // Deletion answers 204 and removes the target from the store.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/BetterJellyfin/Push/{ids["discord"]}")).StatusCode);
        Assert.DoesNotContain(PushStore.Read(paths), c => c.Kind == "discord");
        var (_, user) = await host.UserAsync("dora");
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync($"/BetterJellyfin/Push/{ids["gotify"]}/Test", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/BetterJellyfin/Push")).StatusCode);
    }

    [Theory]
    [InlineData("shop", "Kiosk", null)]
    [InlineData("mein shop", "x", "darf nur")]
    [InlineData("Link", "x", "füllt der Server selbst")]
    [InlineData("accent", "#12345g", "#7c3aed")]
    [InlineData("accent", "#a1b2c3", null)]
    [InlineData("background", "file:///etc/passwd", "http")]
    public void CustomPlaceholdersAreChecked(string name, string value, string? error)
    {
        // null means accepted; otherwise the error text is checked. A name with a space and the
        // server-filled "Link" are refused, an accent must be a hex colour (the error gives an
        // example), and a background must be an http address.
        var found = MailTemplates.CheckPlaceholder(name, value);
        if (error is null)
        {
            Assert.Null(found);
        }
        else
        {
            Assert.Contains(error, found);
        }
    }

    [Fact]
    public void TemplatesRenderKnownValuesHtmlEncodedAndTheLinkParagraphBecomesAButton()
    {
        var values = new Dictionary<string, string> { ["user"] = "<b>", ["logo"] = "<img>" };
        // Spaces inside the braces are ignored, and unknown placeholders stay as written.
        Assert.Equal("Hi <b> {{rest}}", MailTemplates.Render("Hi {{ user }} {{rest}}", values));
        // In HTML, values are encoded, except "logo", which is inserted as markup.
        Assert.Equal("&lt;b&gt; <img>", MailTemplates.RenderHtml("{{user}} {{logo}}", values));
        var html = MailTemplates.DefaultHtml(MailTemplates.Info("passwordReset")!);
        // The default HTML of the password-reset template turns its link paragraph into a button
        // pointing at the link.
        Assert.Contains("<a href=\"{{link}}\"", html);
        Assert.Contains("Passwort zurücksetzen</a>", html);
        // Plain text keeps headings and paragraphs separated by a blank line, writes links as
        // "text (address)" and drops script content.
        Assert.Equal("Titel\n\nLink (https://x.example)", MailTemplates.ToPlain("<h1>Titel</h1>\n<p><a href=\"https://x.example\">Link</a></p><script>x</script>"));
    }

    [Fact]
    public async Task StartTlsIsRequiredWhenChosenAndADisabledTemplateIsNotSent()
    {
        using var smtp = new SmtpSink();
        await using var host = await TestHost.StartAsync();
        var admin = await ReadyAsync(host, smtp);
        await admin.PostJsonAsync(R + "Templates/securityChange", new { Enabled = false, Subject = "aus", Body = "aus" });
        var paths = Paths(host);
        // A disabled template gives null and sends nothing; an unknown key gives an error. Neither
        // attempt is written to the log.
        Assert.Null(await MailCenter.SendTemplateAsync(paths, "securityChange", "x@example.com", new Dictionary<string, string>(), null, false, default));
        Assert.Equal("Unbekannte Vorlage.", await MailCenter.SendTemplateAsync(paths, "gibtsnicht", "x@example.com", new Dictionary<string, string>(), null, true, default));
        Assert.Empty(MailStore.Read(paths).Log);

        await admin.PostJsonAsync(R + "Settings", new { Host = "127.0.0.1", smtp.Port, Encryption = "starttls", FromAddress = "jf@example.com" });
        var sent = await admin.PostJsonAsync(R + "Test", new { To = "me@example.com" });
        // The local server does not offer STARTTLS, so with "starttls" the send fails and nothing
        // goes out in clear text; the failure is logged.
        Assert.Equal("Der Server bietet kein STARTTLS an.", sent["error"]!.GetValue<string>());
        Assert.False(MailStore.Read(paths).Log[0].Ok);
        Assert.Empty(smtp.Mails);
    }

    [Fact]
    public void PushMessagesNameTheEventAndTargetsChooseTheirEvents()
    {
        // The title comes from the event, with its symbol. The body is the subject line, then the
        // change, then each remaining value as "key: value"; "user" is left out, so the example
        // gives "D:\nfast voll\nfree: 8 %".
        var (title, body) = PushCenter.Compose(PushCenter.StorageLow, "D:", new Dictionary<string, string> { ["free"] = "8 %", ["user"] = "x", ["change"] = "fast voll" });
        Assert.Equal("💾 Speicher fast voll", title);
        Assert.Equal("D:\nfast voll\nfree: 8 %", body);
        // A target with no event list wants every event; a list restricts it, and a disabled
        // target wants none.
        Assert.True(PushCenter.Wants(new PushChannel(), "adminTaskFailed"));
        Assert.False(PushCenter.Wants(new PushChannel { Events = ["adminStorageLow"] }, "adminTaskFailed"));
        Assert.False(PushCenter.Wants(new PushChannel { Enabled = false }, "adminTaskFailed"));
        // A gotify target without its token cannot build a request, so Build returns null.
        Assert.Null(PushCenter.Build(new PushChannel { Kind = "gotify", Url = "http://127.0.0.1/" }, "k", "t", "b"));
    }
}
