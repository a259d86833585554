using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.IO;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
///     Trailers cached by <see cref="TrailerDownloader" />, stored as <c>&lt;ytid&gt;.mp4</c>.
///     Downloaded trailers are made known to the library as videos, so that the server can
///     deliver them to every client app like any other item.
/// </summary>
public static partial class TrailerStore
{
    /// <summary>
    ///     The default trailer folder below the server's data path.
    /// </summary>
    public static string DefaultFolder(IApplicationPaths paths) =>
        Path.Combine(paths.DataPath, "BetterJellyfin", "Trailers");

    /// <summary>
    ///     The configured trailer folder, or the default one below the server's data path.
    /// </summary>
    public static string Folder(IApplicationPaths paths)
    {
        // Read on every call, so a folder changed in the settings is used at once, and stale
        // detection then runs against the new folder.
        var configured = Plugin.Instance?.Configuration.CinemaTrailerFolder;
        return string.IsNullOrWhiteSpace(configured)
            ? DefaultFolder(paths)
            : Path.GetFullPath(configured.Trim());
    }

    /// <summary>
    ///     Sound trailers live in a <c>Sound</c> subfolder of the trailer folder, see
    ///     <see cref="FolderFor(IApplicationPaths,bool)" />.
    /// </summary>
    public static string SoundFolder(IApplicationPaths paths) => Path.Combine(Folder(paths), "Sound");

    /// <summary>
    ///     The folder sound or normal trailers are cached in.
    /// </summary>
    public static string FolderFor(IApplicationPaths paths, bool sound) =>
        sound ? SoundFolder(paths) : Folder(paths);

    /// <summary>
    ///     The sound trailers: the user's own plus the built-in ones minus the hidden ones.
    /// </summary>
    public static string[] SoundEntries(PluginConfiguration config)
    {
        const StringSplitOptions split = StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries;
        var pool = PluginConfiguration.BuiltinSoundTrailers.Select(t => t.Id);
        // Hidden ids only filter the built-in pool, so an id the user listed himself stays even if
        // it is hidden.
        var off = (config.CinemaBuiltinSoundOff ?? string.Empty).Split(',', split);
        return (config.CinemaSoundTrailerIds ?? string.Empty).Split(',', split)
            .Concat(pool.Where(id => !off.Contains(id)))
            .Distinct()
            .ToArray();
    }

    /// <summary>
    ///     How a sound trailer shows up in the library: as plain "Sound-Trailer", plus the
    ///     built-in one's name if it is one of them.
    /// </summary>
    public static string SoundName(string entry)
    {
        // FirstOrDefault on a tuple gives default with a null Name when nothing matches, which the
        // pattern below treats like an empty name.
        var name = PluginConfiguration.BuiltinSoundTrailers.FirstOrDefault(t => t.Id == entry).Name;
        return name is not { Length: > 0 } ? "Sound-Trailer" : $"Sound-Trailer: {name}";
    }

    /// <summary>
    ///     How an ad shows up in the library.
    /// </summary>
    public const string AdName = "Werbung";

    /// <summary>
    ///     The configured ads, each once.
    /// </summary>
    public static string[] AdEntries(PluginConfiguration config)
    {
        const StringSplitOptions split = StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries;
        // Entries keep their "yt:" prefix; the caller strips it.
        return (config.CinemaAdIds ?? string.Empty).Split(',', split).Distinct().ToArray();
    }

    /// <summary>
    ///     Only files named <c>&lt;ytid&gt;.mp4</c>, so that <c>.partial</c> and stray files
    ///     aren't touched.
    /// </summary>
    public static bool IsTrailerFile(string file) => TrailerFileRe().IsMatch(Path.GetFileName(file));

    /// <summary>
    ///     Where the standalone download tool lives.
    /// </summary>
    public static string ToolFolder(IApplicationPaths paths) =>
        Path.Combine(paths.DataPath, "BetterJellyfin", "Tools");

