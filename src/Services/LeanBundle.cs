using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Slim-client support: device detection for clients that get the slim stylesheet, and a splitter that separates
/// the rules scoped to the admin page from the rest of the compiled stylesheet.
/// </summary>
public static partial class LeanBundle
{
    /// <summary>
    /// User-Agents of the slim clients: smart TVs, streaming devices, consoles and mobile devices.
    /// </summary>
    [GeneratedRegex("SMART-TV|SmartTV|Tizen|Web0S|webOS|NetCast|HbbTV|BRAVIA|Android TV|GoogleTV|AFT[A-Z]|CrKey|Xbox|PlayStation|Roku|Android|iPhone|iPad|iPod|Mobile", RegexOptions.IgnoreCase)]
    private static partial Regex DeviceRegex();

    public static bool IsLeanDevice(string? userAgent)
    {
        // Null, empty and overlong agents are never lean; the length cap bounds regex work.
        return !string.IsNullOrEmpty(userAgent) && userAgent.Length <= 1024 && DeviceRegex().IsMatch(userAgent);
    }

    /// <summary>Splits the compiled stylesheet per rule, keeping the original bytes in original order. A rule joins the admin half only when its head is nothing but #BetterJellyfinConfigPage selectors.</summary>
    public static (string Theme, string Admin) SplitCss(string css)
    {
        var theme = new StringBuilder(css.Length);
        var admin = new StringBuilder();
        var index = 0;
        while (index < css.Length)
        {
            var start = index;
            var brace = -1;
            while (index < css.Length)
            {
                var c = css[index];
                if (c == '"' || c == '\'')
                {
                    index = SkipString(css, index);
                }
                else if (c == '{')
                {
                    brace = index;
                    break;
                }
                else if (c == ';')
                {
                    break;
                }
                else
                {
                    index++;
                }
            }

            if (brace < 0)
            {
                // With no brace before a semicolon or the end, this is a statement such as an
                // import, copied through its semicolon.
                index = Math.Min(index + 1, css.Length);
                theme.Append(css, start, index - start);
                continue;
            }

            // Depth counting keeps nested blocks such as @media whole; an unclosed block runs to
            // the end of the text.
            var depth = 0;
            while (index < css.Length)
            {
                var c = css[index];
                if (c == '"' || c == '\'')
                {
                    index = SkipString(css, index);
                    continue;
                }

                index++;
                if (c == '{')
                {
                    depth++;
                }
                else if (c == '}' && --depth == 0)
                {
                    break;
                }
            }

            // The head starts where the previous segment ended, so it includes any whitespace
            // before the selector; IsAdminRule trims it.
            var head = css.AsSpan(start, brace - start);
            (IsAdminRule(head) ? admin : theme).Append(css, start, index - start);
        }

        return (theme.ToString(), admin.ToString());
    }

    /// <summary>True when every comma-separated alternative starts with the admin page id as a whole token.</summary>
    private static bool IsAdminRule(ReadOnlySpan<char> head)
    {
        head = head.Trim();
        // At-rules always stay in the theme half, even when every rule inside is admin-scoped.
        if (head.Length == 0 || head[0] == '@')
        {
            return false;
        }

        while (true)
        {
            var comma = head.IndexOf(',');
            // A trailing comma leaves an empty alternative, which fails, so the whole rule goes to
            // the theme half.
            var alternative = (comma < 0 ? head : head[..comma]).Trim();
            // The scope must end as a token: "#BetterJellyfinConfigPage .x" matches,
            // "#BetterJellyfinConfigPage-old .x" does not.
            bool exact = alternative.StartsWith(AdminScope, StringComparison.Ordinal)
                && (alternative.Length == AdminScope.Length || !(char.IsLetterOrDigit(alternative[AdminScope.Length]) || alternative[AdminScope.Length] == '-' || alternative[AdminScope.Length] == '_'));
            if (!exact)
            {
                return false;
            }

            if (comma < 0)
            {
                return true;
            }

            head = head[(comma + 1)..];
        }
    }

    public const string AdminScope = "#BetterJellyfinConfigPage";

    /// <summary>Bundle scripts of the admin pages.</summary>
    public static readonly IReadOnlySet<string> AdminScripts = new HashSet<string>(StringComparer.Ordinal)
    {
        "multi.js", "sabnzbd.js", "seerrstatus.js", "media.js", "adminui.js", "libraries.js", "wizards.js", "userpolicy.js", "editor.js", "stylebuilder.js", "pluginupdates.js"
    };

    private static int SkipString(string css, int at)
    {
        var quote = css[at++];
        while (at < css.Length && css[at] != quote)
        {
            // A backslash skips the escaped character; an unterminated string ends at the end of
            // the text.
            at += css[at] == '\\' ? 2 : 1;
        }

        return Math.Min(at + 1, css.Length);
    }
}
