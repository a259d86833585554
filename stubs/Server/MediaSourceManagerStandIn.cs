// Stand-in of the server's IMediaSourceManager for the example host: an item's streams as the server reads
// them, with ffprobe (Debian's ffmpeg), from its file and from the audio files beside it whose names start
// with the video's name ("Film.Title.deu.mka": title and language from the name). Only the members the plugin
// calls; any other member throws NotSupportedException through StandIn<T>. A live channel's source is its
// stream address; opening it gives a live stream read from that file.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Persistence;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class MediaSourceManagerStandIn(LibraryManagerStandIn library)
{
    private static readonly string[] AudioFiles = [".mka", ".m4a", ".aac", ".ac3", ".eac3", ".dts", ".flac", ".mp3", ".opus", ".ogg", ".wav"];
    private static readonly ConcurrentDictionary<string, (DateTime Written, long? Ticks, List<MediaStream> Streams)> Probed = new();

    private readonly ConcurrentDictionary<string, string> _live = new();

    /// <summary>A channel's one source: its stream address, opened before playing.</summary>
    public Task<IReadOnlyList<MediaSourceInfo>> GetPlaybackMediaSources(BaseItem item, User? user, bool allowMediaProbe, bool enablePathSubstitution, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<MediaSourceInfo>>(item is MediaBrowser.Controller.LiveTv.LiveTvChannel channel
            ? [new MediaSourceInfo { Id = channel.Id.ToString("N"), Path = channel.Path, RequiresOpening = true, OpenToken = channel.Id.ToString("N"), IsInfiniteStream = true }]
            : GetStaticMediaSources(item, enablePathSubstitution, user));

    /// <summary>Opens a channel's stream (here: its file) under a new live stream id.</summary>
    public Task<MediaBrowser.Model.MediaInfo.LiveStreamResponse> OpenLiveStream(MediaBrowser.Model.MediaInfo.LiveStreamRequest request, CancellationToken cancellationToken)
    {
        var channel = library.GetItemById(Guid.Parse(request.OpenToken)) ?? throw new ArgumentException("No such channel");
        var id = Guid.NewGuid().ToString("N");
        _live[id] = channel.Path;
        return Task.FromResult(new MediaBrowser.Model.MediaInfo.LiveStreamResponse(new MediaSourceInfo { Id = channel.Id.ToString("N"), Path = channel.Path, LiveStreamId = id }));
    }

    public ILiveStream GetLiveStreamInfo(string id) => StandIn<ILiveStream>.Of(new LiveFile(_live[id]));

    public Task CloseLiveStream(string id)
    {
        _live.TryRemove(id, out _);
        return Task.CompletedTask;
    }

    /// <summary>An open live stream read from its file.</summary>
    public sealed class LiveFile(string path)
    {
        public Stream GetStream() => File.OpenRead(path);
    }

    public IReadOnlyList<MediaStream> GetMediaStreams(Guid itemId)
        => library.GetItemById(itemId) is { Path: { } path } item && item is Video && File.Exists(path) ? Streams(path) : [];

    public IReadOnlyList<MediaStream> GetMediaStreams(MediaStreamQuery query)
        => GetMediaStreams(query.ItemId).Where(s => (query.Index is not { } i || s.Index == i) && (query.Type is not { } t || s.Type == t)).ToList();

    public IReadOnlyList<MediaSourceInfo> GetStaticMediaSources(BaseItem item, bool enablePathSubstitution, User? user)
        => item is Video video
            ? video.GetAllVersions().Select(v => new MediaSourceInfo { Id = v.Id.ToString("N"), Path = v.Path, Name = v.Name, RunTimeTicks = v.RunTimeTicks, MediaStreams = GetMediaStreams(v.Id).ToList() }).ToList()
            : [];

    /// <summary>The streams of a video and of the audio files beside it.</summary>
    public static List<MediaStream> Streams(string video)
    {
        var streams = Probe(video).Streams.ToList();
        var name = Path.GetFileNameWithoutExtension(video) + ".";
        foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(video)!, name + "*").Where(f => AudioFiles.Contains(Path.GetExtension(f).ToLowerInvariant())).Order())
        {
            var parts = Path.GetFileNameWithoutExtension(file)[name.Length..].Split('.');
            var language = parts.Length > 0 && parts[^1].Length == 3 ? parts[^1] : null;
            foreach (var stream in Probe(file).Streams.Where(s => s.Type == MediaStreamType.Audio))
            {
                stream.Index = streams.Count;
                stream.IsExternal = true;
                stream.Path = file;
                stream.Language = language ?? stream.Language;
                stream.Title = string.Join(".", language == null ? parts : parts[..^1]) is { Length: > 0 } title ? title : null;
                streams.Add(stream);
            }
        }

        return streams;
    }

    /// <summary>Duration and streams of one file, read with ffprobe (kept until the file changes).</summary>
    public static (long? Ticks, List<MediaStream> Streams) Probe(string file)
    {
        var written = File.GetLastWriteTimeUtc(file);
        if (Probed.TryGetValue(file, out var known) && known.Written == written)
        {
            return (known.Ticks, known.Streams.Select(Copy).ToList());
        }

        var start = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-v", "error", "-show_streams", "-show_format", "-of", "json", file })
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        using var json = JsonDocument.Parse(output.Length > 0 ? output : "{}");
        var streams = new List<MediaStream>();
        if (json.RootElement.TryGetProperty("streams", out var list))
        {
            foreach (var s in list.EnumerateArray())
            {
                string? Get(string key) => s.TryGetProperty(key, out var v) ? v.ToString() : null;
                string? Tag(string key) => s.TryGetProperty("tags", out var tags) && tags.TryGetProperty(key, out var v) ? v.GetString() : null;
                streams.Add(new MediaStream
                {
                    Index = streams.Count,
                    Type = Get("codec_type") switch { "audio" => MediaStreamType.Audio, "subtitle" => MediaStreamType.Subtitle, _ => MediaStreamType.Video },
                    Codec = Get("codec_name"),
                    Language = Tag("language"),
                    Title = Tag("title"),
                    Channels = int.TryParse(Get("channels"), out var c) ? c : null,
                    Width = int.TryParse(Get("width"), out var w) ? w : null,
                    Height = int.TryParse(Get("height"), out var h) ? h : null,
                    IsDefault = s.TryGetProperty("disposition", out var d) && d.TryGetProperty("default", out var def) && def.GetInt32() == 1,
                });
            }
        }

        long? ticks = json.RootElement.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var duration)
            && double.TryParse(duration.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            ? (long)(seconds * TimeSpan.TicksPerSecond) : null;
        Probed[file] = (written, ticks, streams);
        return (ticks, streams.Select(Copy).ToList());
    }

    private static MediaStream Copy(MediaStream s) => new()
    {
        Index = s.Index, Type = s.Type, Codec = s.Codec, Language = s.Language, Title = s.Title,
        Channels = s.Channels, Width = s.Width, Height = s.Height, IsDefault = s.IsDefault,
    };
}
