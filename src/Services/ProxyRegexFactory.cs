/*
 * Source-generated regular expressions that classify request paths: proxy bypass, plugin paths,
 * plugin paths on a fixed list, GUID path segments, and media requests that carry an item id.
 */
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public static partial class ProxyRegexFactory
{
    /// <summary>
    /// Unanchored at the start, so /web anywhere matches, e.g. /base/web/index.html.
    /// </summary>
    [GeneratedRegex(@"/web(/|$)|/socket$|/System/(Info/Public|Ping)$", RegexOptions.IgnoreCase)]
    public static partial Regex CreateProxyBypassRegex();

    [GeneratedRegex(@"/BetterJellyfin/", RegexOptions.IgnoreCase)]
    public static partial Regex CreateBetterJellyfinPathRegex();

    [GeneratedRegex(
        @"/BetterJellyfin/(client\.js|style\.css|Image/|ThemePresets|UserSettings|Ping|Accounts/Me$|Signup/|Security/|Mail/MyAddress|Mail/MyNotices|Mail/Images/)",
        RegexOptions.IgnoreCase
    )]
    public static partial Regex CreatePublicEndpointRegex();

    /// <summary>
    /// Lookarounds keep the slashes out of the match, so only a whole segment matches; the optional
    /// hyphens accept both 36- and 32-character forms.
    /// </summary>
    [GeneratedRegex(@"(?<=/)[0-9a-fA-F]{8}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{12}(?=/|$)")]
    public static partial Regex CreateUuidPathRegex();

    /// <summary>
    /// Both alternatives fill the same id group; Videos/Audio paths are rejected only when the next
    /// segment starts with Subtitles or Attachments.
    /// </summary>
    [GeneratedRegex(
        @"/(Videos|Audio)/(?<id>[0-9a-fA-F-]{32,36})/(?!Subtitles|Attachments)|/Items/(?<id>[0-9a-fA-F-]{32,36})/PlaybackInfo$",
        RegexOptions.IgnoreCase
    )]
    public static partial Regex CreateMediaBitrateRegex();
}