    /// <summary>
    ///     The YouTube video id of a url, or <c>null</c> for non-YouTube urls.
    /// </summary>
    public static string? YouTubeId(string? url)
    {
        var match = YouTubeRe().Match(url ?? string.Empty);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    ///     All YouTube trailers (distinct) of an item's RemoteTrailers.
    /// </summary>
    public static IReadOnlyList<string> YouTubeIdsOf(BaseItem item)
    {
        // Distinct keeps the order of first appearance, so ids[0] is the first listed trailer.
        return item.RemoteTrailers == null
            ? []
            : [.. item.RemoteTrailers.Select(t => YouTubeId(t.Url)).OfType<string>().Distinct()];
    }

    /// <summary>
    ///     The trailer to use when a movie has several YouTube trailers – a cached one first,
    ///     then the first one whose video still exists, then just the first.
    /// </summary>
    public static string? YouTubeIdOf(BaseItem item)
    {
        var ids = YouTubeIdsOf(item);
        var downloader = TrailerDownloader.Instance;
        // With one id or none there is nothing to choose, and no usability check is paid for.
        if (ids.Count <= 1 || downloader == null)
        {
            return ids.FirstOrDefault();
        }

        // Cached first, so a movie keeps the file it already has instead of switching to another
        // upload.
        return ids.FirstOrDefault(downloader.IsCached)
               ?? ids.FirstOrDefault(downloader.Usable)
               ?? ids[0];
    }

    /// <summary>
    ///     The cached local file for a trailer id, or <c>null</c> if not cached yet.
    /// </summary>
    public static string? FileFor(IApplicationPaths paths, string ytId, bool sound = false)
    {
        var file = Path.Combine(FolderFor(paths, sound), ytId + ".mp4");
        return File.Exists(file) ? file : null;
    }

    /// <summary>
    ///     Makes a cached trailer known to the library as a video item.
    /// </summary>
    public static Guid EnsureItem(
        ILibraryManager library,
        IProviderManager providers,
        IFileSystem fileSystem,
        string file,
        string name)
    {
        // The id is derived from the path, so the same file always maps to the same item, and
        // RemoveItem finds it without any stored mapping.
        var itemId = library.GetNewItemId(file, typeof(Video));
        // A non-Video item under the same id doesn't count, and CreateItem runs for it.
        if (library.GetItemById(itemId) is Video)
        {
            return itemId;
        }

        var video = new Video
        {
            Id = itemId,
            Path = file,
            Name = name,
            DateCreated = File.GetCreationTimeUtc(file),
            DateModified = File.GetLastWriteTimeUtc(file)
        };

        // No parent is given, so the video is a standalone item, not part of a library folder.
        library.CreateItem(video, null);
        providers.QueueRefresh(
            itemId,
            new MetadataRefreshOptions(new DirectoryService(fileSystem)),
            RefreshPriority.Normal);

        return itemId;
    }

    /// <summary>
    ///     Forgets a trailer (file may already be gone).
    /// </summary>
    public static void RemoveItem(ILibraryManager library, string file)
    {
        if (library.GetItemById(library.GetNewItemId(file, typeof(Video))) is Video video)
        {
            // DeleteFileLocation false: the caller deletes the file itself, and this is also
            // called when the file is already gone.
            library.DeleteItem(video, new DeleteOptions { DeleteFileLocation = false });
        }
    }

    /// <summary>
    ///     Ids of all trailers cached in the data folder (from the file names).
    /// </summary>
    public static IEnumerable<string> CachedIds(IApplicationPaths paths, bool sound = false)
    {
        var folder = FolderFor(paths, sound);
        if (!Directory.Exists(folder))
        {
            return [];
        }

        // Only "<11 chars>.mp4" names count, so ".partial" files and other files in the folder are
        // never reported or deleted.
        return Directory.EnumerateFiles(folder, "*.mp4")
            .Where(IsTrailerFile)
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>();
    }

    /// <summary>
    /// Eleven characters of [A-Za-z0-9_-], the length of a YouTube video id.
    /// </summary>
    [GeneratedRegex(@"^[\w-]{11}\.mp4$")]
    private static partial Regex TrailerFileRe();

    /// <summary>
    /// Matches watch?v= also after other query parameters, plus embed, shorts and youtu.be links;
    /// only the first match is used.
    /// </summary>
    [GeneratedRegex(@"(?:youtube(?:-nocookie)?\.com/(?:watch\?(?:.*&)?v=|embed/|shorts/)|youtu\.be/)([\w-]{11})", RegexOptions.IgnoreCase)]
    private static partial Regex YouTubeRe();
}
