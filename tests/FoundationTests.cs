/*
 * Checks the plugin inside a started host: migration of stored configuration on load, the
 * configuration page and its admin-only endpoint, the appearance-profile API through a whole life
 * cycle, and the queue of client commands with its logout. Every test starts its own host.
 * SignInAsync gives an administrator client and UserAsync an ordinary user, whose requests are
 * expected to be refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>The plugin loads in the example host; its page and configuration; appearance profiles; client commands.</summary>
public class FoundationTests
{
    /// <summary>
    /// Plugin id used in the host's configuration routes.
    /// </summary>
    private const string PluginId = "3cbe5e20-14dd-497b-b1d7-a705ea032093";

    /// <summary>
    /// A stored delay of 600 is raised to 2000 while 1500 stays as it is; both cases must set the
    /// migration flag, so the change happens only once.
    /// </summary>
    [Theory]
    [InlineData(600, 2000)]
    [InlineData(1500, 1500)]
    public async Task PluginLoadMigratesTheOldHoverDelayOnce(int before, int after)
    {
        // The configuration XML is written into a fresh data folder before the host starts, so the
        // plugin reads it as it loads.
        var data = Path.Combine(Path.GetTempPath(), "bj-test-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(data, "plugins", "configurations", "Jellyfin.Plugin.BetterJellyfin.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, $"<?xml version=\"1.0\"?><PluginConfiguration><HoverPreviewDelay>{before}</HoverPreviewDelay><HoverDelayMigrated>false</HoverDelayMigrated></PluginConfiguration>");
        await using var host = await TestHost.StartAsync(data);
        Assert.NotNull(Plugin.Instance);
        var admin = await host.SignInAsync();
        var config = await admin.GetJsonAsync($"/Plugins/{PluginId}/Configuration");
        Assert.Equal(after, config["HoverPreviewDelay"]!.GetValue<int>());
        Assert.True(config["HoverDelayMigrated"]!.GetValue<bool>());
        // The migrated flag must also reach the XML file, not only the configuration in memory.
        Assert.Contains("<HoverDelayMigrated>true</HoverDelayMigrated>", File.ReadAllText(file));
    }

    [Fact]
    public async Task AdminOpensThePageAndSavesTheConfigurationOthersAreRefused()
    {
        await using var host = await TestHost.StartAsync();
        // The configuration page itself is served without sign-in; only the configuration endpoint
        // is protected.
        var page = await host.Anonymous().GetStringAsync("/web/ConfigurationPage?name=Better-Jellyfin");
        Assert.Contains("id=\"BetterJellyfinConfigPage\"", page);
        Assert.Contains("updatePluginConfiguration", page);

        var admin = await host.SignInAsync();
        var config = await admin.GetJsonAsync($"/Plugins/{PluginId}/Configuration");
        // The colour is changed in the JSON read back and posted whole, then read again to see it
        // stored.
        config["AccentColor"] = "#123456";
        (await admin.PostAsJsonAsync($"/Plugins/{PluginId}/Configuration", config)).EnsureSuccessStatusCode();
        Assert.Equal("#123456", (await admin.GetJsonAsync($"/Plugins/{PluginId}/Configuration"))["AccentColor"]!.GetValue<string>());

        var (_, user) = await host.UserAsync("viewer");
        // A signed-in non-admin gets 403 for reading and writing, while no session at all gets
        // 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync($"/Plugins/{PluginId}/Configuration")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync($"/Plugins/{PluginId}/Configuration", config)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Anonymous().GetAsync($"/Plugins/{PluginId}/Configuration")).StatusCode);
    }

    [Fact]
    public async Task AppearanceProfilesLifeCycle()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        const string root = "/BetterJellyfin/Appearance/Profiles";
        var list = await admin.GetJsonAsync(root);
        // The listing offers built-in presets; the first one's id is used below.
        Assert.NotEmpty(list["presets"]!.AsArray());

        var created = await admin.PostJsonAsync(root, new { Name = "Abend", From = "defaults" });
        Assert.True(created["ok"]!.GetValue<bool>());
        var id = created["data"]!["profiles"]!.AsArray().Single(p => p!["name"]!.GetValue<string>() == "Abend")!["id"]!.GetValue<string>();
        // Names compare without case, so "abend" counts as a duplicate of "Abend".
        Assert.False((await admin.PostJsonAsync(root, new { Name = "abend" }))["ok"]!.GetValue<bool>());
        var preset = list["presets"]![0]!["id"]!.GetValue<string>();
        // "preset:" followed by an id creates a profile from that preset; an unknown preset id is
        // refused.
        Assert.True((await admin.PostJsonAsync(root, new { Name = "Vorlage", From = "preset:" + preset }))["ok"]!.GetValue<bool>());
        Assert.False((await admin.PostJsonAsync(root, new { Name = "Falsch", From = "preset:nope" }))["ok"]!.GetValue<bool>());

        // Values are checked; a wrong one changes nothing.
        Assert.False((await admin.PostJsonAsync($"{root}/{id}/Values", new { Values = new Dictionary<string, string> { ["AccentColor"] = "blue!" } }))["ok"]!.GetValue<bool>());
        // Activating the profile makes later value changes apply to the live configuration, which
        // the "applied" answer reports.
        Assert.True((await admin.PostJsonAsync($"{root}/{id}/Activate"))["ok"]!.GetValue<bool>());
        var saved = await admin.PostJsonAsync($"{root}/{id}/Values", new { Values = new Dictionary<string, string> { ["AccentColor"] = "#ABCDEF" } });
        Assert.True(saved["applied"]!.GetValue<bool>());
        // Colours are stored in lower case: "#ABCDEF" is read back as "#abcdef" both in the
        // configuration and in the profile.
        Assert.Equal("#abcdef", (await admin.GetJsonAsync($"/Plugins/{PluginId}/Configuration"))["AccentColor"]!.GetValue<string>());
        var got = await admin.GetJsonAsync($"{root}/{id}");
        Assert.Equal("#abcdef", got["values"]!["AccentColor"]!.GetValue<string>());

        Assert.True((await admin.PostJsonAsync($"{root}/{id}/Rename", new { Name = "Nacht" }))["ok"]!.GetValue<bool>());
        // An empty name on Duplicate makes the copy's name from the source name plus " (Kopie)".
        var copy = await admin.PostJsonAsync($"{root}/{id}/Duplicate", new { Name = "" });
        Assert.Contains(copy["data"]!["profiles"]!.AsArray(), p => p!["name"]!.GetValue<string>() == "Nacht (Kopie)");
        // A name at the length limit keeps its suffix on the copy.
        var longName = new string('L', 40);
        var longCreated = await admin.PostJsonAsync(root, new { Name = longName });
        var longId = longCreated["data"]!["profiles"]!.AsArray().Single(p => p!["name"]!.GetValue<string>() == longName)!["id"]!.GetValue<string>();
        var longCopy = await admin.PostJsonAsync($"{root}/{longId}/Duplicate", new { Name = "" });
        // The 40-character name is cut to 30 characters so that " (Kopie 2)", 10 characters, fits:
        // 30 + 10 = 40.
        Assert.Contains(longCopy["data"]!["profiles"]!.AsArray(), p => p!["name"]!.GetValue<string>() == new string('L', 30) + " (Kopie 2)");
        Assert.True((await admin.PostJsonAsync($"{root}/{id}/Default"))["ok"]!.GetValue<bool>());
        // The built-in "normal" profile cannot be deleted.
        Assert.False((await admin.PostJsonAsync($"{root}/normal/Delete"))["ok"]!.GetValue<bool>());
        // Deleting the profile that is both active and default falls back to "normal" for both.
        var deleted = await admin.PostJsonAsync($"{root}/{id}/Delete");
        Assert.Equal("normal", deleted["data"]!["active"]!.GetValue<string>());
        Assert.Equal("normal", deleted["data"]!["default_"]!.GetValue<string>());

        var (_, user) = await host.UserAsync("viewer");
        // Non-admins may not even list profiles.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync(root)).StatusCode);
    }

    [Fact]
    public async Task ClientCommandsReachTheirUsersAndLogoutRevokesTokens()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        var (userId, user) = await host.UserAsync("viewer");
        // Pending commands are asked for since one minute ago, so the commands queued during the
        // test are included.
        var since = DateTime.UtcNow.AddMinutes(-1).ToString("o");

        // An unknown command kind is refused.
        Assert.False((await admin.PostJsonAsync("/BetterJellyfin/Client/Admin/Command", new { Kind = "explode" }))["ok"]!.GetValue<bool>());
        Assert.True((await admin.PostJsonAsync("/BetterJellyfin/Client/Admin/Command", new { Kind = "reload", UserId = userId.ToString() }))["ok"]!.GetValue<bool>());
        var pending = await user.GetJsonAsync("/BetterJellyfin/Client/Pending?since=" + Uri.EscapeDataString(since));
        // A command for one user shows up in that user's pending list.
        Assert.Equal("reload", pending["items"]![0]!["kind"]!.GetValue<string>());
        // The administrator's own pending list stays empty, because the reload was addressed to
        // another user.
        Assert.Empty((await admin.GetJsonAsync("/BetterJellyfin/Client/Pending?since=" + Uri.EscapeDataString(since)))["items"]!.AsArray());
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("/BetterJellyfin/Client/Admin/Command", new { Kind = "reload" })).StatusCode);

        // Logout for all but the caller: the user's token goes, the admin's stays.
        var logout = await admin.PostJsonAsync("/BetterJellyfin/Client/Admin/Command", new { Kind = "logout", ExceptMe = false });
        Assert.True(logout["ok"]!.GetValue<bool>());
        // The user's token was revoked, so its next request is unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("/BetterJellyfin/Client/Pending?since=" + Uri.EscapeDataString(since))).StatusCode);
        var mine = await admin.GetJsonAsync("/BetterJellyfin/Client/Pending?since=" + Uri.EscapeDataString(since));
        // The administrator still gets through and also finds the logout command in its own
        // pending list.
        Assert.Contains(mine["items"]!.AsArray(), i => i!["kind"]!.GetValue<string>() == "logout");
    }
}
