using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// The web client's own routes: the injected script (client.js), the stylesheet built from the
/// configuration (style.css), the logo and background images, the palettes, the user's personal
/// settings and a reachability ping.
/// </summary>
[ApiController]
[Route("BetterJellyfin")]
public class WebController : ControllerBase
{
    private static readonly object Gate = new();
    private readonly IApplicationPaths _paths;

    public WebController(IApplicationPaths paths) => _paths = paths;

    private static PluginConfiguration Config => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    /// <summary>The script that index.html loads.</summary>
    [HttpGet("client.js")]
    [AllowAnonymous]
    public ActionResult ClientJs()
    {
        Response.Headers.CacheControl = "no-cache";
        return Content(Resource("Web.client.js") ?? string.Empty, "application/javascript; charset=utf-8");
    }

    /// <summary>The stylesheet built from the configuration; lean devices get it without the admin page's rules.</summary>
    [HttpGet("style.css")]
    [AllowAnonymous]
    public ActionResult StyleCss()
    {
        Response.Headers.CacheControl = "no-cache";
        return Content(Css(Config, Request.Headers.UserAgent.ToString()), "text/css; charset=utf-8");
    }

    public static string Css(PluginConfiguration config, string? userAgent)
    {
        // The palette as variables, e.g. AccentLightColor becomes --bj-accent-light.
        var css = new StringBuilder(":root {");
        foreach (var key in ThemePresets.Keys)
        {
            var name = Regex.Replace(key[..^"Color".Length], "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
            css.Append(" --bj-").Append(name).Append(": ")
                .Append(typeof(PluginConfiguration).GetProperty(key)?.GetValue(config)).Append(';');
        }

        css.Append(" }\n").Append(AppearanceLayout.Css(config)).Append(AppearanceStyleRules.Css(config));
        if (AppearanceThemes.Resource(config.DesignTheme ?? string.Empty) is { } theme)
        {
            css.Append(Resource(theme));
        }

        css.Append(config.CustomCss).Append('\n');
        var text = config.NativeDesign ? NativeTheme.Variables + "\n" + NativeTheme.Apply(css.ToString()) : css.ToString();
        return LeanBundle.IsLeanDevice(userAgent) ? LeanBundle.SplitCss(text).Theme : text;
    }

    /// <summary>Logo, MailLogo, Background or MailBackground.</summary>
    [HttpGet("Image/{name}")]
    [AllowAnonymous]
    public ActionResult Image([FromRoute] string name)
    {
        var config = Config;
        switch (name)
        {
            case "Logo" or "MailLogo":
                if (DataUri(config.LogoData) is { } logo)
                {
                    return File(logo.Bytes, logo.Type);
                }

                if (!string.IsNullOrWhiteSpace(config.LogoUrl))
                {
                    return Redirect(config.LogoUrl.Trim());
                }

                if (!config.UseDefaultLogo)
                {
                    return NotFound();
                }

                // Mail programs seldom show SVG, so the mail logo is a PNG.
                if (name == "MailLogo")
                {
                    return File(ResourceBytes("Web.mail-logo.png")!, "image/png");
                }

                var svg = (Resource("Web.icon.svg") ?? string.Empty)
                    .Replace("{{ACCENT}}", config.AccentColor, StringComparison.Ordinal)
                    .Replace("{{LIGHT}}", config.AccentLightColor, StringComparison.Ordinal)
                    .Replace("{{BUTTON}}", config.ButtonColor, StringComparison.Ordinal);
                return Content(svg, "image/svg+xml");
            case "Background":
                if (DataUri(config.BackgroundImageData) is { } background)
                {
                    return File(background.Bytes, background.Type);
                }

                return string.IsNullOrWhiteSpace(config.BackgroundImageUrl) ? NotFound() : Redirect(config.BackgroundImageUrl.Trim());
            case "MailBackground":
                return DataUri(config.BackgroundImageData) is { } mail && !mail.Type.Contains("svg", StringComparison.OrdinalIgnoreCase)
                    ? File(mail.Bytes, mail.Type)
                    : File(ResourceBytes("Web.mail-background.png")!, "image/png");
            default:
                return NotFound();
        }
    }

    /// <summary>The ready-made palettes, each colour under its configuration key.</summary>
    [HttpGet("ThemePresets")]
    [Authorize]
    public ActionResult<object> Presets()
        => ThemePresets.All.Select(p => new
        {
            name = p.Item1,
            colors = ThemePresets.Keys.Zip(p.Item2).ToDictionary(k => k.First, k => k.Second),
        }).ToList();

    /// <summary>The signed-in user's personal settings (users/{N}.json), all sections.</summary>
    [HttpGet("UserSettings")]
    [Authorize]
    public ActionResult UserSettings()
    {
        Response.Headers.CacheControl = "no-store";
        return Me() is { } me ? Content(ReadSettings(me).ToJsonString(), "application/json") : Unauthorized();
    }

    /// <summary>Saves the sections sent; sections not sent stay as they are.</summary>
    [HttpPost("UserSettings")]
    [Authorize]
    public ActionResult SaveUserSettings([FromBody] JsonObject body)
    {
        if (Me() is not { } me)
        {
            return Unauthorized();
        }

        lock (Gate)
        {
            var root = ReadSettings(me);
            foreach (var (key, value) in body.ToList())
            {
                body.Remove(key);
                root[key] = value;
            }

            // Written to a temporary file and moved over the old one, like the other stores.
            var file = RemoteControlPolicy.UserSettingsFile(_paths, me);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            System.IO.File.WriteAllText(file + ".tmp", root.ToJsonString());
            System.IO.File.Move(file + ".tmp", file, true);
            return Content(root.ToJsonString(), "application/json");
        }
    }

    /// <summary>Reachability check of the plugin's routes.</summary>
    [HttpGet("Ping")]
    [AllowAnonymous]
    public ActionResult<object> Ping() => new { ok = true, at = DateTime.UtcNow };

    private Guid? Me() => Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var me) ? me : null;

    private JsonObject ReadSettings(Guid user)
    {
        var file = RemoteControlPolicy.UserSettingsFile(_paths, user);
        try
        {
            return System.IO.File.Exists(file) ? JsonNode.Parse(System.IO.File.ReadAllText(file)) as JsonObject ?? new JsonObject() : new JsonObject();
        }
        catch (System.Text.Json.JsonException)
        {
            return new JsonObject();
        }
    }

    /// <summary>"data:image/png;base64,…" as bytes and type; null for anything else.</summary>
    private static (byte[] Bytes, string Type)? DataUri(string? data)
    {
        var match = Regex.Match(data ?? string.Empty, @"^data:(image/[\w.+-]+);base64,(.*)$", RegexOptions.Singleline);
        if (!match.Success)
        {
            return null;
        }

        try
        {
            return (Convert.FromBase64String(match.Groups[2].Value), match.Groups[1].Value);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static byte[]? ResourceBytes(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Jellyfin.Plugin.BetterJellyfin." + name);
        if (stream is null)
        {
            return null;
        }

        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private static string? Resource(string name)
        => ResourceBytes(name) is { } bytes ? Encoding.UTF8.GetString(bytes) : null;
}
