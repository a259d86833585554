using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Resolves the repository URLs an admin enters to the plugin manifest locations worth
/// trying: a GitHub repository resolves to every well-known location plus the github.io
/// mirror and the release attachment.
/// </summary>
public static partial class PluginRepoBrowser
{
    public const int MaxUrlLength = 500;
    public const int MaxVersions = 15;

    /// <summary>The text as an http(s) URL, or null when it is none we read.</summary>
    public static Uri? Parse(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0 || trimmed.Length > MaxUrlLength) return null;
        // A bare host such as "example.org/repo" is read as https.
        if (!trimmed.Contains("://", StringComparison.Ordinal)) trimmed = "https://" + trimmed;
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && uri.UserInfo.Length == 0 && uri.Host.Length > 0
            ? uri : null;
    }

    /// <summary>The manifest locations worth trying for <paramref name="text"/>, in order.</summary>
    public static List<string> Candidates(string? text)
    {
        var list = new List<string>();
        var uri = Parse(text);
        if (uri is null) return list;
        // For a GitHub repository the order is: main, master, then the manifest
        // branches, then github.io, then the release attachment.
        var resource = uri.GetLeftPart(UriPartial.Path);
        var absolute = uri.AbsoluteUri;
        // A direct link to a JSON file is taken as the manifest itself; a GitHub blob page is
        // turned into its raw file.
        if (resource.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            var blob = GitHubBlob().Match(resource);
            list.Add(blob.Success ? "https://raw.githubusercontent.com/" + blob.Groups[1].Value + "/" + blob.Groups[2].Value + "/" + blob.Groups[3].Value : absolute);
            return list;
        }
        var repo = GitHubRepo().Match(resource);
        if (repo.Success)
        {
            var owner = repo.Groups[1].Value;
            var name = repo.Groups[2].Value;
            foreach (var branch in new[] { "main", "master", "manifest", "gh-pages" })
                list.Add("https://raw.githubusercontent.com/" + owner + "/" + name + "/" + branch + "/manifest.json");
            // github.io host names are lower case, while the repository path keeps its case.
            list.Add("https://" + owner.ToLowerInvariant() + ".github.io/" + name + "/manifest.json");
            list.Add("https://github.com/" + owner + "/" + name + "/releases/latest/download/manifest.json");
            return list;
        }
        list.Add(absolute);
        // Any other host: the URL as given, then a manifest.json beside it.
        list.Add(resource.TrimEnd('/') + "/manifest.json");
        return list;
    }

    /// <summary>Whether two of the admin's repository URLs mean the same repository.</summary>
    public static bool SameUrl(string? a, string? b)
        => string.Equals((a ?? string.Empty).Trim().TrimEnd('/'), (b ?? string.Empty).Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>A readable tab name for an added repository: owner/repo, else the host.</summary>
    public static string SuggestName(string? url)
    {
        var uri = Parse(url);
        if (uri is null) return "Repository";
        var raw = RawGitHub().Match(uri.AbsoluteUri);
        if (raw.Success) return raw.Groups[1].Value + "/" + raw.Groups[2].Value;
        var repo = GitHubRepo().Match(uri.GetLeftPart(UriPartial.Path));
        return repo.Success ? repo.Groups[1].Value + "/" + repo.Groups[2].Value : uri.Host;
    }

    /// <summary>
    /// Lazy name group with optional ".git" so "repo.git" yields "repo"; a trailing "/tree/branch"
    /// is accepted and ignored.
    /// </summary>
    [GeneratedRegex(@"^https?://(?:www\.)?github\.com/([A-Za-z0-9_.-]+)/([A-Za-z0-9_.-]+?)(?:\.git)?(?:/(?:tree/[^/]+)?)?/?$", RegexOptions.IgnoreCase)]
    private static partial Regex GitHubRepo();

    [GeneratedRegex(@"^https?://(?:www\.)?github\.com/([A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+)/blob/([^/]+)/(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex GitHubBlob();

    [GeneratedRegex(@"^https?://raw\.githubusercontent\.com/([A-Za-z0-9_.-]+)/([A-Za-z0-9_.-]+)/", RegexOptions.IgnoreCase)]
    private static partial Regex RawGitHub();
}
