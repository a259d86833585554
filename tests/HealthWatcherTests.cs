using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Jellyfin.Plugin.BetterJellyfin.Tests;

/// <summary>HealthWatcher: its first check comes 20 minutes after the start (a fixed wait in the code, so this
/// test takes that long); a library never scanned is due, and the report is pushed.</summary>
public class HealthWatcherTests
{
    [Fact]
    public async Task TheWatcherScansWhenDueAndPushesTheReport()
    {
        var (receiver, address) = await StandIns.StartAsync("push");
        await using var _ = receiver;
        await using var host = await TestHost.StartAsync();
        var admin = await host.SignInAsync();
        await admin.PostJsonAsync("/BetterJellyfin/Push", new { Kind = "webhook", Name = "Hook", Url = address + "hook", Events = new[] { "adminHealthReport" } });
        var media = Path.Combine(host.DataPath, "media");
        AdminTests.Video(media, "Unknown (2001)/Unknown (2001).mkv");
        await AdminTests.Library(admin, "Filme", "movies", media);

        var pushed = new HttpClient { BaseAddress = address };
        JsonArray received = [];
        for (var i = 0; i < 23 * 12 && received.Count == 0; i++)
        {
            await Task.Delay(5000);
            received = (await pushed.GetFromJsonAsync<JsonArray>("/received"))!;
        }

        Assert.Contains("Unknown", (await admin.GetJsonAsync("/BetterJellyfin/Health")).ToJsonString());
        Assert.Contains("Befunde", received[0]!["body"]!.ToString());
    }
}
